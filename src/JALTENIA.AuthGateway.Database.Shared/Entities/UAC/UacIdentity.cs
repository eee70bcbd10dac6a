/*
 * Central identity row that users, password logins, sessions and external provider logins all
 * point to through their own mapping entities. Name is unique across all identities and limited to
 * 64 characters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacIdentity)]
[Index(nameof(Name), IsUnique = true)]
public class UacIdentity
{
    [Key] public Guid Id { get; set; }
    [Required] [MaxLength(64)] public string Name { get; set; }
    public bool IsSystem { get; set; }
    public bool IsAnonymous { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Image bytes are stored directly in the row, with no size limit set here.
    /// </summary>
    public byte[] Photography { get; set; }
    public ICollection<UacUserIdentity>? UserMappings { get; set; }
    public ICollection<UacIdentityLogin>? LoginMappings { get; set; }
    public ICollection<UacSession>? Sessions { get; set; }
    public ICollection<UacExternalLogin>? ExternalLogins { get; set; }
}
