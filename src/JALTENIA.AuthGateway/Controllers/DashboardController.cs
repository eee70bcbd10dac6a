/*
 * Returns a snapshot of server state for a dashboard: the current time, CPU and memory figures
 * from their metric services, the OS description and the number of active sessions.
 */
using Microsoft.AspNetCore.Mvc;

using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.Middleware;
using System.Runtime.InteropServices;

namespace JALTENIA.AuthGateway.Controllers;

public class DashboardController : BaseController
{
    private readonly ICpuMetricsService _cpuMetrics;
    private readonly IMemoryMetricsService _memoryMetrics;
    private readonly ISessionService _sessionService;

    public DashboardController(
        IMemoryMetricsService memoryMetrics,
        ICpuMetricsService cpuMetrics,
        ISessionService sessionService
    )
    {
        _memoryMetrics = memoryMetrics;
        _cpuMetrics = cpuMetrics;
        _sessionService = sessionService;
    }

    [HttpGet]
    [JalteniaAuthorize([])]
    public async Task<IActionResult> GetDashboardStatus()
    {
        // Only the session count is awaited, since the metric calls are synchronous; ServerTime
        // carries the server's local UTC offset.
        var result = new ServerMetricsDto
        {
            ServerTime = DateTimeOffset.Now,
            Cpu = _cpuMetrics.GetMetrics(),
            Memory = _memoryMetrics.GetMetrics(),
            OS = RuntimeInformation.OSDescription,
            ActiveSessions = await _sessionService.GetNumberOfActiveSessionsAsync()
        };

        return Ok(result);
    }
}
