/*
 * Serves an HTTP API over login sessions: it lists, reads and deletes sessions, reports session
 * permissions, and lets the caller read and edit their own profile, photo and password; it also
 * offers an internal session validity check. Most actions follow the same order: the route
 * attribute names the required permission, the body re-verifies the token session from User, and
 * then one service call is made whose outcome Result turns into a response. The self-service
 * actions take the session id from that verification result, never from the request. Any exception
 * is logged and collapsed into a generic error response.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers
{
    public class SessionController : BaseController
    {
        /// <summary>
        /// Injected services: sessions and photos come from the session service, token checks from
        /// the authentication service, error payloads from the resources, and permission lists from
        /// the permission service.
        /// </summary>
        private readonly ISessionService _sessionService;
        private readonly IAuthenticationService _authenticationService;
        private readonly IApiErrorResources _apiErrorResources;
        private readonly IPermissionService _permissionService;

        public SessionController(ISessionService sessionSerivce, IAuthenticationService authenticationService, IApiErrorResources apiErrorResources, IPermissionService permissionService)
        {
            _sessionService = sessionSerivce;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Lists sessions page by page. page, pageSize and include are not range-checked here; they
        /// reach GetSessionsAsync as sent, with page 1 and size 10 when omitted.
        /// </summary>
        [HttpGet()]
        [ProducesResponseType(typeof(PagedList<UacSession>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Session.Read")]
        public async Task<IActionResult> Get(bool activeOnly, int page = 1, int pageSize = 10, [FromQuery] string[]? include = null)
        {
            try
            {
                // Verification runs inside the try after the attribute check, so a failed
                // verification returns its own message while a thrown error becomes the generic
                // one.
                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                var result = await _sessionService.GetSessionsAsync(activeOnly, page, pageSize, include);
                return Result(result);
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so clients never see its details, only
                // the generic error.
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        [HttpGet("{id}")]
        [ProducesResponseType(typeof(UacSession), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.Session.Read")]
        public async Task<IActionResult> Get(Guid id)
        {
            try
            {
                // An empty Guid is rejected before any token or database work; each action passes
                // its own code string to FieldRequired so the errors can be told apart.
                if (id == Guid.Empty)
                    return ErrorResult(_apiErrorResources.FieldRequired("1377", "id"));

                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                var result = await _sessionService.GetSessionAsync(id);
                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Session.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                if (id == Guid.Empty)
                    return ErrorResult(_apiErrorResources.FieldRequired("1378", "id"));

                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                // Looking the session up first means a missing id returns the lookup's error
                // instead of reaching DeleteSessionAsync.
                var result = await _sessionService.GetSessionAsync(id);

                if (!result.IsSuccess)
                    return ErrorResult(result.ErrorMessage);

                var deleteResult = await _sessionService.DeleteSessionAsync(id);

                return Result(deleteResult, true);
            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Returns the permissions of any session named by id, so it is guarded by the session read
        /// permission rather than a self-service one.
        /// </summary>
        [HttpGet("{id}/Permissions")]
        [ProducesResponseType(typeof(List<UacPermission>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.Session.Read")]
        public async Task<IActionResult> GetPermissions(Guid id)
        {
            try
            {
                if (id == Guid.Empty)
                    return ErrorResult(_apiErrorResources.FieldRequired("1379", "id"));

                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                // No existence check is made here, so how an unknown id is reported depends on
                // GetPermissionsForSessionAsync and Result.
                var permissions = await _permissionService.GetPermissionsForSessionAsync(id);

                return Result(permissions);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// The attribute names no permission, so any caller who passes verification may read their
        /// own session's permissions.
        /// </summary>
        [HttpGet("Permissions")]
        [ProducesResponseType(typeof(List<UacPermission>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize()]
        public async Task<IActionResult> GetPermissions()
        {
            try
            {
                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                // The id comes from the verified token's Session, so a caller cannot ask about
                // another session through this route.
                var permissions = await _permissionService.GetPermissionsForSessionAsync(validationResult.ResultObject.Session.Id);

                return Result(permissions);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Anonymous and without token verification, so anyone holding a session id can fetch that
        /// session's photo; an empty Guid is not rejected here.
        /// </summary>
        [HttpGet("Photo/{id}")]
        [JalteniaAnonymous()]
        public async Task<IActionResult> GetMyPhoto([FromRoute] Guid id)
        {
            try
            {

                var photoBytes = await _sessionService.GetPhotoForSessionIdAsync(id);

                // A null from the service becomes the default avatar, and the response is always
                // typed image/png whatever the stored bytes are.
                return File(photoBytes ?? PhotographyResources.DefaultAvatar, "image/png");
            }
            catch (Exception ex)
            {
                ex.LogException();

                // Errors also yield the default avatar, so this endpoint returns a file even when
                // the lookup throws.
                return File(PhotographyResources.DefaultAvatar, "image/png");
            }
        }

        [HttpGet("Profile")]
        [JalteniaAuthorize("UAC.Identity.Self.ChangeProfile")]
        public async Task<IActionResult> GetMyProfile()
        {
            try
            {
                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                // Unlike the permission routes, the profile actions key on SessionInternal.Id from
                // the verification result, which limits the caller to their own data.
                var result = await _sessionService.GetPublicDataForEditAsync(validationResult.ResultObject.SessionInternal.Id);

                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        [HttpPost("Profile")]
        [JalteniaAuthorize("UAC.Identity.Self.ChangeProfile")]
        public async Task<IActionResult> UpdateMyProfile([FromBody] UacSelfEditDto body)
        {
            try
            {
                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                var result = await _sessionService.UpdatePublicDataforEditAsync(validationResult.ResultObject.SessionInternal.Id, body);

                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Shares the name UpdateMyProfile with the profile overload; the routes Profile and Photo
        /// keep the two apart.
        /// </summary>
        [HttpPost("Photo")]
        [JalteniaAuthorize("UAC.Identity.Self.ChangeProfile")]
        public async Task<IActionResult> UpdateMyProfile([FromBody] byte[] photoBytes)
        {
            try
            {
                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                // The null-conditional access prints an empty length for a null body instead of
                // throwing.
                Console.WriteLine("Photo size bytes: " + photoBytes?.Length);

                // Accepts 1 to 1,024,000 bytes: a body of 1,024,000 passes, while 1,024,001 or an
                // empty array gets the generic error rather than a field-specific one.
                if (photoBytes == null || photoBytes.Length == 0 || photoBytes.Length > 1024000)
                    return ErrorResult(_apiErrorResources.GenericError());

                var photoResult = await _sessionService.UpdatePhoto(validationResult.ResultObject.SessionInternal.Id, photoBytes);

                return Result(photoResult);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        [HttpPost("ChangePassword")]
        [JalteniaAuthorize("UAC.Identity.Self.ChangePassword")]
        public async Task<IActionResult> UpdatePassword([FromBody] UacPasswordChangeRequestDto body)
        {
            try
            {
                var validationResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validationResult.IsSuccess)
                    return ErrorResult(validationResult.ErrorMessage);

                // The request body is passed through without checks here, so any validation of the
                // old and new password rests with ChangePassword.
                var result = await _sessionService.ChangePassword(validationResult.ResultObject.SessionInternal.Id, body);

                return Result(result, true);

            }
            catch (Exception ex)
            {
                ex.LogException();

                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Marked internal and skips token verification; it answers with bare status codes and no
        /// error payloads.
        /// </summary>
        [HttpGet("{sid}/ValidateWSG")]
        [JalteniaInternal()]
        public async Task<IActionResult> ValidateSID([FromRoute] Guid sid)
        {
            try
            {
                // A failed lookup maps to 404 no matter what error the service reported.
                var result = await _sessionService.GetSessionAsync(sid);
                if (!result.IsSuccess)
                    return NotFound();

                var session = result.ResultObject;

                // Only a ValidTo strictly after now counts as valid: a session whose ValidTo
                // equals the current instant, or is earlier, gets 401.
                if(session.ValidTo > DateTimeOffset.Now)
                    return Ok();

                return Unauthorized();
            }
            catch (Exception ex)
            {
                ex.LogException();

                // Errors return a plain 500 here instead of the generic error payload the other
                // actions send.
                return StatusCode(500);
            }
        }

    }
}
