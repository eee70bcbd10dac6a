/*
 * Stores a named text template, optionally tied to a project. The unique index on filename plus
 * project stops one project from holding two templates with the same filename.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

/// <summary>
/// Represents the configuration file for connecting to a project.
/// </summary>
[Table(TableConsts.UacConfigJsonTemplate)]
[Index(nameof(Filename), nameof(ProjectId), IsUnique = true)]
public class UacConfigJsonTemplate
{
    public Guid Id { get; set; }
    public Guid? ProjectId { get; set; }
    [Required] public string Filename { get; set; }

    /// <summary>
    /// Null is rejected, but an empty string passes validation.
    /// </summary>
    [Required(AllowEmptyStrings = true)]
    public string Content { get; set; }

    public UacTempProject? Project { get; set; }
}
