using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Extensions.Extensions;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories;

public class IdentityRepository<TDbContext> : BaseRepository<TDbContext>, IIdentityRepository where TDbContext : DbContext, IUacDbContext
{
    public IdentityRepository(TDbContext dbContext) : base(dbContext)
    {
    }
    #region UacIdentity

    /// <summary>
    /// Gets a list of identities with optional filtering and paging.
    /// </summary>
    public virtual async Task<PagedList<UacIdentity>> GetIdentitiesAsync(string search, int page = 1, int pageSize = 10, string[] includes = null)
    {
        PagedList<UacIdentity> identities = new PagedList<UacIdentity>();
        // Used only when search is non-empty; a null or empty search returns every identity.
        Expression<Func<UacIdentity, bool>> searchCondition = x => x.Name.Contains(search);
        // The page is read before the total is counted, and the two reads run as separate queries,
        // so a row added or removed in between can leave TotalCount out of step with Data. The
        // count has no includes or paging, so it gives the number of matches across all pages.
        identities.Data.AddRange(await DbContext.Identities
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .IncludeMany(includes)
            .PageBy(x => x.Name, page, pageSize)
            .ToListAsync());
        identities.TotalCount = await DbContext.Identities
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .CountAsync();

        // The requested size is recorded even when the last page holds fewer rows.
        identities.PageSize = pageSize;
        return identities;
    }

    /// <summary>
    /// Gets a specific identity by ID.
    /// </summary>
    public virtual Task<UacIdentity?> GetIdentityAsync(Guid identityId) => DbContext.Identities.AsNoTracking().SingleOrDefaultAsync(x => x.Id == identityId);

    /// <summary>
    /// Adds a new identity to the database.
    /// </summary>
    public virtual async Task<Guid> AddIdentityAsync(UacIdentity identity)
    {
        DbContext.Identities.Add(identity);
        // The new Id is read after saving, so any key the database assigns on insert is already
        // set.
        await AutoSaveChangesAsync();
        return identity.Id;
    }

    /// <summary>
    /// Updates an existing identity.
    /// </summary>
    public virtual async Task<int> UpdateIdentityAsync(UacIdentity identity)
    {
        // Update marks every property of the graph as modified, so every column is written from
        // the values passed in.
        DbContext.Identities.Update(identity);
        return await AutoSaveChangesAsync();
    }

    /// <summary>
    /// Deletes an identity from the database.
    /// </summary>
    public virtual async Task<int> DeleteIdentityAsync(UacIdentity identity)
    {
        // The entity is loaded again by Id so that a detached instance from a no-tracking read can
        // be removed. If no row matches, nothing is deleted.
        var deleteEntry = await DbContext.Identities.SingleOrDefaultAsync(x => x.Id == identity.Id);
        if (deleteEntry == null)
            return 0;
        DbContext.Remove(deleteEntry);
        return await AutoSaveChangesAsync();
    }
    #endregion

    #region UacLogin

    /// <summary>
    /// Gets a list of logins with optional filtering and paging.
    /// </summary>
    public virtual async Task<PagedList<UacLogin>> GetLoginsAsync(string search, int page = 1, int pageSize = 10, string[] includes = null)
    {
        PagedList<UacLogin> logins = new PagedList<UacLogin>();
        Expression<Func<UacLogin, bool>> searchCondition = x => x.Name.Contains(search);
        // Same shape as the identity listing: the page and the total come from two separate
        // queries over the same filter.
        logins.Data.AddRange(await DbContext.Logins
                                            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
                                            .IncludeMany(includes)
                                            .PageBy(x => x.Name, page, pageSize)
                                            .ToListAsync());
        logins.TotalCount = await DbContext.Logins
                                            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
                                            .CountAsync();

        logins.PageSize = pageSize;
        return logins;
    }

    /// <summary>
    /// Gets a specific login by ID.
    /// </summary>
    public virtual Task<UacLogin?> GetLoginAsync(Guid loginId) => DbContext.Logins.AsNoTracking().SingleOrDefaultAsync(x => x.Id == loginId);

    /// <summary>
    /// Adds a new login to the database
    /// </summary>
    public virtual async Task<Guid> AddLoginAsync(UacLogin login)
    {
        DbContext.Logins.Add(login);
        await AutoSaveChangesAsync();

        return login.Id;
    }

    /// <summary>
    /// Updates an existing login.
    /// </summary>
    public virtual async Task<int> UpdateLoginAsync(UacLogin login)
    {
        DbContext.Logins.Update(login);
        return await AutoSaveChangesAsync();
    }

    /// <summary>
    /// Deletes a login from the database.
    /// </summary>
    public virtual async Task<int> DeleteLoginAsync(UacLogin login)
    {
        var deleteEntry = await DbContext.Logins.SingleOrDefaultAsync(x => x.Id == login.Id);
        DbContext.Remove(deleteEntry);
        return await AutoSaveChangesAsync();
    }
    #endregion

    #region UacUser

    /// <summary>
    /// Gets a list of users with optional filtering and paging.
    /// </summary>
    public virtual async Task<PagedList<UacUser>> GetUsersAsync(string search, int page = 1, int pageSize = 10, string[] includes = null)
    {
        PagedList<UacUser> users = new PagedList<UacUser>();
        Expression<Func<UacUser, bool>> searchCondition = x => x.DisplayName.Contains(search);
        // Search and ordering both use DisplayName rather than a name column.
        users.Data.AddRange(await DbContext.Users
                                            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
                                            .IncludeMany(includes)
                                            .PageBy(x => x.DisplayName, page, pageSize)
                                            .ToListAsync());
        users.TotalCount = await DbContext.Users
                                            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
                                            .CountAsync();

        users.PageSize = pageSize;
        return users;
    }

    /// <summary>
    /// Gets a specific user by ID.
    /// </summary>
    public virtual Task<UacUser?> GetUserAsync(Guid userId) => DbContext.Users.AsNoTracking().SingleOrDefaultAsync(x => x.Id == userId);

    /// <summary>
    /// Adds a new user to the database
    /// </summary>
    public virtual async Task<Guid> AddUserAsync(UacUser user)
    {
        DbContext.Users.Add(user);
        await AutoSaveChangesAsync();

        return user.Id;
    }

    /// <summary>
    /// Updates an existing user.
    /// </summary>
    public virtual async Task<int> UpdateUserAsync(UacUser user)
    {
        DbContext.Users.Update(user);
        return await AutoSaveChangesAsync();
    }

    /// <summary>
    /// Deletes a user from the database.
    /// </summary>
    public virtual async Task<int> DeleteUserAsync(UacUser user)
    {
        var deleteEntry = await DbContext.Users.SingleOrDefaultAsync(x => x.Id == user.Id);
        DbContext.Remove(deleteEntry);
        return await AutoSaveChangesAsync();
    }
    #endregion

    #region UacIdentityLogin

    /// <summary>
    /// Gets a list of identity logins with optional filtering and paging.
    /// </summary>
    public virtual async Task<PagedList<UacIdentityLogin>> GetIdentityLoginsAsync(Guid identityId, DateTimeOffset? validAt, int page = 1, int pageSize = 10, string[] includes = null)
    {
        PagedList<UacIdentityLogin> identityLogins = new PagedList<UacIdentityLogin>();
        // When validAt is null the filter is never applied, so validAt.Value is only read when it
        // has a value. Both ends are inclusive and a null ValidFrom or ValidTo counts as
        // open-ended, so a link valid from 1 Jan to 31 Jan matches a validAt of exactly 31 Jan.
        var searchCondition = (Expression<Func<UacIdentityLogin, bool>>)(x => ((x.ValidFrom == null || x.ValidFrom.Value <= validAt.Value)
                                                            && (x.ValidTo == null || x.ValidTo.Value >= validAt.Value)));
        identityLogins.Data.AddRange(await DbContext.IdentityLogins
                                            .Where(x => x.IdentityId == identityId)
                                            .WhereIf(validAt.HasValue, searchCondition)
                                            .IncludeMany(includes)
                                            .PageBy(x => x.ValidFrom, page, pageSize)
                                            .ToListAsync());
        identityLogins.TotalCount = await DbContext.IdentityLogins
                                            .Where(x => x.IdentityId == identityId)
                                            .WhereIf(validAt.HasValue, searchCondition)
                                            .CountAsync();

        identityLogins.PageSize = pageSize;
        return identityLogins;
    }

    /// <summary>
    /// Gets a specific identity login by ID.
    /// </summary>
    public virtual Task<UacIdentityLogin?> GetIdentityLoginAsync(Guid identityLoginId) => DbContext.IdentityLogins
                                                                                                   .Include(x => x.Login)
                                                                                                   .Include(x => x.Identity)
                                                                                                   .Where(x => x.Id == identityLoginId)
                                                                                                   .AsNoTracking()
                                                                                                   .SingleOrDefaultAsync();

    /// <summary>
    /// Adds a new identity login to the database.
    /// </summary>
    public virtual async Task<Guid> AddIdentityLoginAsync(UacIdentityLogin identityLogin)
    {
        DbContext.IdentityLogins.Add(identityLogin);
        await AutoSaveChangesAsync();

        return identityLogin.Id;
    }

    /// <summary>
    /// Updates an existing identity login.
    /// </summary>
    public virtual async Task<int> UpdateIdentityLoginAsync(UacIdentityLogin identityLogin)
    {
        DbContext.IdentityLogins.Update(identityLogin);
        return await AutoSaveChangesAsync();
    }

    /// <summary>
    /// Deletes an identity login from the database.
    /// </summary>
    public virtual async Task<int> DeleteIdentityLoginAsync(UacIdentityLogin identityLogin)
    {
        // The link is matched on identity, login and both validity bounds rather than on Id, so
        // the caller must pass the exact bounds stored. SingleOrDefaultAsync throws if two rows
        // share all four values.
        var deleteEntry = await DbContext.IdentityLogins
            .SingleOrDefaultAsync(x => x.IdentityId == identityLogin.IdentityId && x.LoginId == identityLogin.LoginId && x.ValidFrom == identityLogin.ValidFrom && x.ValidTo == identityLogin.ValidTo);
        if (deleteEntry == null)
            return 0;
        DbContext.Remove(deleteEntry);
        return await AutoSaveChangesAsync();
    }
    #endregion

    #region UacUserIdentity

    /// <summary>
    /// Gets a list of user identities with optional filtering and paging.
    /// </summary>
    public virtual async Task<PagedList<UacUserIdentity>> GetUserIdentitiesAsync(Guid identityId, DateTimeOffset? validAt, int page = 1, int pageSize = 10, string[] includes = null)
    {
        PagedList<UacUserIdentity> userIdentities = new PagedList<UacUserIdentity>();
        // Same inclusive, open-ended window as the identity login filter; it is only applied when
        // validAt has a value.
        var searchCondition = (Expression<Func<UacUserIdentity, bool>>)(x => ((x.ValidFrom == null || x.ValidFrom.Value <= validAt.Value)
                                                           && (x.ValidTo == null || x.ValidTo.Value >= validAt.Value)));
        userIdentities.Data.AddRange(await DbContext.UserIdentities
                                            .Where(x => x.IdentityId == identityId)
                                            .WhereIf(validAt.HasValue, searchCondition)
                                            .IncludeMany(includes)
                                            .PageBy(x => x.ValidFrom, page, pageSize)
                                            .ToListAsync());
        userIdentities.TotalCount = await DbContext.UserIdentities
                                            .Where(x => x.IdentityId == identityId)
                                            .WhereIf(validAt.HasValue, searchCondition)
                                            .CountAsync();

        userIdentities.PageSize = pageSize;
        return userIdentities;
    }

    /// <summary>
    /// Gets a specific user identity by ID.
    /// </summary>
    public virtual Task<UacUserIdentity?> GetUserIdentityAsync(Guid identityUserId) => DbContext.UserIdentities
                                                                                                .Include(x => x.User)
                                                                                                .Include(x => x.Identity)
                                                                                                .Where(x => x.Id == identityUserId)
                                                                                                .AsNoTracking()
                                                                                                .SingleOrDefaultAsync();

    /// <summary>
    /// Adds a new user identity to the database.
    /// </summary>
    public virtual async Task<Guid> AddUserIdentityAsync(UacUserIdentity userIdentity)
    {
        DbContext.UserIdentities.Add(userIdentity);
        await AutoSaveChangesAsync();

        return userIdentity.Id;
    }

    /// <summary>
    /// Updates an existing user identity.
    /// </summary>
    public virtual async Task<int> UpdateUserIdentityAsync(UacUserIdentity userIdentity)
    {
        DbContext.UserIdentities.Update(userIdentity);
        return await AutoSaveChangesAsync();
    }

    /// <summary>
    /// Deletes a user identity from the database.
    /// </summary>
    public virtual async Task<int> DeleteUserIdentityAsync(UacUserIdentity userIdentity)
    {
        // Matched on identity, user and both validity bounds rather than on Id; the stored bounds
        // must be passed exactly, and two rows sharing all four values make SingleOrDefaultAsync
        // throw.
        var deleteEntry = await DbContext.UserIdentities
            .SingleOrDefaultAsync(x => x.IdentityId == userIdentity.IdentityId && x.UserId == userIdentity.UserId && x.ValidFrom == userIdentity.ValidFrom && x.ValidTo == userIdentity.ValidTo);
        DbContext.Remove(deleteEntry);
        return await AutoSaveChangesAsync();
    }

    /// <summary>
    /// Gets the last valid user identity for a given identity.
    /// </summary>
    public Task<UacUserIdentity?> GetLastValidUserIdentityAsync(Guid identityId)
    {
        // An open link is one with no ValidTo. SingleOrDefaultAsync throws if an identity has more
        // than one open link, so at most one may exist at a time.
        return DbContext.UserIdentities.AsNoTracking()
            .Where(x => x.IdentityId == identityId && x.ValidTo == null)
            .SingleOrDefaultAsync();
    }

    /// <summary>
    /// Gets the logins with the given username, including their project and identities.
    /// </summary>
    public Task<List<UacLogin>> GetLoginsByUsernameAsync(string username)
    {
        // Several logins can share a user name, so a list is returned instead of a single record.
        // Project and identity mappings are loaded in the same query so the caller can choose
        // among them.
        return DbContext.Logins
            .Where(x => x.Name == username)
            .Include(x => x.Project)
            .Include(x => x.IdentityMappings).ThenInclude(x => x.Identity)
            .AsNoTracking().ToListAsync();
    }


    /// <summary>
    /// Gets the user identity with the given end date.
    /// </summary>
    public Task<UacUserIdentity?> GetUserIdentityByEndDateAsync(DateTimeOffset validTo)
    {
        // Unlike the other single reads, this query is tracked, so changes to the returned entity
        // are picked up by the next save. It throws if more than one link ends at the same
        // instant.
        return DbContext.UserIdentities
            .Where(x => x.ValidTo == validTo)
            .SingleOrDefaultAsync();
    }

    /// <summary>
    /// Gets an identity by its name.
    /// </summary>
    public Task<UacIdentity?> GetIdentityByNameAsync(string name)
    {
        // Tracked, and it throws if two identities share the name.
        return DbContext.Identities
            .Where(x => x.Name == name)
            .SingleOrDefaultAsync();
    }
    #endregion
}
