/*
 * Serves the sign-in API on top of the authentication service. The actions share one pattern: a
 * null body gets a field-required error, then a service method is called and BaseController turns
 * the returned Result into 200 with the object, 404 for null, or the error's own status. Any
 * exception is written to the error output with the place it was caught and answered with the
 * generic error. Renew and SignOut first verify the caller's session and then act on the session
 * object that verification returns, so those two calls must run in that order.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers;

/// <summary>
/// Sign-in endpoints: normal and anonymous sign-in, and the caller's own session (verify, renew,
/// sign out), plus the lists a login page shows. The token's issuer is the request's own scheme
/// and host, and the caller's remote address goes to the login log.
/// </summary>
public class AuthenticationController : BaseController
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IApiErrorResources _apiErrorResources;

    public AuthenticationController(IAuthenticationService authenticationService, IApiErrorResources apiErrorResources)
    {
        _authenticationService = authenticationService;
        _apiErrorResources = apiErrorResources;
    }

    private string Issuer => $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";

    /// <summary>
    /// Null when the connection has no remote address; the null is handed to the service as it is.
    /// </summary>
    private string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();

    [HttpPost]
    [ProducesResponseType(typeof(AuthenticateResponseDto), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 422)]
    [JalteniaAnonymous]
    public async Task<IActionResult> Authenticate([FromBody] AuthenticateDto body)
    {
        try
        {
            // Checked before the service runs, so a request without a body never reaches sign-in.
            if (body == null)
                return ErrorResult(_apiErrorResources.FieldRequired("1380", nameof(body)));

            var result = await _authenticationService.AuthenticateAsync(Issuer, body, Ip);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPost("Anonymous")]
    [ProducesResponseType(typeof(AuthenticateResponseDto), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 422)]
    [JalteniaAnonymous]
    public async Task<IActionResult> AuthenticateAnonymous([FromBody] AuthenticateDto body)
    {
        try
        {
            if (body == null)
                return ErrorResult(_apiErrorResources.FieldRequired("1381", nameof(body)));

            // Takes the same issuer, body and address as Authenticate; only the service method
            // differs.
            var result = await _authenticationService.AuthenticateAnonymousAsync(Issuer, body, Ip);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("Verify")]
    [ProducesResponseType(typeof(VerifyTokenResponseDto), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 401)]
    [JalteniaAuthorize]
    public async Task<IActionResult> Verify()
    {
        try
        {
            // With no permissions named, the filter has only checked that the caller is signed in
            // and has a Guid sid. This call checks the session itself, and its result is returned
            // as it is.
            var result = await _authenticationService.VerifyTokenSessionAsync(User);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPost("Renew")]
    [ProducesResponseType(typeof(PublicSessionDto), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 401)]
    [JalteniaAuthorize]
    public async Task<IActionResult> Renew()
    {
        try
        {
            // Verification comes first because it yields the session to renew. On failure its own
            // error and status are returned and renewal never runs.
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
                return ErrorResult(validSession.ErrorMessage!);

            // The null-forgiving reads assume that a successful verify result carries a
            // ResultObject and a failed one carries an ErrorMessage.
            var result = await _authenticationService.RenewSessionAsync(validSession.ResultObject!.SessionInternal);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpDelete]
    [ProducesResponseType(typeof(StatusDto), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 401)]
    [JalteniaAuthorize]
    public async Task<IActionResult> SignOut()
    {
        try
        {
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
                return ErrorResult(validSession.ErrorMessage!);

            // Acts on the session that verification returned, not on any id taken from the
            // request.
            var result = await _authenticationService.RemoveSessionAsync(validSession.ResultObject!.SessionInternal);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("Projects")]
    [ProducesResponseType(typeof(List<PublicProjectDto>), 200)]
    [JalteniaAnonymous]
    public async Task<IActionResult> GetProjects()
    {
        try
        {
            // Marked anonymous because a login page calls it before anyone has signed in.
            var result = await _authenticationService.GetProjectsForLoginPageAsync();
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("ExternalProviders")]
    [ProducesResponseType(typeof(List<PublicExternalProviderDto>), 200)]
    [JalteniaAnonymous]
    public async Task<IActionResult> GetExternalProviders()
    {
        try
        {
            var result = await _authenticationService.GetExternalProvidersForLoginPageAsync();
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
}
