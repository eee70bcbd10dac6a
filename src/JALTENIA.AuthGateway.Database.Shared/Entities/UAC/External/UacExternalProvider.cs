/*
 * Configuration row for an external OpenID provider. It holds a lookup Key, kept distinct by the
 * unique index, the discovery URL and client credentials, an optional icon CSS class and secret,
 * the requested scopes, and strings naming the email, display name, first name, last name and
 * roles claims.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;
[Table(TableConsts.UacExternalProvider)]
[Index(nameof(Key), IsUnique = true)]
public class UacExternalProvider
{
    [Key] public System.Guid Id { get; set; }
    [Required] public string Key { get; set; }
    [Required] public string DisplayName { get; set; }
    [Required] public string DiscoveryUrl { get; set; }
    [Required] public string ClientId { get; set; }
    public string? DisplayIconCss { get; set; }
    public string? ClientSecret { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new provider has no scopes rather than a null list.
    /// </summary>
    public List<string> ClientScopes { get; set; } = new List<string>();
    [Required] public string EmailClaim { get; set; }
    [Required] public string DisplayNameClaim { get; set; }
    [Required] public string FirstNameClaim { get; set; }
    [Required] public string LastNameClaim { get; set; }
    [Required] public string RolesClaim { get; set; }
}
