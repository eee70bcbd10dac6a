using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using JALTENIA.AuthGateway.Database.Shared.Extensions;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace JALTENIA.AuthGateway.Database.Repositories;

/// <summary>
///     Provides an implementation for <see cref="ILogRepository" />
/// </summary>
/// <typeparam name="TDbContext">The database context implementation of type <see cref="ILogDbContext" /></typeparam>
public class LogRepository<TDbContext> : BaseRepository<TDbContext>, ILogRepository where TDbContext : DbContext, ILogDbContext
{
    /// <summary>
    ///     LogRepository Constructor
    /// </summary>
    /// <param name="dbContext">The database context</param>
    public LogRepository(TDbContext dbContext) : base(dbContext)
    {

    }

    /// <inheritdoc cref="ILogRepository.GetLoginLogs"/>
    public async Task<PagedList<LoginLog>> GetLoginLogs(int page = 1, int pageSize = 10,
        string orderBy = nameof(LoginLog.Timestamp), bool descending = true, string[] include = default)
    {
        // Sorting is applied before the paging below so that Skip and Take walk a stable order;
        // paging an unordered query can return overlapping or missing rows between pages.
        var query = DbContext.Logins.AsNoTracking()
            .AddSorting(orderBy, descending)
            .AddInclude(include);

        // Page is 1-based: page 3 with pageSize 10 skips 20 rows and takes rows 21 to 30. The
        // count runs on the same sorted and included query, so TotalCount reflects every matching
        // row, not just this page.
        var pagedList = new PagedList<LoginLog>(await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(),await query.CountAsync(),page,pageSize);

        return pagedList;
    }

    /// <inheritdoc cref="ILogRepository.GetLoginLogAsync"/>
    public Task<LoginLog> GetLoginLogAsync(int logId)
    {
        // Returns null when no row has this Id. SingleOrDefault throws if more than one row
        // matches.
        return DbContext.Logins.AsNoTracking()
            .Where(x => x.Id == logId)
            .SingleOrDefaultAsync();
    }

    /// <summary>
    ///     Adds a new log entry to the database
    /// </summary>
    /// <param name="log">The log entry to be added</param>
    /// <returns>The ID of the newly inserted log entry.</returns>
    public async Task<int> AddLoginLogAsync(LoginLog log)
    {
        DbContext.Logins.Add(log);
        
        await AutoSaveChangesAsync();

        // Id is read after the save because the database assigns it on insert; if
        // AutoSaveChangesAsync does not save, this is the value the entity held before the insert.
        return log.Id;
    }

    /// <summary>
    ///     Removes log entries from the database based on the specified predicate
    /// </summary>
    /// <param name="predicate">The predicate used to filter the log entries to be removed</param>
    public async Task RemoveLogsAsync(Expression<Func<LoginLog, bool>> predicate)
    {
        // Matching rows are loaded and tracked so RemoveRange can mark each one deleted; an empty
        // match removes nothing.
        var logsToRemove = await DbContext.Logins.Where(predicate).ToListAsync();

        DbContext.Logins.RemoveRange(logsToRemove);

        await AutoSaveChangesAsync();
    }
}
