/*
 * A project that groups service keys, permission sets and logins, each of which refers back
 * through its own nullable ProjectId. Domain and Name are required and capped at 64 characters.
 * The optional Config, reached through ConfigId, holds the project's configuration content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacTempProject)]
public class UacTempProject
{
    [Key] public Guid Id { get; set; }
    [Required] [MaxLength(64)] public string Domain { get; set; }
    [Required] [MaxLength(64)] public string Name { get; set; }
    [MaxLength(64)] public string? Description { get; set; }
    public ICollection<UacServiceKey>? ServiceKeys { get; set; }
    public ICollection<UacPermissionSet>? PermissionSets { get; set; }
    public ICollection<UacLogin>? Logins { get; set; }
    public Guid? ConfigId { get; set; }
    public UacTempProjectConfig? Config { get; set; }
}
