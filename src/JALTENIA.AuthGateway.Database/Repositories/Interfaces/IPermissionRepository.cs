/*
 * Declares data access for permissions, permission groups and permission sets. Permissions and
 * groups each have paged and unpaged searches, lookups, and add, update and delete. Groups can
 * also have member permissions added one at a time or as a whole list. Permission sets are read
 * and updated from either side, acceptor or donor. Each side is qualified by a type enumeration
 * and an optional project id.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IPermissionRepository : IBaseRepository
    {
        Task<PagedList<UacPermission>> GetPermissionsPagedAsync(string search, int page = 1, int pageSize = 10, string[] include = null);
        Task<List<UacPermission>> GetPermissionsAsync(string search, string[] include = null);
        /// <summary>
        /// Looks permissions up by session id, not by identity or key.
        /// </summary>
        Task<List<UacPermission>> GetPermissionsForSessionAsync(Guid sessionId);
        Task<UacPermission> GetPermissionAsync(Guid permissionId);
        Task<UacPermission> GetPermissionByKeyAsync(string key);
        Task<Guid> AddPermissionAsync(UacPermission permission);
        Task<int> UpdatePermissionAsync(UacPermission permission);
        Task<int> DeletePermissionAsync(UacPermission permission);

        Task<PagedList<UacPermissionGroup>> GetPermissionGroupsPagedAsync(string search, int page = 1, int pageSize = 10, string[] include = null);
        Task<List<UacPermissionGroup>> GetPermissionGroupsAsync(string search, string[] include = null);
        Task<UacPermissionGroup> GetPermissionGroupAsync(Guid permissionId);
        Task<UacPermissionGroup> GetPermissionGroupByNameAsync(string name);
        Task<List<UacPermission>> GetPermissionGroupPermissionsAsync(Guid groupId);
        Task<Guid> AddPermissionGroupAsync(UacPermissionGroup permission);
        Task<int> UpdatePermissionGroupAsync(UacPermissionGroup permission);
        Task<int> DeletePermissionGroupAsync(UacPermissionGroup permission);
        Task<int> AddPermissionGroupPermissionAsync(Guid permissionGroupId, Guid permissionId);
        /// <summary>
        /// Takes the group's full list of permission ids, unlike the single-id add above.
        /// </summary>
        Task<int> UpdatePermissionGroupPermissionsAsync(Guid permissionGroupId, List<Guid> permissionIds);

        /// <summary>
        /// applyProjectFilter is passed separately from the nullable projectId, and the donor query
        /// below does the same.
        /// </summary>
        Task<List<UacPermissionSet>> GetPermissionSetsByAcceptorAsync(Guid acceptorId, UacAcceptorType type, bool applyProjectFilter, Guid? projectId, string[] include = null);
        Task<List<UacPermissionSet>> GetPermissionSetsByDonorAsync(Guid donorId, UacDonorType type, bool applyProjectFilter, Guid? projectId, string[] include = null);
        /// <summary>
        /// Unlike the donor version below, this takes bAllowRemove, which defaults to true.
        /// </summary>
        Task<int> UpdatePermissionSetsForAcceptorAsync(Guid acceptorId, UacAcceptorType type, List<UacPermissionSet> sets, Guid? projectId, bool bAllowRemove = true);
        Task<int> UpdatePermissionSetsForDonorAsync(Guid donorId, UacDonorType type, List<UacPermissionSet> sets, Guid? projectId);
        Task<int> DeletePermissionSetsForDonor(Guid permissionId, UacDonorType type);
        Task<Guid> AddPermissionSetAsync(UacPermissionSet permissionSet);

        /// <summary>
        /// Takes the session and an isSystem flag and returns no value.
        /// </summary>
        Task BuildSessionPermissionSet(UacSession session, bool isSystem);
    }
}
