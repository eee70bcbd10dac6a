/*
 * Holds a project's configuration as one required text Content, referenced from UacTempProject
 * through ConfigId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacTempProjectConfig)]
public class UacTempProjectConfig
{
    [Key] public Guid Id { get; set; }
    [Required] public string Content { get; set; }
}
