/*
 * Serves create, read, update and delete for settings behind permission-checked routes. Each
 * action first passes JalteniaAuthorize, which checks the named UAC.Settings permission against
 * the token's session. Before using the setting service, it verifies the session again through the
 * authentication service. Post and Put check the body in a fixed order before that verification,
 * and Put and Delete load the stored setting first, so an unknown id fails with the lookup's own
 * error. Any exception is logged and answered with the generic error.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.AuthGateway.Controllers;

/// <summary>
/// Settings by category, id or key. A setting marked ReadOnly is not updated from the API.
/// </summary>
public class SettingsController : BaseController
{
    private readonly ISettingService _settingService;
    /// <summary>
    /// Used here only to verify the caller's session; the settings themselves go through
    /// _settingService.
    /// </summary>
    private readonly IAuthenticationService _authenticationService;
    private readonly IApiErrorResources _apiErrorResources;

    public SettingsController(ISettingService settingService,
        IAuthenticationService authenticationService,
        IApiErrorResources apiErrorResources)
    {
        _settingService = settingService;
        _authenticationService = authenticationService;
        _apiErrorResources = apiErrorResources;
    }

    [HttpGet]
    [ProducesResponseType(typeof(Database.Extensions.Common.PagedList<UacSetting>), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Settings.Read" })]
    public async Task<IActionResult> Get(string? category, int page = 1, int pageSize = 10, [FromQuery] string[]? include = null)
    {
        try
        {
            // The filter has already checked the read permission; this confirms the session
            // itself, and a failure returns its own error and status.
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }
            // page and pageSize default to 1 and 10 and are passed on unchecked, so page 0 or a
            // negative size reaches the service as given; the include names pass through the same
            // way.
            var result = await _settingService.GetSettingsPagedAsync(category, page, pageSize, include);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("All")]
    [ProducesResponseType(typeof(List<UacSetting>), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Settings.Read" })]
    public async Task<IActionResult> GetAll(string? category, [FromQuery] string[]? include = null)
    {
        try
        {
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }
            // Takes the same category and include filters as the paged list, with no paging
            // arguments.
            var result = await _settingService.GetSettingsAsync(category, include);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("{id:int}")]
    [ProducesResponseType(typeof(UacSetting), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [ProducesResponseType(typeof(ErrorMessage), 404)]
    [JalteniaAuthorize(new[] { "UAC.Settings.Read" })]
    public async Task<IActionResult> Get(int id)
    {
        try
        {
            // Zero is refused before the session check. The int route constraint already turns
            // away non-numbers, and negative ids pass on to the lookup.
            if (id == 0)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1382", "id"));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            var result = await _settingService.GetSettingAsync(id);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpGet("Key/{key}")]
    [ProducesResponseType(typeof(UacSetting), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [ProducesResponseType(typeof(ErrorMessage), 404)]
    [JalteniaAuthorize(new[] { "UAC.Settings.Read" })]
    public async Task<IActionResult> GetByKey(string key)
    {
        try
        {
            // The key comes straight from the route segment and is not checked for length here.
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            var result = await _settingService.GetSettingAsync(key);
            return Result(result);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpPost]
    [ProducesResponseType(typeof(UacSetting), 201)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Settings.Create" })]
    public async Task<IActionResult> Post([FromBody] UacSetting body)
    {
        try
        {
            if (body == null)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1383", nameof(body)));
            }

            // The checks run in a fixed order and the first failure answers: Key is required and
            // at most 64 characters, Name required and at most 256, Category required and at most
            // 64. A 65-character Key fails on its length even when Name is empty.
            if (string.IsNullOrEmpty(body.Key))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1384", nameof(body.Key)));
            }

            if (body.Key.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1628", nameof(body.Key), 64));
            }

            if (string.IsNullOrEmpty(body.Name))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1385", nameof(body.Name)));
            }

            if (body.Name.Length > 256)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1629", nameof(body.Name), 256));
            }

            if (string.IsNullOrEmpty(body.Category))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1386", nameof(body.Category)));
            }

            if (body.Category.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1630", nameof(body.Category), 64));
            }

            // The session is verified only after the body passes its checks, so a malformed body
            // is refused without a session lookup.
            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            var result = await _settingService.CreateSettingAsync(body);
            // Answers 201 with the created setting and a Location header built from the action
            // named Get, with the new Id as its route value.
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
    [JalteniaAuthorize(new[] { "UAC.Settings.Update" })]
    public async Task<IActionResult> Put([FromBody] UacSetting body)
    {
        try
        {
            if (body == null)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1387", "body"));
            }

            // Uses the same checks and limits as Post, in the same order, each with its own error
            // code.
            if (string.IsNullOrEmpty(body.Key))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1388", nameof(body.Key)));
            }

            if (body.Key.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1631", nameof(body.Key), 64));
            }

            if (string.IsNullOrEmpty(body.Name))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1389", nameof(body.Name)));
            }

            if (body.Name.Length > 256)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1632", nameof(body.Name), 256));
            }

            if (string.IsNullOrEmpty(body.Category))
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1390", nameof(body.Category)));
            }

            if (body.Category.Length > 64)
            {
                return ErrorResult(_apiErrorResources.FieldMaxLength("1633", nameof(body.Category), 64));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            // Loads the stored row by body.Id. The ReadOnly check below reads this stored value,
            // not the flag sent in the body. An id with no row fails here with the lookup's error.
            var setting = await _settingService.GetSettingAsync(body.Id);
            if (!setting.IsSuccess)
            {
                return ErrorResult(setting.ErrorMessage!);
            }

            // A read-only setting is not updated from the API (see SeedSetting.ReadOnly).
            if (setting.ResultObject!.ReadOnly)
            {
                // Answered as a permission error even though the caller holds UAC.Settings.Update.
                return ErrorResult(_apiErrorResources.InsufficientPermissions());
            }

            var result = await _settingService.UpdateSettingAsync(body);
            // Passing true gives 200 with no body instead of 204.
            return Result(result, true);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }

    [HttpDelete("{id:int}")]
    [ProducesResponseType(typeof(void), 200)]
    [ProducesResponseType(typeof(ErrorMessage), 400)]
    [JalteniaAuthorize(new[] { "UAC.Settings.Delete" })]
    public async Task<IActionResult> Delete(int id)
    {
        try
        {
            // Zero is refused before any session check or lookup.
            if (id == 0)
            {
                return ErrorResult(_apiErrorResources.FieldRequired("1391", "id"));
            }

            var validSession = await _authenticationService.VerifyTokenSessionAsync(User);
            if (!validSession.IsSuccess)
            {
                return ErrorResult(validSession.ErrorMessage!);
            }

            // Looked up first, so an unknown id answers with the lookup's error and never reaches
            // the delete.
            var setting = await _settingService.GetSettingAsync(id);
            if (!setting.IsSuccess)
            {
                return ErrorResult(setting.ErrorMessage!);
            }

            var result = await _settingService.DeleteSettingAsync(id);
            // Answers 200 with no body, as Put does.
            return Result(result, true);
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
}
