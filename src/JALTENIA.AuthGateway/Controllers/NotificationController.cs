using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers;

/// <summary>
/// Gives mailbox details of all active identities to notification and import consumers. One route
/// is for internal callers, the other for authorized callers.
/// </summary>
public class NotificationController : BaseController
{
    private readonly IIdentityService _identityService;
    private readonly IApiErrorResources _apiErrorResources;
    
    public NotificationController(IIdentityService identityService, IApiErrorResources apiErrorResources)
    {
        _identityService = identityService;
        _apiErrorResources = apiErrorResources;
    }

    
    /// <summary>
    /// Erhalte alle wichtigen Postfach-Informationen zu allen aktiven Identitäten.
    /// Es wird nur die Rohinformation geliefert, ohne modifikation.
    /// JWT wird nicht geprüft. Daher eine Daten-In, Daten-Out-Funktion.
    /// Nutzung für Import: Synchronisation der Identitäten (es werden alle geliefert).
    /// Nutzung speziell für SSExB & MS Forms (E-Mail, MA-Name und Profil)
    /// </summary>
    [HttpGet("Recipients")]
    [JalteniaInternal]
    public async Task<IActionResult> GetNotificationRecipients()
    {
        // No token session is verified here. Access depends only on the JalteniaInternal
        // attribute, and every active identity is returned.
        try
        {
            // The result is passed on as received from the service, with no filtering or paging in
            // this action.
            var res = await _identityService.GetNotificationRecipients();
            return Result(res);
        }
        catch (Exception e)
        {
            Utils.LogException(e);
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
    
    
    /// <summary>
    /// Erhalte alle wichtigen Postfach-Informationen zu allen aktiven Identitäten.
    /// Es wird nur die Rohinformation geliefert, ohne modifikation (das wird im Frontend getriggert).
    /// Nutzung für Import: Synchronisation der Identitäten (es werden alle geliefert).
    /// </summary>
    [HttpGet("RecipientsAuthorized")]
    [JalteniaAuthorize]
    public async Task<IActionResult> GetNotificationRecipientsAuthorized()
    {
        // This returns the same data as the internal route, but requires the JalteniaAuthorize
        // attribute instead. Unlike the log and history endpoints, it does not call session
        // verification.
        try
        {
            var res = await _identityService.GetNotificationRecipients();
            return Result(res);
        }
        catch (Exception e)
        {
            Utils.LogException(e);
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
}
