/*
 * Declares the identity administration contract: paged CRUD for identities, the links from an
 * identity to users and to logins, its permission sets, and the notification recipient list. The
 * link queries take an identity id and an optional validAt time alongside paging. Deleting a link
 * goes by the identity id plus the linked user or login id.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IIdentityService
    {
        // CRUD
        Task<Result<PagedList<UacIdentity>>> GetIdentitiesAsync(string search, int page = 1, int pageSize = 10, string[] includes = null);
        Task<Result<UacIdentity>> GetIdentityAsync(Guid id);
        Task<Result<UacIdentity>> CreateIdentityAsync(UacIdentity identity);
        Task<Result> UpdateIdentityAsync(UacIdentity identity);
        Task<Result> DeleteIdentityAsync(Guid id);

        // -> Identity Users

        Task<Result<PagedList<UacUserIdentity>>> GetIdentityUsersAsync(Guid identityId, DateTimeOffset? validAt = null, int page = 1, int pageSize = 10, string[] includes = null);
        /// <summary>
        /// Creating a link returns a bare Result, so the caller gets no stored entity back.
        /// </summary>
        Task<Result> CreateIdentityUserAsync(Guid identityId, UacUserIdentity userIdentity);
        /// <summary>
        /// Fetches the linked user by its own id, not by the identity id.
        /// </summary>
        Task<Result<UacUser>> GetUserAsync(Guid userId);
        /// <summary>
        /// Takes the identity id and the id of the user whose links to it are removed.
        /// </summary>
        Task<Result> DeleteUserIdentityByUserIdAsync(Guid identityId, Guid identityUserId);

        // -> Identity Logins

        Task<Result<PagedList<UacIdentityLogin>>> GetIdentityLoginsAsync(Guid identityId, DateTimeOffset? validAt = null, int page = 1, int pageSize = 10, string[] includes = null);
        Task<Result> CreateIdentityLoginAsync(Guid identityId, UacIdentityLogin identityLogin);
        /// <summary>
        /// Logins are the only identity links with an update operation; user links can be added or
        /// removed but not updated.
        /// </summary>
        Task<Result> UpdateIdentityLoginAsync(Guid identityId, UacIdentityLogin identityLogin);
        /// <summary>
        /// Fetches the linked login by its own id, not by the identity id.
        /// </summary>
        Task<Result<UacLogin>> GetLoginAsync(Guid loginId);
        /// <summary>
        /// Takes the identity id and the id of the login whose links to it are removed.
        /// </summary>
        Task<Result> DeleteIdentityLoginByLoginIdAsync(Guid identityId, Guid identityLoginId);

        // -> Permission Sets

        Task<Result<List<UacPermissionSet>>> GetPermissionSetsAsync(Guid identityId, bool applyProjectFilter, Guid? projectId, string[] includes = null);
        Task<Result> UpdatePermissionSetsAsync(Guid keyId, List<UacPermissionSet> sets, Guid? projectId);

        // -> Misc

        Task<Result<List<NotificationRecipientDto>>> GetNotificationRecipients();
    }
}
