/*
 * Declares search, lookup and CRUD for permissions in the same shape as the permission group
 * service, plus resolving the permissions that apply to a given session.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IPermissionService
    {
        Task<Result<PagedList<UacPermission>>> GetPermissionsPagedAsync(string search, int page = 1, int pageSize = 10, string[] include = null);
        Task<Result<List<UacPermission>>> GetPermissionsAsync(string search, string[] include = null);
        Task<Result<UacPermission>> GetPermissionAsync(Guid permissionId);
        Task<Result<UacPermission>> CreatePermissionAsync(UacPermission permission);
        Task<Result> UpdatePermissionAsync(UacPermission permission);
        Task<Result> DeletePermissionAsync(Guid id);
        /// <summary>
        /// Looks up by session id rather than by a loaded session, so callers need only the Guid.
        /// </summary>
        Task<Result<List<UacPermission>>> GetPermissionsForSessionAsync(Guid sessionId);
    }
}
