/*
 * Many-to-many link between a login and an identity, with an optional validity window. Because
 * ValidFrom and ValidTo are part of the unique index, the same login and identity pair may appear
 * again with a different window.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacIdentityLogin)]
[Index(nameof(LoginId), nameof(IdentityId), nameof(ValidFrom), nameof(ValidTo), IsUnique = true)]
public class UacIdentityLogin
{
    [Key] public Guid Id { get; set; }
    [Required] public Guid LoginId { get; set; }
    [Required] public Guid IdentityId { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public DateTimeOffset? ValidTo { get; set; }

    public UacLogin Login { get; set; }
    public UacIdentity Identity { get; set; }
}
