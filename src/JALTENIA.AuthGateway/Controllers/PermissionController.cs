/*
 * Serves HTTP endpoints that list, fetch, create, update and delete permission records, each
 * guarded by a permission-string attribute. Every action follows one pipeline: input checks first,
 * then a check of the caller's token session through the authentication service, then calls into
 * the permission service, whose result the base-class helpers turn into a response. Any exception
 * is logged and replaced by a generic error, so exception details never reach the client. Update
 * and delete look the record up first, so a failed lookup returns its error before any change is
 * attempted.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers;

public class PermissionController : BaseController
{
    /// <summary>
    /// Performs every read and write of permission records; the controller itself keeps no state
    /// between requests.
    /// </summary>
    private readonly IPermissionService _permissionService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IApiErrorResources _apiErrorResources;

    public PermissionController(IPermissionService permissionService,
        IAuthenticationService authenticationService,
        IApiErrorResources apiErrorResources)
    {
        _permissionService = permissionService;
        _authenticationService = authenticationService;
        _apiErrorResources = apiErrorResources;
    }

    /// <summary>
    /// Paged listing with page 1 and pageSize 10 as defaults; page, pageSize, search and include
    /// pass to the service unchanged, so any range or null handling happens there.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(PagedList<UacPermission>), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Permission.Read" })]
    public async Task<IActionResult> Get(string? search, int page = 1, int pageSize = 10, [FromQuery] string?[]? include = null)
    {
        try
        {
            // The attribute checks the permission string, and this call also checks that the
            // token's session is valid; a failed result supplies its own error message, which the
            // null-forgiving operator treats as present whenever IsSuccess is false.
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }
            var result = await _permissionService.GetPermissionsPagedAsync(search, page, pageSize, include);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    /// <summary>
    /// Same filter and include options as the paged listing, but the full matching list comes back
    /// in one response.
    /// </summary>
    [HttpGet("All")]
    [ProducesResponseType(typeof(List<UacPermission>), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Permission.Read" })]
    public async Task<IActionResult> GetAll(string? search, [FromQuery] string?[]? include = null)
    {
        try
        {
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }
            var result = await _permissionService.GetPermissionsAsync(search, include);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(UacPermission), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [ProducesResponseType(typeof(ErrorMessage), 404)]
    [JalteniaAuthorize(new[] { "UAC.Permission.Read" })]
    public async Task<IActionResult> Get(Guid id)
    {
        try
        {
            // The id check runs before the session check, so an empty id is reported even when the
            // session is invalid; "1340" is the error identifier handed to the resource.
            if (id == Guid.Empty)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1340", "id"));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            var result = await _permissionService.GetPermissionAsync(id);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPost]
    [ProducesResponseType(typeof(UacPermission), 201)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Permission.Create" })]
    public async Task<IActionResult> Post([FromBody] UacPermission body)
    {
        try
        {
            // Checks run in a fixed order, and the first failure returns: null body, empty Name,
            // Name over 32 characters, Note over 64, DisplayName over 64. For example, a
            // 33-character Name yields the "1606" max-length error.
            if (body == null)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1341", nameof(body)));
            }

            if (string.IsNullOrEmpty(body.Name))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1342", nameof(body.Name)));
            }

            if (body.Name.Length > 32)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1606", nameof(body.Name), 32));
            }

            // A null Note passes, because the lifted comparison of null with 64 is false;
            // DisplayName below is treated the same way.
            if (body.Note?.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1607", nameof(body.Note), 64));
            }

            if (body.DisplayName?.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1608", nameof(body.DisplayName), 64));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            // The service result, not the request body, is what the 201 response carries.
            var result = await _permissionService.CreatePermissionAsync(body);

            // nameof(Get) names both Get overloads; the lambda supplies an Id route value that
            // matches the "{id}" template of the single-record action.
            return ResultCreated(result, nameof(Get), r => new { r.Id });
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPut]
    [ProducesResponseType(typeof(void), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Permission.Update" })]
    public async Task<IActionResult> Put([FromBody] UacPermission body)
    {
        try
        {
            // Same rules as Post, but each failure has its own identifiers (1343, 1344, 1609 to
            // 1611), so create and update errors can be told apart.
            if (body == null)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1343", "body"));
            }

            if (string.IsNullOrEmpty(body.Name))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1344", nameof(body.Name)));
            }

            if (body.Name.Length > 32)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1609", nameof(body.Name), 32));
            }

            if (body.Note?.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1610", nameof(body.Note), 64));
            }

            if (body.DisplayName?.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1611", nameof(body.DisplayName), 64));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            // The record is looked up by body.Id before the update, and a failed lookup returns
            // that lookup's error rather than the update's.
            var permission = await _permissionService.GetPermissionAsync(body.Id);
            if (!permission.IsSuccess)
            {
                return ErrorResult(permission.ErrorMessage!);
            }

            var result = await _permissionService.UpdatePermissionAsync(body);
            return Result(result, true);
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
    [JalteniaAuthorize(new[] { "UAC.Permission.Delete" })]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            // Like the single-record read, the empty-id check comes before the session check.
            if (id == Guid.Empty)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1345", "id"));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            // Existence is checked before deletion; a failed lookup returns its error and
            // DeletePermissionAsync is never called.
            var permission = await _permissionService.GetPermissionAsync(id);
            if (!permission.IsSuccess)
            {
                return ErrorResult(permission.ErrorMessage!);
            }

            var result = await _permissionService.DeletePermissionAsync(id);
            return Result(result, true);

        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
}
