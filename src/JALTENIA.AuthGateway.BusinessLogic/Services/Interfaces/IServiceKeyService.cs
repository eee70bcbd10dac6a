/*
 * Declares paged search and CRUD for service keys, plus reading and writing the permission sets
 * attached to a key by its id.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IServiceKeyService
    {
        // CRUD
        Task<Result<PagedList<UacServiceKey>>> GetServiceKeysAsync(string search, int page = 1, int pageSize = 10, string[] includes = null);
        Task<Result<UacServiceKey>> GetServiceKeyAsync(Guid id);
        Task<Result<UacServiceKey>> CreateServiceKeyAsync(UacServiceKey serviceKey);
        Task<Result> UpdateServiceKeyAsync(UacServiceKey serviceKey);
        Task<Result> DeleteServiceKeyAsync(Guid id);

        // -> Permission Sets

        Task<Result<List<UacPermissionSet>>> GetPermissionSetsAsync(Guid keyId, string[] include = null);
        /// <summary>
        /// Unlike the identity variant, it takes no project id, so the sets are handled by key
        /// alone.
        /// </summary>
        Task<Result> UpdatePermissionSetsAsync(Guid keyId, List<UacPermissionSet> sets);
    }
}
