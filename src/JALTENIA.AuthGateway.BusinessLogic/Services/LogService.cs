/*
 * Lists login log entries a page at a time and removes entries in bulk by login method. Listing
 * passes paging, sort column, direction and includes straight to the repository, newest first by
 * Timestamp unless told otherwise. Each delete hands the repository a predicate on Type, so
 * entries of the other method are kept.
 */
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Service over the login log; anonymous and normal entries are told apart by their Type.
    /// </summary>
    public class LogService : ILogService
    {
        protected readonly ILogRepository _logRepository;

        public LogService(ILogRepository logRepository)
        {
            _logRepository = logRepository;
        }

        public async Task<Result<PagedList<LoginLog>>> GetLoginLogsPagedAsync(int page = 1, int pageSize = 10, string orderBy = "Timestamp", bool descending = true, string[] include = null)
        {
            return Result.Success(await _logRepository.GetLoginLogs(page, pageSize, orderBy, descending, include));
        }

        /// <summary>
        /// Returns success without a count of removed rows, also when nothing matched.
        /// </summary>
        public async Task<Result> DeleteAnonymousLoginLogsAsync()
        {
            await _logRepository.RemoveLogsAsync(x => x.Type == LoginLog.LoginMethods.Anonymous);
            return Result.Success();
        }

        public async Task<Result> DeleteNormalLoginLogsAsync()
        {
            await _logRepository.RemoveLogsAsync(x => x.Type == LoginLog.LoginMethods.Jaltenia);
            return Result.Success();
        }
    }
}
