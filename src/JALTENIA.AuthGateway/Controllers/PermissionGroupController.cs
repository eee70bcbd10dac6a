/*
 * Exposes HTTP endpoints for listing, reading, creating, updating and deleting permission groups,
 * and for reading and replacing the permissions assigned to a group. Each action checks its
 * required inputs, verifies the caller's token session through the authentication service, hands
 * the work to the permission group service, and turns the service outcome into a response through
 * BaseController helpers. Update and delete first look the group up and stop with that lookup's
 * error if it fails. Any exception is logged and answered with a generic error message.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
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
    /// Each action carries JalteniaAuthorize with a permission string: Read for the three GET
    /// kinds, Create for POST, Update for both PUTs and Delete for DELETE.
    /// </summary>
    public class PermissionGroupController : BaseController
    {
        /// <summary>
        /// All reads and writes of permission groups and their assigned permissions go through this
        /// service.
        /// </summary>
        private readonly IPermissionGroupService _permissionGroupService;
        /// <summary>
        /// Used by every action to verify the token session of the current User before any data is
        /// touched.
        /// </summary>
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// Builds the error messages returned for missing fields, over-long fields and unexpected
        /// exceptions.
        /// </summary>
        private readonly IApiErrorResources _apiErrorResources;

        /// <summary>
        /// All three dependencies are injected and kept in readonly fields for the controller's
        /// lifetime.
        /// </summary>
        public PermissionGroupController(IPermissionGroupService permissionGroupService,
                                         IAuthenticationService authenticationService,
                                         IApiErrorResources apiErrorResources)
        {
            _permissionGroupService = permissionGroupService;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
        }


        /// <summary>
        /// Llista de tots els grups de permissos.
        /// </summary>
        /// <param name="search"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(PagedList<UacPermissionGroup>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.PermissionGroup.Read")]
        public async Task<IActionResult> Get(string? search, int page = 1, int pageSize = 10, [FromQuery] string[]? include = null)
        {
            // The try covers validation, session checks and service calls, so any exception from
            // them ends in the generic error below.
            try
            {
                // A failed session check returns the error message from the verification result
                // and skips the service call.
                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }

                // Paging values default to page 1 and pageSize 10 and are passed through
                // unchanged; include binds from repeated query keys, so ?include=a&include=b gives
                // a two-element array.
                var result = await _permissionGroupService.GetPermissionGroupsPagedAsync(search, page, pageSize, include);

                return Result(result);
            }
            catch (Exception e)
            {
                // The exception is only logged; the caller gets the generic error and no exception
                // details.
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Entrega la llista completa dels grups de permissos.
        /// </summary>
        /// <param name="search"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpGet("All")]
        [ProducesResponseType(typeof(List<UacPermissionGroup>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.PermissionGroup.Read")]
        public async Task<IActionResult> GetAll(string? search, [FromQuery] string[]? include = null)
        {
            try
            {
                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }

                // Uses the same search and include filters as the paged list but returns every
                // matching group in one list.
                var result = await _permissionGroupService.GetPermissionGroupsAsync(search, include);

                return Result(result);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Entrega les dades del grup de permisos.
        /// </summary>
        /// <param name="id"> Identificador del grup de permisos </param>
        /// <returns></returns>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(UacPermissionGroup), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.PermissionGroup.Read")]
        public async Task<IActionResult> Get(Guid id)
        {
            try
            {
                // An all-zero id is rejected before the session check, so no service call is made
                // for it.
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1346", "id"));
                }


                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }

                // Result converts the service outcome, success or failure, into the HTTP response.
                var result = await _permissionGroupService.GetPermissionGroupAsync(id);

                return Result(result);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Entrega la llista de permisos associats al grup de permisos.
        /// </summary>
        /// <param name="id"> Identificador del grup de permisos </param>
        /// <returns></returns>
        [HttpGet("{id}/Permissions")]
        [ProducesResponseType(typeof(List<UacPermission>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.PermissionGroup.Read")]
        public async Task<IActionResult> GetPermissions(Guid id)
        {
            try
            {
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1347", "id"));
                }


                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return Result(validateResult);
                }

                // Returns the permissions linked to the group with this id, as found by the
                // service.
                var result = await _permissionGroupService.GetPermissionGroupPermissionsAsync(id);

                return Result(result);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Crear un nou grup de permisos.
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost]
        [ProducesResponseType(typeof(UacPermissionGroup), 201)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.PermissionGroup.Create")]
        public async Task<IActionResult> Post([FromBody] UacPermissionGroup body)
        {
            try
            {
                // A missing body is rejected before any field is read, which keeps the Name checks
                // below from dereferencing null.
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1348", "body"));
                }

                // IsNullOrEmpty rejects an empty string as well as null, so an empty Name counts
                // as missing.
                if (string.IsNullOrEmpty(body.Name))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1349", "Name"));
                }

                // Name may hold at most 16 characters; a 17-character name fails here with the
                // max-length error.
                if (body.Name.Length > 16)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1612", "Name", 16));
                }

                // Note is optional: when it is null the null-conditional gives null, null > 64 is
                // false, and the check passes; a 65-character note fails.
                if (body.Note?.Length > 64)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1613", "Note", 64));
                }

                // DisplayName is optional like Note, but with a 16-character limit.
                if (body.DisplayName?.Length > 16)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1614", "DisplayName", 16));
                }


                // The session is verified only after all field checks pass, so a malformed body
                // never reaches the authentication service.
                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }

                var added = await _permissionGroupService.CreatePermissionGroupAsync(body);

                // ResultCreated receives the service result, the Get action name and a selector
                // that turns the created group into an anonymous object holding its Id.
                return ResultCreated(added, nameof(Get), (r) => new { r.Id });
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Configurar dades del Grup de permisos.
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPut]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.PermissionGroup.Update")]
        public async Task<IActionResult> Put([FromBody] UacPermissionGroup body)
        {
            try
            {
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1350", "body"));
                }

                if (string.IsNullOrEmpty(body.Name))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1351", "Name"));
                }

                if (body.Name.Length > 16)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1615", "Name", 16));
                }

                if (body.Note?.Length > 64)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1616", "Note", 64));
                }

                if (body.DisplayName?.Length > 16)
                {
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1617", "DisplayName", 16));
                }


                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }


                // The group named by body.Id is looked up first; if the lookup fails, its error is
                // returned and the update is not attempted.
                var current = await _permissionGroupService.GetPermissionGroupAsync(body.Id);

                if (!current.IsSuccess)
                {
                    return ErrorResult(current.ErrorMessage);
                }


                // Runs only when the group exists, by the lookup above; the whole body is passed
                // on as the new data.
                var result = await _permissionGroupService.UpdatePermissionGroupAsync(body);

                return Result(result);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Actualitza la llista de permisos associats a un Grup de permisos.
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPut("{id}/Permissions")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.PermissionGroup.Update")]
        public async Task<IActionResult> PutPermissions([FromRoute] Guid id, [FromBody] List<UacPermission> body)
        {
            try
            {

                // The group id comes from the route and the permission list from the body; both
                // are checked before the session.
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1352", "id"));
                }

                // Only a null list is rejected; an empty list passes and is handed to the service
                // as is.
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1353", "body"));
                }


                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }


                // The given list is sent to the service as the group's assigned permissions.
                var result = await _permissionGroupService.UpdateAssignedPermissions(id, body);

                return Result(result);
            }
            catch (Exception e)
            {
                Utils.LogException(e);
                return ErrorResult(_apiErrorResources.GenericError());
            }
        }


        /// <summary>
        /// Elimina el grup de permisos.
        /// </summary>
        /// <param name="id"> Identificador del grup de permisos </param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.PermissionGroup.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1354", "id"));
                }


                var validateResult = await _authenticationService.VerifyTokenSessionAsync(User);

                if (!validateResult.IsSuccess)
                {
                    return ErrorResult(validateResult.ErrorMessage);
                }


                // The lookup confirms the group exists before deletion, so a failed lookup returns
                // its own error instead of a delete result.
                var current = await _permissionGroupService.GetPermissionGroupAsync(id);

                if (!current.IsSuccess)
                {
                    return ErrorResult(current.ErrorMessage);
                }


                // Deletion runs only after the id check, the session check and the existence
                // lookup have all succeeded.
                var result = await _permissionGroupService.DeletePermissionGroupAsync(id);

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
