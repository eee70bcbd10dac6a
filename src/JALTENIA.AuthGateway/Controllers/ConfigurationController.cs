/*
 * Exposes HTTP endpoints for managing stored JSON config templates and for producing a
 * session-specific rendering of a named template. Each action follows the same order: it checks
 * its input first, then calls VerifyTokenSessionAsync on the caller's claims, then makes one or
 * more IConfigJsonService or ISessionService calls. The base class's Result, ResultCreated and
 * ErrorResult helpers turn those result objects into responses. Update and delete first load the
 * template by id, so a missing one fails through that lookup before any write. An exception thrown
 * inside an action body becomes the generic error response, and all but the two Available actions
 * log it first.
 */
using Microsoft.AspNetCore.Mvc;

using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.Constants;
using JALTENIA.AuthGateway.Middleware;

namespace JALTENIA.AuthGateway.Controllers;

public class ConfigurationController : BaseController
{
    private readonly IAuthenticationService _authenticationService;
    private readonly ISessionService _sessionService;
    private readonly IApiErrorResources _apiErrorResources;
    private readonly IConfigJsonService _configJsonService;

    /// <summary>
    /// Dependencies arrive through constructor injection; the session service is used only by the
    /// foreign download and the two Available actions.
    /// </summary>
    public ConfigurationController(
        IAuthenticationService authenticationService,
        IApiErrorResources apiErrorResources,
        IConfigJsonService configJsonService,
        ISessionService sessionService
    )
    {
        _authenticationService = authenticationService;
        _apiErrorResources = apiErrorResources;
        _configJsonService = configJsonService;
        _sessionService = sessionService;
    }

    [HttpGet]
    [ProducesResponseType(typeof(PagedList<UacConfigJsonTemplate>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [JalteniaAuthorize([Permissions.ConfigRead])]
    public async Task<IActionResult> Get(
        int page = 1,
        int pageSize = 10,
        [FromQuery] string[]? include = null
    )
    {
        try
        {
            // The token and its session are verified inside the action as well as by the
            // permission attribute; a failed verification returns its own error message unchanged.
            var tokenVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !tokenVerifyResult.IsSuccess)
                return ErrorResult(tokenVerifyResult.ErrorMessage);

            // page and pageSize default to 1 and 10 and are not range-checked here, so for example
            // page=0 reaches the service as is, together with the optional include list.
            var result = await _configJsonService.GetTemplatesPagedAsync(page, pageSize, include);

            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(UacConfigJsonTemplate), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
    [JalteniaAuthorize([Permissions.ConfigRead])]
    public async Task<IActionResult> Get(Guid id)
    {
        try
        {
            // The empty Guid is rejected before verification, so such a request costs no session
            // lookup; each validation passes its own error code.
            if (id == Guid.Empty)
                return ErrorResult(_apiErrorResources.FieldRequired("1304", "id"));

            var tokenVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !tokenVerifyResult.IsSuccess)
                return ErrorResult(tokenVerifyResult.ErrorMessage);

            // The service's result is mapped straight to the response, whether it succeeded or
            // failed.
            var result = await _configJsonService.GetTemplateAsync(id);

            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPost]
    [ProducesResponseType(typeof(UacConfigJsonTemplate), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [JalteniaAuthorize([Permissions.ConfigUpdate])]
    public async Task<IActionResult> Post(
        [FromBody]
        UacConfigJsonTemplate? body
    )
    {
        try
        {
            // The order only decides which error comes back: a null body is reported before a
            // missing Filename, and Filename (null or "") before Content. Content is only checked
            // for null, not for being empty.
            if (body is null)
                return ErrorResult(_apiErrorResources.FieldRequired("1305", "body"));

            if (string.IsNullOrEmpty(body.Filename))
                return ErrorResult(_apiErrorResources.FieldRequired("1306", "Filename"));

            if (body.Content is null)
                return ErrorResult(_apiErrorResources.FieldRequired("1307", "Content"));

            var tokenVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !tokenVerifyResult.IsSuccess
            )
                return ErrorResult(tokenVerifyResult.ErrorMessage);

            var result = await _configJsonService.CreateTemplateAsync(body);

            // The created response names the Get action and builds its route value from the new
            // template's Id, so the reported location targets Get(Guid id); r! suppresses the
            // nullable warning without a check.
            return
                ResultCreated(result,
                    "Get",
                    r => new { id = r!.Id }
                );
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPut]
    [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [JalteniaAuthorize([Permissions.ConfigUpdate])]
    public async Task<IActionResult> Put(
        [FromBody]
        UacConfigJsonTemplate? body
    )
    {
        try
        {
            // The same three checks as Post, with their own error codes, run before any token
            // work.
            if (body is null)
                return ErrorResult(_apiErrorResources.FieldRequired("1308", "body"));

            if (string.IsNullOrEmpty(body.Filename))
                return ErrorResult(_apiErrorResources.FieldRequired("1309", "Filename"));

            if (body.Content is null)
                return ErrorResult(_apiErrorResources.FieldRequired("1310", "Content"));

            var tokenVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);

            if (
                !tokenVerifyResult.IsSuccess
            )
                return ErrorResult(tokenVerifyResult.ErrorMessage);

            // The existence check uses body.Id, and the fetched template is discarded. An unknown
            // Id ends with the lookup's error, and UpdateTemplateAsync is not called.
            var result = await _configJsonService.GetTemplateAsync(body.Id);
            if (
                !result.IsSuccess
            )
                return ErrorResult(result.ErrorMessage);

            var res = await _configJsonService.UpdateTemplateAsync(body);

            return Result(res);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [JalteniaAuthorize([Permissions.ConfigDelete])]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            if (id == Guid.Empty)
                return ErrorResult(_apiErrorResources.FieldRequired("1311", "id"));

            var tokenVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);

            if (
                !tokenVerifyResult.IsSuccess
            )
                return ErrorResult(tokenVerifyResult.ErrorMessage);

            // This is the same pre-check as in Put: the template must load before
            // DeleteTemplateAsync runs, so deleting an unknown id returns the lookup's error.
            var result = await _configJsonService.GetTemplateAsync(id);
            if (
                !result.IsSuccess
            )
                return ErrorResult(result.ErrorMessage);

            var res = await _configJsonService.DeleteTemplateAsync(id);

            return Result(res);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    /// <summary>
    /// Download/{filename} and Download/{sessionId}/{filename} differ in segment count, so the two
    /// Transform overloads map to distinct routes.
    /// </summary>
    [HttpGet("Download/{filename}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [Produces("application/json")]
    [JalteniaAuthorize([Permissions.ConfigDownload])]
    public async Task<IActionResult> Transform(
        [FromRoute]
        string filename
    )
    {
        try
        {
            var sessionVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !sessionVerifyResult.IsSuccess
            )
                return ErrorResult(sessionVerifyResult.ErrorMessage);

            // The session comes from the verified token, so this route renders templates only for
            // the caller's own session; filename is taken verbatim from the route.
            var result = await _configJsonService.TransformTemplateAsync(sessionVerifyResult.ResultObject!.SessionInternal, filename);

            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("Download/{sessionId}/{filename}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [Produces("application/json")]
    [JalteniaAuthorize([Permissions.ConfigDownloadForeign])]
    public async Task<IActionResult> Transform(
        [FromRoute]
        Guid sessionId,
        [FromRoute]
        string filename
    )
    {
        try
        {
            var sessionVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !sessionVerifyResult.IsSuccess
            )
                return ErrorResult(sessionVerifyResult.ErrorMessage);

            // Here the session is loaded by the route id instead, which lets a holder of
            // ConfigDownloadForeign render a file for another session. A failed lookup returns its
            // error before any rendering.
            var sessionResult = await _sessionService.GetSessionAsync(sessionId);
            if (
                !sessionResult.IsSuccess
            )
                return ErrorResult(sessionResult.ErrorMessage);

            var result = await _configJsonService.TransformTemplateAsync(sessionResult.ResultObject!, filename);

            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    /// <summary>
    /// Available/{sessionId} and Available are separate routes; the self variant below takes no id.
    /// </summary>
    [HttpGet("Available/{sessionId}")]
    [ProducesResponseType(typeof(List<DownloadableConfigFileEntry>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [JalteniaAuthorize([Permissions.ConfigCheck])]
    public async Task<IActionResult> GetAvailable([FromRoute] Guid? sessionId)
    {
        try
        {
            var sessionVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !sessionVerifyResult.IsSuccess
            )
                return ErrorResult(sessionVerifyResult.ErrorMessage);

            // With no sessionId, or one equal to the caller's own session Id, the caller's session
            // is reused and no lookup happens. For example, caller session A and route id B give
            // null here, so B is fetched below.
            var session =
                !sessionId.HasValue || sessionVerifyResult.ResultObject!.SessionInternal.Id == sessionId.Value
                    ? sessionVerifyResult.ResultObject!.SessionInternal
                    : null;
            if (session is null)
            {
                // When no session was chosen above, it is fetched by the route id; a failed fetch
                // returns that error.
                var sessionResult = await _sessionService.GetSessionAsync(sessionId!.Value);
                if (!sessionResult.IsSuccess)
                    return ErrorResult(sessionResult.ErrorMessage);

                session = sessionResult.ResultObject;
            }

            // This guard covers a lookup that succeeded but whose result object is null.
            if (session is null)
                return ErrorResult(_apiErrorResources.NotFound());

            var result = await _sessionService.GetAvailableResultsForSession(session);

            return Result(result);
        }
        catch
        {
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("Available")]
    [ProducesResponseType(typeof(List<DownloadableConfigFileEntry>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
    [JalteniaAuthorize([Permissions.ConfigCheck])]
    public async Task<IActionResult> GetAvailableSelf()
    {
        try
        {
            var sessionVerifyResult = await _authenticationService.VerifyTokenSessionAsync(User);
            if (
                !sessionVerifyResult.IsSuccess
            )
                return ErrorResult(sessionVerifyResult.ErrorMessage);

            // A verified token without a SessionInternal yields NotFound instead of passing null
            // to GetAvailableResultsForSession.
            if (sessionVerifyResult.ResultObject!.SessionInternal is null)
                return ErrorResult(_apiErrorResources.NotFound());

            var result = await _sessionService.GetAvailableResultsForSession(sessionVerifyResult.ResultObject.SessionInternal);

            return Result(result);
        }
        catch
        {
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
}
