/*
 * Declares paged reading of login logs, sorted by a named column that defaults to Timestamp in
 * descending order, and bulk deletion of either anonymous or normal login logs.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface ILogService
    {
        Task<Result<PagedList<LoginLog>>> GetLoginLogsPagedAsync(int page = 1, int pageSize = 10, string orderBy = "Timestamp", bool descending = true, string[] include = null);
        Task<Result> DeleteAnonymousLoginLogsAsync();
        Task<Result> DeleteNormalLoginLogsAsync();
    }
}
