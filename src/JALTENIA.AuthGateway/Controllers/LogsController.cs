/*
 * Serves HTTP endpoints that return a paged list of login log entries and delete either the
 * anonymous or the normal login entries. Every action runs in the same order: it awaits
 * VerifyTokenSessionAsync on the current User, returns that check's error message if it fails, and
 * only then calls ILogService and wraps the outcome with the base class's Result. Any exception is
 * logged through Utils.LogException and answered with the generic API error, so the exception
 * itself never reaches the caller.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers
{
    public class LogsController : BaseController
    {
        /// <summary>
        /// Injected once through the constructor and shared by all actions; none of them is
        /// reassigned.
        /// </summary>
        private readonly ILogService _logService;
        private readonly IAuthenticationService _authenticationService;
        private readonly IApiErrorResources _apiErrorResources;

        public LogsController(ILogService logService, IAuthenticationService authenticationService, IApiErrorResources apiErrorResources)
        {
            _logService = logService;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
        }

        /// <summary>
        /// Erhalte eine Liste von erfassten Logins
        /// </summary>
        /// <param name="page">Die aktuelle Seite in der Listenausgabe</param>
        /// <param name="pageSize">Die maximale Anzahl an Listenelementen pro Anfrage</param>
        /// <param name="orderBy">Die Eigenschaft, nach der die Sortierung erfolgt</param>
        /// <param name="descending">True für absteigende Sortierung, false für aufsteigende Sortierung</param>
        /// <param name="include">Aus- und einzublendende Navigationseigenschaften</param>
        [HttpGet("Logins")]
        [JalteniaAuthorize(new[] { "UAC.Logs.Read" })]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(PagedList<LoginLog>), 200)]
        public async Task<IActionResult> Get([FromQuery] int page = 1, [FromQuery] int pageSize = 10, [FromQuery] string orderBy = "Timestamp", [FromQuery] bool descending = true, [FromQuery] string[] include = null)
        {
            // The try covers both the session check and the service call, so a failure in either
            // ends in the generic error response.
            try
            {
                // The session check runs before any log data is touched, so a failed check returns
                // early and the service is never called.
                var verify = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!verify.IsSuccess)
                    return ErrorResult(verify.ErrorMessage);

                // The query values pass through unchanged; with an empty query string the call
                // receives page 1, pageSize 10, orderBy "Timestamp" and descending true.
                var logs = await _logService.GetLoginLogsPagedAsync(page, pageSize, orderBy, descending, include);
                return Result(logs);
            }
            catch (Exception e)
            {
                // The exception is only logged here; the response carries the generic error
                // instead of exception details.
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Löscht alle anonymen Loginversuche
        /// </summary>
        [HttpDelete("Logins/Anonymous")]
        [JalteniaAuthorize(new[] { "UAC.Settings.Delete.AnonLogin" })]
        public async Task<IActionResult> DeleteAnonymous()
        {
            try
            {
                var verify = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!verify.IsSuccess)
                    return ErrorResult(verify.ErrorMessage);

                // This route, "Logins/Anonymous", calls the anonymous-entry deletion, while the
                // plain "Logins" DELETE route calls the normal-entry deletion.
                var result = await _logService.DeleteAnonymousLoginLogsAsync();
                return Result(result, true);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Löscht alle normalen Loginversuche
        /// </summary>
        [HttpDelete("Logins")]
        [JalteniaAuthorize(new[] { "UAC.Settings.Delete.Login" })]
        public async Task<IActionResult> DeleteNormal()
        {
            try
            {
                var verify = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!verify.IsSuccess)
                    return ErrorResult(verify.ErrorMessage);

                // The session is verified first, as in the anonymous delete, so the delete runs
                // only after a successful check.
                var result = await _logService.DeleteNormalLoginLogsAsync();
                return Result(result, true);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
    }
}
