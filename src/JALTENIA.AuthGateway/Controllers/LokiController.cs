/*
 * Records and returns a per-identity history of commands over HTTP. Both actions first await
 * VerifyTokenSessionAsync on the current User and return its error message on failure. On success,
 * the identity id taken from the verified session decides whose history is read and which identity
 * a new entry is stored under. Exceptions are logged and answered with the generic API error.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers
{
    public class LokiController : BaseController
    {
        private readonly ILokiCommandHistoryService _lokiService;
        private readonly IAuthenticationService _authenticationService;
        private readonly IApiErrorResources _apiErrorResources;

        public LokiController(ILokiCommandHistoryService lokiService, IAuthenticationService authenticationService, IApiErrorResources apiErrorResources)
        {
            _lokiService = lokiService;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
        }

        [HttpGet("History")]
        [JalteniaAuthorize]
        public async Task<IActionResult> GetHistoryAsync()
        {
            try
            {
                var verify = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!verify.IsSuccess)
                    return ErrorResult(verify.ErrorMessage);

                // The identity id comes from the verified session rather than the request, so a
                // caller reads only the history tied to its own session; the constant 10 is passed
                // on as given.
                var data = await _lokiService.GetHistoryForIdentityAsync(verify.ResultObject.SessionInternal.IdentityId, 10);
                return Result(data);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        [HttpPost("History")]
        [JalteniaAuthorize]
        public async Task<IActionResult> PostHistoryAsync([FromBody] UacLokiCommandHistory body)
        {
            try
            {
                var verify = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!verify.IsSuccess)
                    return ErrorResult(verify.ErrorMessage);

                // These three assignments overwrite whatever the client sent for IdentityId,
                // Identity and ExecutedAt. The owner is therefore always the session's identity,
                // no nested identity object is passed to the insert, and the timestamp is set by
                // the server in UTC.
                body.IdentityId = verify.ResultObject.SessionInternal.IdentityId;
                body.Identity = null;
                body.ExecutedAt = DateTimeOffset.UtcNow;

                // The entry is inserted only after the session check and the field overwrites
                // above.
                var result = await _lokiService.InsertNewEntry(body);
                return Result(result);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
    }
}
