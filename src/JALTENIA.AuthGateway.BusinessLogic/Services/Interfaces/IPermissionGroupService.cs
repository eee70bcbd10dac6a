/*
 * Declares management of permission groups: paged and unpaged search, lookup by id, CRUD, and
 * reading or setting the permissions assigned to a group.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IPermissionGroupService
    {
        Task<Result<PagedList<UacPermissionGroup>>> GetPermissionGroupsPagedAsync(string search, int page = 1, int pageSize = 10, string[] include = null);
        /// <summary>
        /// Takes the same search as the paged variant but has no page or pageSize, and returns a
        /// plain List.
        /// </summary>
        Task<Result<List<UacPermissionGroup>>> GetPermissionGroupsAsync(string search, string[] include = null);
        Task<Result<UacPermissionGroup>> GetPermissionGroupAsync(Guid permissionId);
        Task<Result<List<UacPermission>>> GetPermissionGroupPermissionsAsync(Guid permissionId);
        Task<Result<UacPermissionGroup>> CreatePermissionGroupAsync(UacPermissionGroup group);
        Task<Result> UpdatePermissionGroupAsync(UacPermissionGroup group);
        Task<Result> DeletePermissionGroupAsync(Guid id);
        Task<Result> UpdateAssignedPermissions(Guid id, List<UacPermission> permissions);
    }
}
