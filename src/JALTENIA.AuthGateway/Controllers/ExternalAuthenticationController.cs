using System.Web;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers;

public class ExternalAuthenticationController : BaseController
{
    private readonly IApiErrorResources _apiErrorResources;
    private readonly IExternalAuthenticationService _externalAuthenticationService;

    public ExternalAuthenticationController(IApiErrorResources apiErrorResources, IExternalAuthenticationService externalAuthenticationService)
    {
        _apiErrorResources = apiErrorResources;
        _externalAuthenticationService = externalAuthenticationService;
    }

    private static string CreateQueryUrl(string url, Dictionary<string, object>? args)
    {
        if (args == null || !args.Any())
            return url;

        url += (url.Contains('?') ? '&' : '?') + string.Join('&', args.Where(x => x.Value != null).Select(kvp => kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value.ToString())));

        return url;
    }

    /// <summary>
    /// Redirects to the external authentication provider's login page.
    /// </summary>
    /// <param name="serviceKey">The service (client) key identifying the requesting application</param>
    /// <param name="returnUrl">The URL to redirect back to after authentication. Defaults to the Referer header if not provided.</param>
    /// <param name="provider">The name of the external authentication provider</param>
    /// <returns>Redirect to the provider's login URL, or back to a local return URL with an error; an error response otherwise</returns>
    [HttpGet("Login")]
    [JalteniaAnonymous]
    public async Task<IActionResult> LoginAsync([FromQuery] string serviceKey, [FromQuery] string returnUrl, [FromQuery] string provider)
    {
        var returnBackTo = returnUrl ?? Request.Headers["Referer"].ToString();
        try
        {
            var callbackUrl = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/api/v1/ExternalAuthentication/Callback";
            var result = await _externalAuthenticationService.AuthenticateAsync(provider, serviceKey, returnBackTo, HttpContext.Connection.RemoteIpAddress?.ToString(), callbackUrl);

            if (result.IsSuccess)
                return Redirect(result.ResultObject);

            if (!Url.IsLocalUrl(returnBackTo))
                return ErrorResult(result.ErrorMessage);

            return Redirect(CreateQueryUrl(returnBackTo, new Dictionary<string, object>
            {
                {"success", false }, {"error", "Chyba " + result.ErrorMessage.Code + " - " + result.ErrorMessage.Description }
            })!);
        }
        catch (Exception e)
        {
            Utils.LogException(e);
            var error = _apiErrorResources.GenericError();

            if (!Url.IsLocalUrl(returnBackTo))
                return ErrorResult(error);

            return Redirect(CreateQueryUrl(returnBackTo, new Dictionary<string, object>
            {
                {"success", false }, {"error", "Chyba " + error.Code + " - " + error.Description }
            })!);
        }
    }

    /// <summary>
    /// Handles the callback from the external authentication provider after the user has authenticated.
    /// </summary>
    /// <param name="code">The authorization code returned by the provider</param>
    /// <param name="state">The state parameter returned by the provider</param>
    /// <returns>Redirect with the authentication result or an error response</returns>
    [HttpGet("Callback")]
    [JalteniaAnonymous]
    public async Task<IActionResult> CallbackAsync([FromQuery] string code, [FromQuery] string state)
    {
        string? returnBackTo = null;
        try
        {
            var host = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";
            var callbackUrl = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/api/v1/ExternalAuthentication/Callback";
            var result = await _externalAuthenticationService.AuthenticateCallbackAsync(code, state, host, HttpContext.Connection.RemoteIpAddress?.ToString(), callbackUrl, v => returnBackTo = v);

            if (result.IsSuccess)
                return Redirect(result.ResultObject);

            if (returnBackTo == null)
                return Result(result);

            return Redirect(CreateQueryUrl(returnBackTo, new Dictionary<string, object>
            {
                {"success", false }, {"error", "Chyba " + result.ErrorMessage.Code + " - " + result.ErrorMessage.Description }
            })!);
        }
        catch (Exception e)
        {
            Utils.LogException(e);
            var error = _apiErrorResources.GenericError();

            if (returnBackTo == null)
                return ErrorResult(error);

            return Redirect(CreateQueryUrl(returnBackTo, new Dictionary<string, object>
            {
                {"success", false }, {"error", "Chyba " + error.Code + " - " + error.Description }
            })!);
        }
    }
}
