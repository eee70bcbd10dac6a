/*
 * Links a user to an identity with an optional validity window. Because ValidFrom and ValidTo are
 * part of the unique index, the same user and identity may be linked again for a different window.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

[Table(TableConsts.UacUserIdentity)]
[Index(nameof(UserId), nameof(IdentityId), nameof(ValidFrom), nameof(ValidTo), IsUnique = true)]
public class UacUserIdentity
{
    [Key] public Guid Id { get; set; }
    [Required] public Guid UserId { get; set; }
    [Required] public Guid IdentityId { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public DateTimeOffset? ValidTo { get; set; }
    public UacUser User { get; set; }

    public UacIdentity Identity { get; set; }
}
