/*
 * Offers one development endpoint, gated by the DevClearDatabase permission, that wipes the UAC
 * database and then asks the host to shut down.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.DbContexts;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC.Constants;
using JALTENIA.AuthGateway.Middleware;

namespace JALTENIA.AuthGateway.Controllers;

public class DevelopmentController : BaseController
{
    private readonly UacDbContext _uacDbContext;
    private readonly IAuthenticationService _authenticationService;
    private readonly IApiErrorResources _apiErrorResources;
    private readonly IHostApplicationLifetime _appLifetime;

    public DevelopmentController(UacDbContext uacDbContext,
        IAuthenticationService authenticationService,
        IApiErrorResources apiErrorResources,
        IHostApplicationLifetime appLifetime
    )
    {
        _uacDbContext = uacDbContext;
        _authenticationService = authenticationService;
        _apiErrorResources = apiErrorResources;
        _appLifetime = appLifetime;
    }

    [HttpGet("DieJustDieAlready")]
    [JalteniaAuthorize([Permissions.DevClearDatabase])]
    public async Task<IActionResult> Get()
    {
        try
        {
            // The clear runs first; if it throws, StopApplication is not reached and the generic
            // error comes back with the app still running. StopApplication only requests a
            // graceful shutdown and returns, so the success response is still produced.
            await _uacDbContext.ClearDatabase();
            _appLifetime.StopApplication();

            return Result(BusinessLogic.Shared.Helpers.Result.Success());
        }
        catch (Exception ex)
        {
            ex.LogException();
            return ErrorResult(_apiErrorResources.GenericError());
        }
    }
}
