/*
 * Manages identities, the time-bounded links from an identity to users and to logins, the
 * identity's permission sets, and the list of notification recipients. Reads go to the identity
 * and permission repositories and come back wrapped in Result. Lookups by an empty Guid or an
 * unknown id answer NotFound. Every create or change of a link first loads all of the identity's
 * links and tests them with Overlaps. Only a login link's window can be changed in place; user and
 * login links are otherwise added or removed whole.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Public;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Service over identities and their user links, login links and permission sets. Identities
    /// are deleted by marking them IsDeleted, and the validity windows of one identity's user links
    /// (or login links) must not overlap.
    /// </summary>
    public class IdentityService : IIdentityService
    {
        /// <summary>
        /// Serves identities, users, logins and both kinds of link; the two delete-by-id methods
        /// also query its DbContext directly.
        /// </summary>
        protected readonly IIdentityRepository _identityRepository;
        /// <summary>
        /// Used only for permission sets, always with UacAcceptorType.Identity as the acceptor
        /// type.
        /// </summary>
        protected readonly IPermissionRepository _permissionRepository;
        /// <summary>
        /// Used only when a login link is created with a plain password attached.
        /// </summary>
        protected readonly IPasswordHasher _passwordHasher;
        protected readonly IApiErrorResources _apiErrorResources;
        protected readonly IIdentityServiceResources _identityServiceResources;

        public IdentityService(IIdentityRepository identityRepository, IPermissionRepository permissionRepository,
            IPasswordHasher passwordHasher, IApiErrorResources apiErrorResources, IIdentityServiceResources identityServiceResources)
        {
            _identityRepository = identityRepository;
            _permissionRepository = permissionRepository;
            _passwordHasher = passwordHasher;
            _apiErrorResources = apiErrorResources;
            _identityServiceResources = identityServiceResources;
        }

        /// <summary>
        /// Two windows overlap unless one ends before the other starts; a null bound is open.
        /// </summary>
        private static bool Overlaps(DateTimeOffset? fromA, DateTimeOffset? toA, DateTimeOffset? fromB, DateTimeOffset? toB)
        {
            // Bounds are inclusive. For example, if A covers 10 to 20 and B starts at 20 with no
            // end, then fromA 10 <= toB passes because toB is null, and fromB 20 <= toA 20 passes,
            // so the windows overlap. B must start after 20 to avoid this. Two windows with no
            // bounds at all always overlap.
            return (fromA == null || toB == null || fromA <= toB) && (fromB == null || toA == null || fromB <= toA);
        }

        /// <summary>
        /// search, paging and includes pass to the repository unchanged.
        /// </summary>
        public async Task<Result<PagedList<UacIdentity>>> GetIdentitiesAsync(string search, int page = 1, int pageSize = 10, string[] includes = null)
        {
            return Result.Success(await _identityRepository.GetIdentitiesAsync(search, page, pageSize, includes));
        }

        public async Task<Result<UacIdentity>> GetIdentityAsync(Guid id)
        {
            // An empty Guid is rejected without a database call.
            if (id == default(Guid))
                return Result.Error<UacIdentity>(_apiErrorResources.NotFound());

            var identity = await _identityRepository.GetIdentityAsync(id);
            if (identity == null)
                return Result.Error<UacIdentity>(_apiErrorResources.NotFound());

            return Result.Success(identity);
        }

        public async Task<Result<UacIdentity>> CreateIdentityAsync(UacIdentity identity)
        {
            // As with other entities, the id must be left empty because the repository assigns it
            // and it is written back.
            if (identity.Id != default(Guid))
                return Result.Error<UacIdentity>(_apiErrorResources.CannotSetId());
            identity.Id = await _identityRepository.AddIdentityAsync(identity);
            return Result.Success(identity);
        }

        public async Task<Result> UpdateIdentityAsync(UacIdentity identity)
        {
            // Saves the identity as given, with no lookup first.
            await _identityRepository.UpdateIdentityAsync(identity);
            return Result.Success();
        }

        /// <summary>
        /// Marks the identity deleted; sign-in passes over deleted identities.
        /// </summary>
        public async Task<Result> DeleteIdentityAsync(Guid id)
        {
            // Reuses GetIdentityAsync, so an empty or unknown id yields the same NotFound error,
            // returned as is.
            var identity = await GetIdentityAsync(id);
            if (!identity.IsSuccess)
                return identity;

            // ResultObject is set after a success, hence the null-forgiving operator. The row
            // remains in the table with only its flag changed.
            identity.ResultObject!.IsDeleted = true;
            await _identityRepository.UpdateIdentityAsync(identity.ResultObject);
            return Result.Success();
        }

        public async Task<Result<PagedList<UacUserIdentity>>> GetIdentityUsersAsync(Guid identityId, DateTimeOffset? validAt = null, int page = 1, int pageSize = 10, string[] includes = null)
        {
            // validAt is passed through unchanged; the create methods pass null here to fetch
            // every link.
            return Result.Success(await _identityRepository.GetUserIdentitiesAsync(identityId, validAt, page, pageSize, includes));
        }

        public async Task<Result> CreateIdentityUserAsync(Guid identityId, UacUserIdentity userIdentity)
        {
            // Loads every link of the identity in one page of size int.MaxValue with no validAt,
            // so the overlap check sees all of them rather than the first page only.
            var existing = await _identityRepository.GetUserIdentitiesAsync(identityId, null, 1, int.MaxValue);
            // One overlapping link is enough to reject the new link, and nothing is written in
            // that case.
            if (existing.Data.Any(x => Overlaps(x.ValidFrom, x.ValidTo, userIdentity.ValidFrom, userIdentity.ValidTo)))
                return Result.Error(_identityServiceResources.ResourcesOverlapping());

            // The identityId argument overrides whatever identity the incoming link carried.
            userIdentity.IdentityId = identityId;
            await _identityRepository.AddUserIdentityAsync(userIdentity);
            return Result.Success();
        }

        public async Task<Result<UacUser>> GetUserAsync(Guid userId)
        {
            if (userId == default(Guid))
                return Result.Error<UacUser>(_apiErrorResources.NotFound());

            var user = await _identityRepository.GetUserAsync(userId);
            if (user == null)
                return Result.Error<UacUser>(_apiErrorResources.NotFound());

            return Result.Success(user);
        }

        /// <summary>
        /// Removes the links of the user with this id to the identity.
        /// </summary>
        public async Task<Result> DeleteUserIdentityByUserIdAsync(Guid identityId, Guid identityUserId)
        {
            // Links are matched by identity and user together. With no match the loop does nothing
            // and success is still returned. Several matching links, such as one per validity
            // window, are all removed.
            var links = await _identityRepository.DbContext.Set<UacUserIdentity>().AsNoTracking()
                .Where(x => x.IdentityId == identityId && x.UserId == identityUserId)
                .ToListAsync();
            foreach (var link in links)
                await _identityRepository.DeleteUserIdentityAsync(link);

            return Result.Success();
        }

        public async Task<Result<PagedList<UacIdentityLogin>>> GetIdentityLoginsAsync(Guid identityId, DateTimeOffset? validAt = null, int page = 1, int pageSize = 10, string[] includes = null)
        {
            return Result.Success(await _identityRepository.GetIdentityLoginsAsync(identityId, validAt, page, pageSize, includes));
        }

        /// <summary>
        /// A new login's plain Password is stored only as its hash.
        /// </summary>
        public async Task<Result> CreateIdentityLoginAsync(Guid identityId, UacIdentityLogin identityLogin)
        {
            // As for user links, all of the identity's login links are loaded in one page so the
            // overlap check is complete.
            var existing = await _identityRepository.GetIdentityLoginsAsync(identityId, null, 1, int.MaxValue);
            if (existing.Data.Any(x => Overlaps(x.ValidFrom, x.ValidTo, identityLogin.ValidFrom, identityLogin.ValidTo)))
                return Result.Error(_identityServiceResources.ResourcesOverlapping());

            // The hash is set only when a Login object with a non-empty Password is attached;
            // otherwise PasswordHash is left as the caller set it.
            if (identityLogin.Login != null && !string.IsNullOrEmpty(identityLogin.Login.Password))
                identityLogin.Login.PasswordHash = _passwordHasher.HashPassword(identityLogin.Login.Password);

            // The identityId argument overrides whatever identity the incoming link carried.
            identityLogin.IdentityId = identityId;
            await _identityRepository.AddIdentityLoginAsync(identityLogin);
            return Result.Success();
        }

        /// <summary>
        /// Changes the validity window of the identity's link to the login.
        /// </summary>
        public async Task<Result> UpdateIdentityLoginAsync(Guid identityId, UacIdentityLogin identityLogin)
        {
            var existing = await _identityRepository.GetIdentityLoginsAsync(identityId, null, 1, int.MaxValue);
            // An incoming link with no Id is matched by LoginId, and otherwise by its own Id; the
            // first match wins.
            var link = existing.Data.FirstOrDefault(x => identityLogin.Id == default(Guid) ? x.LoginId == identityLogin.LoginId : x.Id == identityLogin.Id);
            if (link == null)
                return Result.Error(_apiErrorResources.NotFound());

            // The link being changed is left out of the check, so its own window may move. For
            // example, widening 10 to 20 into 5 to 25 passes unless another link touches that
            // range.
            if (existing.Data.Any(x => x.Id != link.Id && Overlaps(x.ValidFrom, x.ValidTo, identityLogin.ValidFrom, identityLogin.ValidTo)))
                return Result.Error(_identityServiceResources.ResourcesOverlapping());

            // Only the two bounds are copied onto the stored link; all other fields of the
            // incoming object are ignored.
            link.ValidFrom = identityLogin.ValidFrom;
            link.ValidTo = identityLogin.ValidTo;
            await _identityRepository.UpdateIdentityLoginAsync(link);
            return Result.Success();
        }

        public async Task<Result<UacLogin>> GetLoginAsync(Guid loginId)
        {
            if (loginId == default(Guid))
                return Result.Error<UacLogin>(_apiErrorResources.NotFound());

            var login = await _identityRepository.GetLoginAsync(loginId);
            if (login == null)
                return Result.Error<UacLogin>(_apiErrorResources.NotFound());

            return Result.Success(login);
        }

        /// <summary>
        /// Removes the links of the login with this id to the identity.
        /// </summary>
        public async Task<Result> DeleteIdentityLoginByLoginIdAsync(Guid identityId, Guid identityLoginId)
        {
            // Same pattern as for user links: every link of this login to the identity is removed,
            // and finding none still answers success.
            var links = await _identityRepository.DbContext.Set<UacIdentityLogin>().AsNoTracking()
                .Where(x => x.IdentityId == identityId && x.LoginId == identityLoginId)
                .ToListAsync();
            foreach (var link in links)
                await _identityRepository.DeleteIdentityLoginAsync(link);

            return Result.Success();
        }

        public async Task<Result<List<UacPermissionSet>>> GetPermissionSetsAsync(Guid identityId, bool applyProjectFilter, Guid? projectId, string[] includes = null)
        {
            // applyProjectFilter and projectId are handed on; how they narrow the sets is decided
            // by the repository.
            return Result.Success(await _permissionRepository.GetPermissionSetsByAcceptorAsync(identityId, UacAcceptorType.Identity, applyProjectFilter, projectId, includes));
        }

        public async Task<Result> UpdatePermissionSetsAsync(Guid keyId, List<UacPermissionSet> sets, Guid? projectId)
        {
            // Every set is stamped with the given project before saving, so a null projectId saves
            // all of them without a project.
            foreach (var set in sets)
                set.ProjectId = projectId;

            await _permissionRepository.UpdatePermissionSetsForAcceptorAsync(keyId, UacAcceptorType.Identity, sets, projectId, true);
            return Result.Success();
        }

        /// <summary>
        /// Every identity not deleted, with the details of its user valid now.
        /// </summary>
        public async Task<Result<List<NotificationRecipientDto>>> GetNotificationRecipients()
        {
            // Loads every identity with its user mappings and their users in one page. now is read
            // once, so all identities are judged at the same instant.
            var identities = await _identityRepository.GetIdentitiesAsync(null, 1, int.MaxValue, ["UserMappings.User"]);
            var now = DateTimeOffset.Now;

            return Result.Success(identities.Data
                .Where(x => !x.IsDeleted)
                .Select(identity =>
                {
                    // Takes the first mapping whose window contains now, with inclusive bounds and
                    // null meaning open. With no such mapping, the identity's Name becomes the
                    // display name and email and phone stay null.
                    var user = identity.UserMappings?
                        .FirstOrDefault(m => (m.ValidFrom == null || m.ValidFrom <= now) && (m.ValidTo == null || m.ValidTo >= now))?
                        .User;
                    // SystemRecipientId is the identity Guid in its default text form, with 32 hex
                    // digits and hyphens.
                    return new NotificationRecipientDto
                    {
                        DisplayName = user?.DisplayName ?? identity.Name,
                        SystemRecipientId = identity.Id.ToString(),
                        EmailRecipientId = user?.Email,
                        PhoneRecipientId = user?.PhoneNumber
                    };
                })
                .ToList());
        }
    }
}
