/*
 * Exposes HTTP endpoints for identities and for their user links, login links and permission sets.
 * Each action checks its route and body input, then confirms the caller's token session through
 * the authentication service, then calls the identity service and passes its result to the base
 * controller's result helpers. Where input checks exist they run before the session lookup, so
 * malformed requests never reach it. Creating or updating an identity also asks the session's
 * permissions whether the body's system and anonymous flags may stand. Exceptions are caught in
 * each action and answered with a generic error, and only the two Get actions, Post and Put log
 * them first.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers
{
    /// <summary>
    /// Keeps no state besides the three injected services. Every action verifies the token session
    /// itself, on top of the JalteniaAuthorize attribute that names a permission for it.
    /// </summary>
    public class IdentityController : BaseController
    {
        /// <summary>
        /// The identity service does all reads and writes. The authentication service answers only
        /// session validity and permission questions.
        /// </summary>
        private readonly IIdentityService _identityService;
        private readonly IAuthenticationService _authenticationService;
        private readonly IApiErrorResources _apiErrorResources;
        public IdentityController(IIdentityService identityService, IAuthenticationService authenticationService, IApiErrorResources apiErrorResources)
        {
            _identityService = identityService;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
        }

        /// <summary>
        /// Lists identities. Search, page, pageSize and include go to the service unchanged, with
        /// page defaulting to 1 and pageSize to 10, and this action checks none of their ranges.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(PagedList<UacIdentity>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Read" })]
        public async Task<IActionResult> Get(string? search, int page = 1, int pageSize = 10, [FromQuery] string[]? include = null)
        {
            try
            {
                // Verification takes the request's User principal. On failure, the verifier's own
                // ErrorMessage is returned rather than a message from this controller.
                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // The service returns a result object, not raw data, so Result can turn either its
                // success or its failure into a response.
                var result = await _identityService.GetIdentitiesAsync(search, page, pageSize, include);
                return Result(result);
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Fetches one identity. Guid.Empty, which is also what an unparsable or zero id yields, is
        /// rejected before the session is checked.
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(UacIdentity), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Read" })]
        public async Task<IActionResult> Get(Guid id)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1313", nameof(id)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                var result = await _identityService.GetIdentityAsync(id);
                return Result(result);
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Creates an identity. Name must be non-empty and at most 64 characters, so 64 passes and
        /// 65 is rejected before any session work.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(UacIdentity), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Create" })]
        public async Task<IActionResult> Post([FromBody] UacIdentity body)
        {
            try
            {
                if (body == null) return ErrorResult(_apiErrorResources.FieldRequired("1314", nameof(body)));
                if (string.IsNullOrEmpty(body.Name)) return ErrorResult(_apiErrorResources.FieldRequired("1315", nameof(body.Name)));
                if (body.Name.Length > 64) return ErrorResult(_apiErrorResources.FieldMaxLength("1604", nameof(body.Name), 64));
             
                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // This step needs the verified session's id, so it can only follow the
                // verification above. Without the system-creation permission, IsSystem is forced
                // to false whatever the body sent; with it, the body's value stands.
                var isSystemIdentityCreationAllowed = await _authenticationService.SessionHasPermissions(valid.ResultObject.SessionInternal.Id, ["UAC.Identity.Create.System"]);
                if (!isSystemIdentityCreationAllowed) body.IsSystem = false;

                // Same rule for IsAnonymous, under its own permission, so a caller can hold
                // either, both or neither of the two rights.
                var isAnonymousIdentityCreationAllowed = await _authenticationService.SessionHasPermissions(valid.ResultObject.SessionInternal.Id, ["UAC.Identity.Create.Anonymous"]);
                if (!isAnonymousIdentityCreationAllowed) body.IsAnonymous = false;

                var result = await _identityService.CreateIdentityAsync(body);
                // The created result is passed with the name Get and route values built from its
                // Id, which match the {id} parameter of Get(Guid id).
                return ResultCreated(result, nameof(Get), r => new { r.Id });
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Updates an identity. The route carries no id, so body.Id alone selects the target. Name
        /// rules match Post but report different codes.
        /// </summary>
        [HttpPut]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Update" })]
        public async Task<IActionResult> Put([FromBody] UacIdentity body)
        {
            try
            {
                if (body == null) return ErrorResult(_apiErrorResources.FieldRequired("1316", nameof(body)));
                if (string.IsNullOrEmpty(body.Name)) return ErrorResult(_apiErrorResources.FieldRequired("1317", nameof(body.Name)));
                if (body.Name.Length > 64) return ErrorResult(_apiErrorResources.FieldMaxLength("1605", nameof(body.Name), 64));
                // Prints the photo length to standard output. When Photography is null, the
                // null-conditional gives null and nothing is printed after the colon.
                Console.WriteLine("Photo size bytes: " + body.Photography?.Length);
                // A missing photo skips the size rule entirely, so an update without Photography
                // passes this block.
                if(body.Photography != null)
                    
                {
                    // A present photo must have length 1 to 102400. An empty one (0) or one of
                    // 102401 returns the generic error rather than a field-specific message.
                    if (body.Photography.Length == 0 || body.Photography.Length > 102400) // 100 *1024 = 102400
                    {
                            return ErrorResult(_apiErrorResources.GenericError());
                    }

                }
                
                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // The stored identity serves two purposes: proving it exists, whose failure is
                // returned as the service reports it, and supplying the current flags for the
                // steps below.
                var exists = await _identityService.GetIdentityAsync(body.Id);
                if (!exists.IsSuccess) return ErrorResult(exists.ErrorMessage);

                // Unlike Post, a caller without the permission gets the stored IsSystem back
                // instead of false, so such a caller can neither set nor clear it. The permission
                // checked is the Create.System one, also for updates.
                var isSystemIdentityCreationAllowed = await _authenticationService.SessionHasPermissions(valid.ResultObject.SessionInternal.Id, ["UAC.Identity.Create.System"]);
                if (!isSystemIdentityCreationAllowed) body.IsSystem = exists.ResultObject.IsSystem;

                // Same restore-from-stored rule for IsAnonymous under the anonymous permission.
                var isAnonymousIdentityCreationAllowed = await _authenticationService.SessionHasPermissions(valid.ResultObject.SessionInternal.Id, ["UAC.Identity.Create.Anonymous"]);
                if (!isAnonymousIdentityCreationAllowed) body.IsAnonymous = exists.ResultObject.IsAnonymous;

                var result = await _identityService.UpdateIdentityAsync(body);
                return Result(result, true);
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Deletes an identity. The existence lookup runs first, so an unknown id returns the
        /// lookup's error and the delete is never called.
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Delete" })]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1318", nameof(id)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                var exists = await _identityService.GetIdentityAsync(id);
                if (!exists.IsSuccess) return ErrorResult(exists.ErrorMessage);

                var result = await _identityService.DeleteIdentityAsync(id);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        #region Users
        /// <summary>
        /// Lists the user links of an identity. validAt, paging and include go to the service
        /// unchanged. The identity's existence is not checked here, so any not-found outcome comes
        /// from the service.
        /// </summary>
        [HttpGet("{id}/Users")]
        [ProducesResponseType(typeof(PagedList<UacUserIdentity>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Read" })]
        public async Task<IActionResult> GetUsers(Guid id, DateTimeOffset? validAt = null, int page = 1, int pageSize = 10, [FromQuery] string[]? include = null)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1319", nameof(id)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                var result = await _identityService.GetIdentityUsersAsync(id, validAt, page, pageSize, include);
                return Result(result);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Links a user to an identity. body.IdentityId must be non-empty here, yet it is
        /// overwritten with the route id below.
        /// </summary>
        [HttpPost("{id}/Users")]
        [ProducesResponseType(typeof(UacUserIdentity), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Create" })]
        public async Task<IActionResult> PostUser(Guid id, [FromBody] UacUserIdentity body)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1320", nameof(id)));
                if (body == null) return ErrorResult(_apiErrorResources.FieldRequired("1321", nameof(body)));
                if (body.IdentityId == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1323", nameof(body.IdentityId)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // The route id always wins. A body naming identity A posted to the route of
                // identity B creates the link under B.
                body.IdentityId = id;

                var result = await _identityService.CreateIdentityUserAsync(id, body);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Removes a user's link to an identity. Both ids are required, and the route identity id
        /// is checked first.
        /// </summary>
        [HttpDelete("{id}/Users/{userId}")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Delete" })]
        public async Task<IActionResult> DeleteUser(Guid id, Guid userId)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1324", nameof(id)));
                if (userId == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1325", nameof(userId)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // The user's existence is checked by userId alone, and the delete removes only
                // the links between the user and the identity in the route.
                var exists = await _identityService.GetUserAsync(userId);
                if (!exists.IsSuccess) return ErrorResult(exists.ErrorMessage);

                var result = await _identityService.DeleteUserIdentityByUserIdAsync(id, userId);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
        #endregion

        #region Logins
        /// <summary>
        /// Lists the login links of an identity. Parameters pass through as in GetUsers, with no
        /// existence check of the identity here.
        /// </summary>
        [HttpGet("{id}/Logins")]
        [ProducesResponseType(typeof(PagedList<UacIdentityLogin>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Read" })]
        public async Task<IActionResult> GetLogins(Guid id, DateTimeOffset? validAt = null, int page = 1, int pageSize = 10, [FromQuery] string[]? include = null)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1326", nameof(id)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                var result = await _identityService.GetIdentityLoginsAsync(id, validAt, page, pageSize, include);
                return Result(result);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Links a login to an identity. As in PostUser, a non-empty body.IdentityId is required
        /// and then replaced by the route id before the service call.
        /// </summary>
        [HttpPost("{id}/Logins")]
        [ProducesResponseType(typeof(UacUserIdentity), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Create" })]
        public async Task<IActionResult> PostLogin(Guid id, [FromBody] UacIdentityLogin body)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1327", nameof(id)));
                if (body == null) return ErrorResult(_apiErrorResources.FieldRequired("1328", nameof(body)));
                if (body.IdentityId == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1330", nameof(body.IdentityId)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                body.IdentityId = id;

                var result = await _identityService.CreateIdentityLoginAsync(id, body);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Updates a login link. LoginId and IdentityId must both be non-empty, the route id then
        /// replaces IdentityId, and no existence lookup is made before the service call.
        /// </summary>
        [HttpPut("{id}/Logins")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Update" })]
        public async Task<IActionResult> UpdateLogin(Guid id, [FromBody] UacIdentityLogin body)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1331", nameof(id)));
                if (body == null) return ErrorResult(_apiErrorResources.FieldRequired("1332", nameof(body)));
                if (body.LoginId == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1333", nameof(body.LoginId)));
                if (body.IdentityId == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1334", nameof(body.IdentityId)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                body.IdentityId = id;

                var result = await _identityService.UpdateIdentityLoginAsync(id, body);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }

        /// <summary>
        /// Removes a login's link to an identity. The identity id is checked before loginId, so a
        /// request with both empty reports the identity id.
        /// </summary>
        [HttpDelete("{id}/Logins/{loginId}")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Delete" })]
        public async Task<IActionResult> DeleteLogin(Guid id, Guid loginId)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1335", nameof(id)));
                if (loginId == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1336", nameof(loginId)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // The lookup uses loginId only; the delete removes only the links between the
                // login and the identity in the route.
                var exists = await _identityService.GetLoginAsync(loginId);
                if (!exists.IsSuccess) return ErrorResult(exists.ErrorMessage);

                var result = await _identityService.DeleteIdentityLoginByLoginIdAsync(id, loginId);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
        #endregion

        #region Permissions
        /// <summary>
        /// Returns the permission sets of an identity, optionally narrowed by project, with include
        /// passed through.
        /// </summary>
        [HttpGet("{id}/Permissions")]
        [ProducesResponseType(typeof(List<UacPermissionSet>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status404NotFound)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Read" })]
        public async Task<IActionResult> GetPermissions(Guid id, [FromQuery] Guid? project, [FromQuery] string[]? include = null)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1337", nameof(id)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // applyProjectFilter records whether the caller supplied a project at all, before
                // Guid.Empty is folded into null. For example, project=Guid.Empty gives
                // applyProjectFilter true and project null, while no project gives it false and
                // project null. The service receives both, so these two cases stay distinguishable.
                var applyProjectFilter = project != null;
                project = project == Guid.Empty ? null : project;
                var result = await _identityService.GetPermissionSetsAsync(id, applyProjectFilter, project, include);
                return Result(result);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
        /// <summary>
        /// Replaces the permission sets of an identity. Only a null body is rejected, so an empty
        /// list reaches the service. The project value is passed as received, without the
        /// Guid.Empty-to-null folding that GetPermissions does.
        /// </summary>
        [HttpPut("{id}/Permissions")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorMessage), StatusCodes.Status400BadRequest)]
        [JalteniaAuthorize(new[] { "UAC.Identity.Update" })]
        public async Task<IActionResult> UpdatePermissions(Guid id, [FromBody] List<UacPermissionSet> body, [FromQuery] Guid? project = null)
        {
            try
            {
                if (id == Guid.Empty) return ErrorResult(_apiErrorResources.FieldRequired("1338", nameof(id)));
                if (body == null) return ErrorResult(_apiErrorResources.FieldRequired("1339", nameof(body)));

                var valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess) return ErrorResult(valid.ErrorMessage);

                // The session check must pass before the service sees the list, and the service's
                // result, success or failure, goes straight to Result.
                var result = await _identityService.UpdatePermissionSetsAsync(id, body, project);
                return Result(result, true);
            }
            catch
            {
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }
        #endregion
    }
}
