/*
 * Declares per-identity command history storage: reading an identity's entries, ten by default,
 * and inserting one entry, which returns a Guid.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface ILokiCommandHistoryRepository : IBaseRepository
    {
        Task<List<UacLokiCommandHistory>> GetHistoryForIdentityAsync(Guid IdentityId, int Results = 10);
        Task<Guid> InsertNewEntry(UacLokiCommandHistory Entry);
    }
}
