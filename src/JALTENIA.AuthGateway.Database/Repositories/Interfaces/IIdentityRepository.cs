/*
 * Declares persistence for identities and the records tied to them: logins, users, identity-login
 * links and user-identity links. Each group has a search, a single lookup, add, update and delete.
 * Add returns the new Guid, while update and delete return an int. The searches page from 1 with
 * ten items by default.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IIdentityRepository : IBaseRepository
    {
        Task<PagedList<UacIdentity>> GetIdentitiesAsync(string name, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacIdentity> GetIdentityAsync(Guid identityId);
        Task<UacIdentity> GetIdentityByNameAsync(string name);
        Task<Guid> AddIdentityAsync(UacIdentity identity);
        Task<int> UpdateIdentityAsync(UacIdentity identity);
        Task<int> DeleteIdentityAsync(UacIdentity identity);

        Task<PagedList<UacLogin>> GetLoginsAsync(string search, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacLogin> GetLoginAsync(Guid loginId);
        /// <summary>
        /// Returns a list rather than one login, so a username can match several logins.
        /// </summary>
        Task<List<UacLogin>> GetLoginsByUsernameAsync(string username);
        Task<Guid> AddLoginAsync(UacLogin login);
        Task<int> UpdateLoginAsync(UacLogin login);
        Task<int> DeleteLoginAsync(UacLogin login);

        Task<PagedList<UacUser>> GetUsersAsync(string search, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacUser> GetUserAsync(Guid userId);
        Task<Guid> AddUserAsync(UacUser user);
        Task<int> UpdateUserAsync(UacUser user);
        Task<int> DeleteUserAsync(UacUser user);

        /// <summary>
        /// Lists the links for one identity, with an optional validAt point in time passed
        /// alongside.
        /// </summary>
        Task<PagedList<UacIdentityLogin>> GetIdentityLoginsAsync(Guid identityId, DateTimeOffset? validAt, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacIdentityLogin> GetIdentityLoginAsync(Guid identityLoginId);
        Task<Guid> AddIdentityLoginAsync(UacIdentityLogin identityLogin);
        Task<int> UpdateIdentityLoginAsync(UacIdentityLogin identityLogin);
        Task<int> DeleteIdentityLoginAsync(UacIdentityLogin identityLogin);

        Task<PagedList<UacUserIdentity>> GetUserIdentitiesAsync(Guid identityId, DateTimeOffset? validAt, int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacUserIdentity> GetUserIdentityAsync(Guid identityUserId);
        /// <summary>
        /// Looks up a user-identity link by its validTo end date alone, with no identity id.
        /// </summary>
        Task<UacUserIdentity> GetUserIdentityByEndDateAsync(DateTimeOffset validTo);
        Task<Guid> AddUserIdentityAsync(UacUserIdentity userIdentity);
        Task<int> UpdateUserIdentityAsync(UacUserIdentity userIdentity);
        Task<int> DeleteUserIdentityAsync(UacUserIdentity userIdentity);
        /// <summary>
        /// Takes only an identity id and returns a single user-identity link.
        /// </summary>
        Task<UacUserIdentity> GetLastValidUserIdentityAsync(Guid identityId);
    }
}
