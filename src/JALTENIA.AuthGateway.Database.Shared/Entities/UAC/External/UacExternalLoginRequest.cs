using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.Database.Shared.Constants;

namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC.External;

/// <summary> Table to store the state parameter given to external login providers like Azure
/// <para> Is also used to store a redirect url to where the user should be redirected to after successfull login
/// </para>
/// <para> It is also a requirement that the service key used to get the state parameter has to be the same when the
/// callback endpoint is called.</para>
/// </summary>
[Table(TableConsts.UacExternalLoginRequest)]
public class UacExternalLoginRequest
{
    /// <summary>
    /// Stores the state sent to an external provider; the callback must arrive with the same
    /// service key.
    /// </summary>
    [Key] public Guid Id { get; set; }
    public Guid ProviderId { get; set; }
    public Guid ServiceKeyId { get; set; }
    public string RedirectUrl { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Progress of the request; CreatedAt allows expiring stale requests.
    /// </summary>
    public ExternalLoginRequestState State { get; set; }


    public UacExternalProvider Provider { get; set; }
    public string Ip { get; set; }
    public UacServiceKey ServiceKey { get; set; }
}
