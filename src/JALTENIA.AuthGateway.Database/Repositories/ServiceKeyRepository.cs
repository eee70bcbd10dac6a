using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Extensions.Extensions;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories;

/// <summary>
/// Service Key Repository implementation
/// </summary>
/// <typeparam name="TDbContext"></typeparam>
/// <param name="dbContext"></param>
/// <seealso cref="BaseRepository{TDbContext}" />
/// <seealso cref="IServiceKeyRepository" />
public class ServiceKeyRepository<TDbContext>(TDbContext dbContext) : BaseRepository<TDbContext>(dbContext), IServiceKeyRepository
     where TDbContext : DbContext, IUacDbContext
{
    /// <summary>
    /// Gets the service keys asynchronous.
    /// </summary>
    /// <param name="search">The seach string.</param>
    /// <param name="page">The page.</param>
    /// <param name="pageSize">Size of the page.</param>
    /// <param name="includes">The includes.</param>
    /// <returns></returns>
    public virtual async Task<PagedList<UacServiceKey>> GetServiceKeysAsync(string search, int page = 1, int pageSize = 10, string[]? includes = null)
    {
        // Data holds one page, ordered by Key; TotalCount counts every match for the search, not
        // just this page.
        var pagedList = new PagedList<UacServiceKey>();
        // The filter applies only when search is non-empty, and then matches a substring of the
        // key value.
        var searchCondition = (System.Linq.Expressions.Expression<Func<UacServiceKey, bool>>)(x => x.Key.Contains(search));
        var result = await DbContext.ServiceKeys
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .IncludeMany(includes)
            .AsNoTracking()
            .PageBy(x => x.Key, page, pageSize)
            .ToListAsync();
        pagedList.Data.AddRange(result);
        // The count repeats the filter without paging, e.g. 42 matches at page size 10 gives
        // TotalCount 42 and at most 10 rows.
        pagedList.TotalCount = await DbContext.ServiceKeys
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .CountAsync();
        pagedList.PageSize = pageSize;
        return pagedList;
    }
    /// <summary>
    /// Gets the service key asynchronous.
    /// </summary>
    /// <param name="keyId">The key identifier.</param>
    /// <returns></returns>
    public virtual Task<UacServiceKey?> GetServiceKeyAsync(Guid keyId)
    {
        return DbContext.ServiceKeys
            .Where(x => x.Id == keyId)
            .AsNoTracking()
            .SingleOrDefaultAsync();
    }
    /// <summary>
    /// Gets the service key by value asynchronous.
    /// </summary>
    /// <param name="keyValue">The key value.</param>
    /// <returns></returns>
    public virtual Task<UacServiceKey?> GetServiceKeyByValueAsync(string keyValue)
    {
        // Exact match on the key value; throws if more than one row holds the same value.
        return DbContext.ServiceKeys
            .Where(x => x.Key == keyValue)
            .AsNoTracking()
            .SingleOrDefaultAsync();
    }

    /// <summary>
    /// Adds the service key asynchronous.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public virtual async Task<Guid> AddServiceKeyAsync(UacServiceKey key)
    {
        DbContext.ServiceKeys.Add(key);
        await AutoSaveChangesAsync();
        // The id is read after saving, so a store-generated key is already filled in.
        return key.Id;
    }
    /// <summary>
    /// Updates the service key asynchronous.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public virtual async Task<int> UpdateServiceKeyAsync(UacServiceKey key)
    {
        // Update marks every column modified, so the whole entity as passed is written.
        DbContext.ServiceKeys.Update(key);
        return await AutoSaveChangesAsync();
    }
    /// <summary>
    /// Deletes the service key asynchronous.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public virtual async Task<int> DeleteServiceKeyAsync(UacServiceKey key)
    {
        // The key is reloaded as a tracked entity by id, so the caller's instance may be a
        // detached copy.
        var ky = await DbContext.ServiceKeys.Where(x => x.Id == key.Id).SingleOrDefaultAsync();
        if (ky == null)
            return 0;
        DbContext.Remove(ky);
        return await AutoSaveChangesAsync();
    }
}
