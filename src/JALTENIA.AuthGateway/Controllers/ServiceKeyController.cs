/*
 * Exposes HTTP endpoints to list, read, create, update and delete service keys, and to read and
 * replace the permission sets of one key. Every action runs the same pipeline: check the request
 * arguments, then verify the caller's token session, then call the service key service and turn
 * its result into a response. Put, Delete and PutPermissions first look the key up and only change
 * it if that lookup succeeds. Any exception is logged and replaced by a generic error, so no
 * exception details reach the client.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers
{
    /// <summary>
    /// Admin endpoints for service keys and their permission sets. Each action is gated by a
    /// JalteniaAuthorize permission (Read, Create, Update or Delete) and returns coded error
    /// messages.
    /// </summary>
    public class ServiceKeyController : BaseController
    {
        /// <summary>
        /// Does all the key and permission-set work; each action hands the service's result object
        /// straight to Result or ResultCreated.
        /// </summary>
        private readonly IServiceKeyService _serviceKeyService;
        private readonly IAuthenticationService _authenticationService;

        /// <summary>
        /// Builds the coded error messages: required field, maximum length and the generic error
        /// used in every catch block.
        /// </summary>
        private readonly IApiErrorResources _apiErrorResources;

        public ServiceKeyController(IServiceKeyService serviceKeyService, IAuthenticationService authenticationService, IApiErrorResources apiErrorResources)
        {
            _serviceKeyService = serviceKeyService;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
        }

        /// <summary>
        /// Lists keys page by page. Search, page, pageSize and include go to the service unchanged,
        /// and defaults of 1 and 10 apply when the query omits page and pageSize.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(PagedList<UacServiceKey>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.ServiceKey.Read")]
        public async Task<IActionResult> Get(string search, int page = 1, int pageSize = 10, [FromQuery] string[] include = null)
        {
            try
            {
                // The permission attribute gates the action, and this call also checks the
                // caller's token session; a failed check returns that check's own error message.
                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                var result = await _serviceKeyService.GetServiceKeysAsync(search ,page, pageSize, include);
                return Result(result);

            }
            catch (Exception ex)
            {
                // The exception is logged on the server, and the client only gets the generic
                // error.
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Reads one key by the id in the route; Post's Location header points to this action.
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(UacServiceKey), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.ServiceKey.Read")]
        public async Task<IActionResult> Get(Guid id)
        {
            try
            {
                // An empty or missing id is rejected before any session check or service call is
                // made.
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1368", "id"));
                }

                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                var result = await _serviceKeyService.GetServiceKeyAsync(id);
                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Creates a key. The body is checked in order: it must be present, Key must be 1 to 64
        /// characters and Note at most 64, and the first failing check is the one reported.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(UacServiceKey), 201)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.ServiceKey.Create")]
        public async Task<IActionResult> Post([FromBody] UacServiceKey body)
        {
            try
            {
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1369", nameof(body)));
                }

                // This check comes before the length check, so the body.Key.Length read below
                // never sees a null Key.
                if (string.IsNullOrEmpty(body.Key))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1370", nameof(body.Key)));
                }

                if (body.Key.Length > 64)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1624", nameof(body.Key), 64));
                }

                // A null Note passes: Note?.Length is then null, and null > 64 is false. For
                // example, a 65-character Note fails, while an empty or absent Note passes.
                if (body.Note?.Length > 64)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1625", nameof(body.Note), 64));
                }

                // Arguments are validated before the session check, so a malformed request fails
                // with a field error even when the token is invalid.
                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                var result = await _serviceKeyService.CreateServiceKeyAsync(body);
                // Returns 201 with a route to Get(Guid id), built from the created key's Id; for
                // example, Id 3f2a… gives a link to that key's {id} route.
                return ResultCreated(result, nameof(Get), r => new { id = r.Id });

            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Updates a key identified by body.Id rather than by a route value. It applies the same
        /// Key and Note rules as Post, but each check reports its own error code.
        /// </summary>
        [HttpPut]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.ServiceKey.Update")]
        public async Task<IActionResult> Put([FromBody] UacServiceKey body)
        {
            try
            {
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1371", nameof(body)));
                }
                if (string.IsNullOrEmpty(body.Key))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1372", nameof(body.Key)));
                }

                if (body.Key.Length > 64)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1626", nameof(body.Key), 64));

                }

                if (body.Note?.Length > 64)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1627", nameof(body.Note), 64));

                }

                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                // Looks the key up by body.Id before updating, so a failed lookup returns the
                // lookup's error and no update is attempted.
                var infoResult = await _serviceKeyService.GetServiceKeyAsync(body.Id);
                if (!infoResult.IsSuccess)
                {
                    return ErrorResult(infoResult.ErrorMessage);
                }

                // The update only runs after the validation, session and existence checks have all
                // passed.
                var result = await _serviceKeyService.UpdateServiceKeyAsync(body);
                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Deletes a key by route id, after the empty-id check, the session check and an existence
        /// lookup, in that order.
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.ServiceKey.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1373", "id"));
                }

                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                // The lookup's result is only tested for success, and any failure message it
                // carries is returned unchanged.
                var infoResult = await _serviceKeyService.GetServiceKeyAsync(id);
                if (!infoResult.IsSuccess)
                {
                    return ErrorResult(infoResult.ErrorMessage);
                }

                var result = await _serviceKeyService.DeleteServiceKeyAsync(id);
                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Returns the permission sets of the key, with include passed through to shape the result.
        /// No existence lookup is made here; the service's result is returned as is.
        /// </summary>
        [HttpGet("{id}/Permissions")]
        [ProducesResponseType(typeof(List<UacPermissionSet>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.ServiceKey.Read")]
        public async Task<IActionResult> GetPermissions(Guid id, [FromQuery] string[] include = null)
        {
            try
            {

                // Uses the same empty-id rule as the other id actions, with its own error code.
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1374", "id"));
                }

                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                var result = await _serviceKeyService.GetPermissionSetsAsync(id, include);
                return Result(result);

            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Replaces the permission sets of the key named in the route with the list in the body.
        /// </summary>
        [HttpPut("{id}/Permissions")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.ServiceKey.Update")]
        public async Task<IActionResult> PutPermissions(Guid id, [FromBody] List<UacPermissionSet> body)
        {
            try
            {
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1375", "id"));
                }

                // A null body is rejected, but an empty list passes this check and is sent to the
                // service as it is.
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1376", nameof(body)));
                }

                var validTokenResult = await _authenticationService.VerifyTokenSessionAsync(User); // Valid token
                if (!validTokenResult.IsSuccess)
                {
                    return ErrorResult(validTokenResult.ErrorMessage);
                }

                // The key must exist before its permission sets are changed; a failed lookup stops
                // the request with that lookup's error.
                var infoResult = await _serviceKeyService.GetServiceKeyAsync(id);
                if (!infoResult.IsSuccess)
                {
                    return ErrorResult(infoResult.ErrorMessage);
                }

                // The route id and the whole body list go to the service together; how the new
                // sets are merged or replaced is decided there.
                var result = await _serviceKeyService.UpdatePermissionSetsAsync(id, body);
                return Result(result);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
    }
}
