/*
 * Gives every repository access to its context, an explicit save and an auto-save switch.
 */
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IBaseRepository
    {
        DbContext DbContext { get; }
        Task<int> SaveAllChangesAsync();
        bool AutoSaveChanges { get; set; }
    }
}
