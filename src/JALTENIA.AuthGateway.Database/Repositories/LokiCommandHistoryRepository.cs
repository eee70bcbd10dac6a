using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories;

/// <summary>
/// Handles actions relating to the Loki Command History table
/// </summary>
/// <typeparam name="TDbContext">The database context implementation of type <see cref="IUacDbContext" /></typeparam>
public class LokiCommandHistoryRepository<TDbContext> : BaseRepository<TDbContext>, ILokiCommandHistoryRepository where TDbContext : DbContext, IUacDbContext
{
    /// <summary>
    ///     LokiCommandHistoryRepository Constructor
    /// </summary>
    /// <param name="dbContext">The database context</param>
    public LokiCommandHistoryRepository(TDbContext dbContext) : base(dbContext)
    {

    }

    /// <summary>
    /// Gets a list of the last commands executed by Loki for the specified identity
    /// </summary>
    /// <param name="IdentityId">The Id of the identity</param>
    /// <param name="Results">Optional - if provided then this is the maximum number of results returned</param>
    /// <returns>The most recent command history entries, newest first</returns>
    public Task<List<UacLokiCommandHistory>> GetHistoryForIdentityAsync(Guid IdentityId, int Results = 10)
    {
        // Newest entries come first by ExecutedAt, and Take caps the list at Results, 10 by
        // default. Results of 0 yields an empty list. Rows are tracked because AsNoTracking is not
        // applied.
        return DbContext.LokiCommandHistory.Where(x=>x.IdentityId == IdentityId)
            .OrderByDescending(x=>x.ExecutedAt)
            .Take(Results)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts a new entry into the Command History
    /// </summary>
    /// <param name="entry">The command history entry to be added</param>
    /// <returns>The ID of the newly inserted entry</returns>
    public async Task<Guid> InsertNewEntry(UacLokiCommandHistory entry)
    {
        // The Guid Id is read only after the save so that a value generated during insert is
        // returned.
        DbContext.LokiCommandHistory.Add(entry);

        await AutoSaveChangesAsync();

        return entry.Id;
    }
}
