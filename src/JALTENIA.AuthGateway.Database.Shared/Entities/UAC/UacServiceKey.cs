/*
 * A unique service key string of up to 64 characters. Enabled can switch it off, and an optional
 * ValidFrom to ValidTo window can limit it. It may belong to a project, and ActiveSessions holds
 * the sessions that reference it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacServiceKey)]
[Index(nameof(Key), IsUnique = true)]
public class UacServiceKey
{
    [Key] public Guid Id { get; set; }
    [Required] [MaxLength(64)] public string Key { get; set; }
    [MaxLength(64)] public string? Note { get; set; }
    public bool Enabled { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public DateTimeOffset? ValidTo { get; set; }
    public Guid? ProjectId { get; set; }
    public UacTempProject? Project { get; set; }
    public ICollection<UacSession>? ActiveSessions { get; set; }
}
