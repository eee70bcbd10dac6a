/*
 * Declares data access for service keys: a paged search, lookup by Guid, lookup by the key's value
 * string, and add, update and delete. Add returns the new Guid.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IServiceKeyRepository : IBaseRepository
    {
        Task<PagedList<UacServiceKey>> GetServiceKeysAsync(string search, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacServiceKey> GetServiceKeyAsync(Guid keyId);
        Task<UacServiceKey> GetServiceKeyByValueAsync(string keyName);
        Task<Guid> AddServiceKeyAsync(UacServiceKey key);
        Task<int> UpdateServiceKeyAsync(UacServiceKey key);
        Task<int> DeleteServiceKeyAsync(UacServiceKey key);
    }
}
