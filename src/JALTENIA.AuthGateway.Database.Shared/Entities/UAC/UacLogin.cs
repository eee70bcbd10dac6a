/*
 * A named password login, optionally scoped to a project, with lockout bookkeeping in
 * AccessFailedCount and LockoutEnd. The index on Name and ProjectId keeps each name unique within
 * a project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacLogin)]
[Index(nameof(Name), nameof(ProjectId), IsUnique = true)]
public class UacLogin
{
    [Key] public Guid Id { get; set; }
    [Required] [MaxLength(64)] public string Name { get; set; }
    /// <summary>
    /// Left out of Newtonsoft JSON output. The plain Password below is not stored in the database
    /// at all.
    /// </summary>
    [JsonIgnore] public string PasswordHash { get; set; }
    [NotMapped] public string Password { get; set; }
    public int AccessFailedCount { get; set; }
    public DateTimeOffset? LockoutEnd { get; set; }
    public Guid? ProjectId { get; set; }
    public UacTempProject? Project { get; set; }
    public ICollection<UacIdentityLogin>? IdentityMappings { get; set; }
}
