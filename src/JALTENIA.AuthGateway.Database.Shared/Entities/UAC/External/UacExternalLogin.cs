/*
 * Links an external provider's Sub claim to a local identity, with navigations to both the
 * provider and the identity. The unique index spans ProviderId, Sub and IdentityId together, so a
 * given triple can appear only once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;

/// <summary> Determines the Identity from OpenID sub claim of SSO providers like Azure </summary>
[Table(TableConsts.UacExternalLogin)]
[Index(nameof(ProviderId), nameof(Sub), nameof(IdentityId), IsUnique = true)]
public class UacExternalLogin
{
    [Key] public Guid Id { get; set; }
    public Guid ProviderId { get; set; }
    public string Sub { get; set; }
    public Guid IdentityId { get; set; }

    public UacIdentity Identity { get; set; }
    public UacExternalProvider Provider { get; set; }
}
