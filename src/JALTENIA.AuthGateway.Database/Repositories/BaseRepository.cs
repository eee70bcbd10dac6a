/*
 * Keeps one DbContext for derived repositories and lets callers choose whether each write saves at
 * once or waits for a single later save.
 */
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories
{
    public class BaseRepository<TDbContext> : IBaseRepository
        where TDbContext : DbContext
    {
        protected TDbContext DbContext;

        DbContext IBaseRepository.DbContext => DbContext;

        public bool AutoSaveChanges { get; set; } = true;

        public BaseRepository(TDbContext dbContext)
        {
            DbContext = dbContext;
        }

        protected virtual async Task<int> AutoSaveChangesAsync()
        {
            // With AutoSaveChanges off this returns 0 and leaves changes tracked until
            // SaveAllChangesAsync, which saves whatever the flag says.
            return AutoSaveChanges ? await DbContext.SaveChangesAsync() : 0;
        }

        public virtual async Task<int> SaveAllChangesAsync()
        {
            return await DbContext.SaveChangesAsync();
        }
    }
}
