/*
 * Declares access to login log entries: a paged list sorted on Timestamp, newest first, by
 * default; lookup by int id; adding; and removal of every entry that matches a predicate.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using System.Linq.Expressions;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface ILogRepository : IBaseRepository
    {
        Task<PagedList<LoginLog>> GetLoginLogs(int page = 1, int pageSize = 10, string orderBy = nameof(LoginLog.Timestamp), bool descending = true, string[] include = null);
        Task<LoginLog> GetLoginLogAsync(int logId);
        Task<int> AddLoginLogAsync(LoginLog log);
        Task RemoveLogsAsync(Expression<Func<LoginLog, bool>> predicate);
    }
}
