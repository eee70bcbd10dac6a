/*
 * Declares a synchronous call that returns MemoryMetrics directly, without a Result wrapper.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IMemoryMetricsService
    {
        MemoryMetrics GetMetrics();
    }
}
