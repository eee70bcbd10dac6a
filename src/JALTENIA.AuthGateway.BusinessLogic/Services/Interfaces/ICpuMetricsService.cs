/*
 * Declares a synchronous call that returns CpuMetrics directly, without a Result wrapper.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface ICpuMetricsService
    {
        CpuMetrics GetMetrics();
    }
}
