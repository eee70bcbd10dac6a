/*
 * Reads and writes the access-control tables of a context that implements IUacDbContext. These
 * tables hold permissions, permission groups and their group-to-permission links. They also hold
 * permission sets, which tie a donor such as a permission or group to an acceptor such as an
 * identity or service key, and the permissions granted to a session. List queries share one shape:
 * an optional name-contains filter, optional includes, no tracking, and for paged variants a
 * second count query. Update methods that take a list diff it against stored rows, adding missing
 * ones and removing extras before one save. BuildSessionPermissionSet expands sets and groups into
 * single permissions and stores them as session rows, which GetPermissionsForSessionAsync later
 * reads back.
 */
using JALTENIA.AuthGateway.Database.Extensions.Extensions;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories;

/// <summary>
/// The generic context must be both an EF DbContext and an IUacDbContext, which is where the
/// Permissions, PermissionGroups, GroupPermissions, PermissionSets and SessionPermissions sets used
/// below come from.
/// </summary>
public class PermissionRepository<TDbContext>(TDbContext dbContext) 
    : BaseRepository<TDbContext>(dbContext), IPermissionRepository where TDbContext : DbContext, IUacDbContext
{
    public async Task<PagedList<UacPermission>> GetPermissionsPagedAsync(string search, int page = 1, 
        int pageSize = 10, string[]? include = null)
    {
        PagedList<UacPermission> pagedList = new();

        // The filter is built even for a null or empty search, but WhereIf only applies it when
        // search has text, so an empty search lists every permission.
        var searchCondition =
            EntityFilterExtensions
                .EntityFilter<UacPermission>(x => x.Name.Contains(search));
        // Includes and paging apply only to this data query; PageBy orders by Name so pages are
        // stable between calls.
        pagedList.Data.AddRange(await DbContext.Permissions
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .IncludeMany(include)
            .AsNoTracking()
            .PageBy(x => x.Name, page, pageSize, false)
            .ToListAsync());
        // The count reuses the same filter without paging, so TotalCount is the number of all
        // matches. For example, 23 matches with pageSize 10 gives three pages of data across calls
        // but TotalCount 23 each time.
        pagedList.TotalCount = await DbContext.Permissions
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .CountAsync();
        pagedList.PageSize = pageSize;
        return pagedList;
    }
    
    public async Task<List<UacPermission>> GetPermissionsAsync(string search, string[]? include = null)
    {
        var searchCondition =
            EntityFilterExtensions
                .EntityFilter<UacPermission>(x => x.Name.Contains(search));
        return await DbContext.Permissions
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .IncludeMany(include)
            .AsNoTracking()
            .ToListAsync();
    }
    
    /// <summary>
    /// This query is tracked, so the returned entity can be changed and saved through this context.
    /// SingleOrDefaultAsync returns null when nothing matches.
    /// </summary>
    public Task<UacPermission?> GetPermissionAsync(Guid permissionId)
    {
        return DbContext.Permissions
            .Where(x => x.Id == permissionId)
            .SingleOrDefaultAsync();
    }
    
    /// <summary>
    /// Matching is by exact Name, unlike the Contains search above. SingleOrDefaultAsync throws if
    /// more than one permission has that name.
    /// </summary>
    public Task<UacPermission?> GetPermissionByKeyAsync(string key)
    {
        return DbContext.Permissions
            .Where(x => x.Name == key)
            .SingleOrDefaultAsync();
    }
    
    public async Task<Guid> AddPermissionAsync(UacPermission permission)
    {
        DbContext.Permissions.Add(permission);
        await AutoSaveChangesAsync();
        return permission.Id;
    }
    
    public async Task<int> UpdatePermissionAsync(UacPermission permission)
    {
        // This loads the stored row, which attaches a tracked instance with the same key as the
        // incoming one.
        UacPermission? tracked = await DbContext.Permissions.FirstOrDefaultAsync(x => x.Id == permission.Id);
        if (tracked != null)
        {
            // Detaching the loaded instance lets Update attach the caller's instance. EF refuses
            // to track two instances with the same key, so Update would throw without this step.
            DbContext.Entry(tracked).State = EntityState.Detached;
        }
        // Update marks every property of the passed entity as modified, so the caller's values
        // overwrite all stored columns.
        DbContext.Permissions.Update(permission);
        return await AutoSaveChangesAsync();
    }
    
    public async Task<int> DeletePermissionAsync(UacPermission permission)
    {
        // The row is loaded by Id so that a tracked instance is the one removed.
        var record = await DbContext.Permissions
            .Where(x => x.Id == permission.Id)
            .SingleOrDefaultAsync();
        DbContext.Remove(record);
        return await AutoSaveChangesAsync();
    }

    public async Task<PagedList<UacPermissionGroup>> GetPermissionGroupsPagedAsync(string search, int page = 1, 
        int pageSize = 10, string[]? include = null)
    {
        PagedList<UacPermissionGroup> pagedList = new();

        var searchCondition =
            EntityFilterExtensions
                .EntityFilter<UacPermissionGroup>(x => x.Name.Contains(search));
        pagedList.Data.AddRange(await DbContext.PermissionGroups
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .IncludeMany(include)
            .AsNoTracking()
            .PageBy(x => x.Name, page, pageSize, false)
            .ToListAsync());
        pagedList.TotalCount = await DbContext.PermissionGroups
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .CountAsync();
        pagedList.PageSize = pageSize;
        return pagedList;
    }

    public async Task<List<UacPermissionGroup>> GetPermissionGroupsAsync(string search, string[]? include = null)
    {
        var searchCondition =
            EntityFilterExtensions
                .EntityFilter<UacPermissionGroup>(x => x.Name.Contains(search));
        return await DbContext.PermissionGroups
            .WhereIf(!string.IsNullOrEmpty(search), searchCondition)
            .IncludeMany(include)
            .AsNoTracking()
            .ToListAsync();
    }
    
    public Task<UacPermissionGroup?> GetPermissionGroupAsync(Guid permissionId)
    {
        return DbContext.PermissionGroups
            .Where(x => x.Id == permissionId)
            .SingleOrDefaultAsync();
    }
    
    public async Task<Guid> AddPermissionGroupAsync(UacPermissionGroup permission)
    {
        DbContext.PermissionGroups.Add(permission);
        await AutoSaveChangesAsync();
        return permission.Id;
    }
    
    public async Task<int> UpdatePermissionGroupAsync(UacPermissionGroup permission)
    {
        // Only Name, Note and DisplayName are copied onto the tracked row, so other properties of
        // the passed group are ignored.
        var record = await DbContext.PermissionGroups
            .Where(x => x.Id == permission.Id)
            .SingleOrDefaultAsync();
        record.Name = permission.Name;
        record.Note = permission.Note;
        record.DisplayName = permission.DisplayName;
        return await AutoSaveChangesAsync();
    }
    
    public async Task<int> DeletePermissionGroupAsync(UacPermissionGroup permission)
    {
        var record = await DbContext.PermissionGroups
            .Where(x => x.Id == permission.Id)
            .SingleOrDefaultAsync();
        DbContext.Remove(record);
        return await AutoSaveChangesAsync();
    }
    
    public async Task<List<UacPermission>> GetPermissionGroupPermissionsAsync(Guid groupId)
    {
        // This follows the link rows for the group to their permissions. A group with no links
        // yields an empty list.
        return await DbContext.GroupPermissions
            .Where(x => x.PermissionGroupId == groupId)
            .Join(DbContext.Permissions, 
                x => x.PermissionId, 
                y => y.Id,
                (x, y) => y)
            .ToListAsync();
    }
    
    public async Task<int> AddPermissionGroupPermissionAsync(Guid permissionGroupId, Guid permissionId)
    {
        // The existence check keeps the same group/permission pair from being linked twice. The
        // save runs either way.
        if (!await DbContext.GroupPermissions
                .AnyAsync(x => x.PermissionGroupId == permissionGroupId 
                               && x.PermissionId == permissionId))
        {
            DbContext.GroupPermissions.Add(new UacPermissionGroupPermission
            {
                PermissionGroupId = permissionGroupId,
                PermissionId = permissionId
            });
        }
        return await AutoSaveChangesAsync();
    }
    
    public async Task<int> UpdatePermissionGroupPermissionsAsync(Guid permissionGroupId, List<Guid> permissionIds)
    {
        // Loading all current links lets the method diff them in memory against the requested ids.
        var existing = await DbContext.GroupPermissions
            .Where(x => x.PermissionGroupId == permissionGroupId)
            .ToListAsync();
        
        // Each requested id that has no existing link gets one. For example, with existing {A, B}
        // and requested {B, C}, only C is added here.
        foreach (var permissionId in permissionIds
                     .Where(permissionId => !existing
                         .Any(x => x.PermissionId == permissionId)))
        {
            DbContext.GroupPermissions.Add(new UacPermissionGroupPermission
            {
                PermissionGroupId = permissionGroupId,
                PermissionId = permissionId
            });
        }
        // Links whose permission is not in the request are removed. In the example above this
        // removes A, leaving {B, C} after the save.
        foreach (UacPermissionGroupPermission entry in existing)
        {
            if (!permissionIds.Contains(entry.PermissionId))
            {
                DbContext.Remove(entry);
            }
        }
        return await AutoSaveChangesAsync();
    }
    
    public async Task BuildSessionPermissionSet(UacSession session, bool isSystem)
    {
        // For a system session, the identity's own sets in the session's project decide
        // everything. No service key is involved.
        if (isSystem)
        {
            // für dieses Projekt
            var sets = DbContext.PermissionSets.Where(x =>
                x.AcceptorId == session.IdentityId
                && x.AcceptorType == UacAcceptorType.Identity
                && x.ProjectId == session.ProjectId);
            // Direct grants are sets whose donor is a single permission, joined straight to that
            // permission.
            var identityPermissions = sets
                .Where(x => x.DonorType == UacDonorType.Permission)
                .Join(DbContext.Permissions,
                    s => s.DonorId,
                    p => p.Id,
                    (s, p) => p);
            // Group grants go from set to group links to permissions, so one set can yield many
            // permissions.
            var groupPermissions = sets
                .Where(x => x.DonorType == UacDonorType.PermissionGroup)
                .Join(DbContext.GroupPermissions,
                    s => s.DonorId,
                    gp => gp.PermissionGroupId,
                    (s, gp) => gp)
                .Join(DbContext.Permissions, 
                    gp => gp.PermissionId,
                    p => p.Id,
                    (gp, p) => p);
            // Until ToListAsync these are composed queries, so the union, de-duplication and
            // projection run together in one database round trip. Each distinct permission becomes
            // one session row.
            List<UacSessionPermission> permissions = await identityPermissions
                .Concat(groupPermissions)
                .Distinct()
                .Select(p => new UacSessionPermission
                {
                    Permission = p,
                    Session = session
                })
                .ToListAsync();
            await DbContext.SessionPermissions.AddRangeAsync(permissions);
            await SaveAllChangesAsync();
        }
        else
        {
            // The service key's sets are not limited to a project, while the identity's sets are
            // limited to the session's project.
            var serviceKeySets = DbContext.PermissionSets.Where(
                x => x.AcceptorId == session.ServiceKeyId
                     && x.AcceptorType == UacAcceptorType.ServiceKey);
            var identitySets = DbContext.PermissionSets.Where(
                x => x.AcceptorId == session.IdentityId
                     && x.AcceptorType == UacAcceptorType.Identity
                     && x.ProjectId == session.ProjectId);
            // Each side is expanded the same way as the system path, through direct permissions
            // plus group links.
            var serviceKeyIdentityPermissions = serviceKeySets
                .Where(x => x.DonorType == UacDonorType.Permission)
                .Join(DbContext.Permissions,
                    s => s.DonorId,
                    p => p.Id,
                    (s, p) => p);
            var serviceKeyGroupPermissions = serviceKeySets
                .Where(x => x.DonorType == UacDonorType.PermissionGroup)
                .Join(DbContext.GroupPermissions,
                    s => s.DonorId,
                    gp => gp.PermissionGroupId,
                    (s, gp) => gp)
                .Join(DbContext.Permissions, 
                    gp => gp.PermissionId,
                    p => p.Id,
                    (gp, p) => p);
            var serviceKeyPermissions = serviceKeyIdentityPermissions
                .Concat(serviceKeyGroupPermissions)
                .Distinct();
            var identityOwnPermissions = identitySets
                .Where(x => x.DonorType == UacDonorType.Permission)
                .Join(DbContext.Permissions,
                    s => s.DonorId,
                    p => p.Id,
                    (s, p) => p);
            var identityGroupPermissions = identitySets
                .Where(x => x.DonorType == UacDonorType.PermissionGroup)
                .Join(DbContext.GroupPermissions,
                    s => s.DonorId,
                    gp => gp.PermissionGroupId,
                    (s, gp) => gp)
                .Join(DbContext.Permissions, 
                    gp => gp.PermissionId,
                    p => p.Id,
                    (gp, p) => p);
            var identityPermissions = identityOwnPermissions
                .Concat(identityGroupPermissions)
                .Distinct();
            // A permission reaches the session only when both the service key and the identity
            // hold it. For example, if the key grants {A, B} and the identity grants {B, C}, the
            // session gets only B.
            List<UacSessionPermission> permissions = await serviceKeyPermissions
                .Intersect(identityPermissions)
                .Select(p => new UacSessionPermission
                {
                    Permission = p,
                    Session = session
                })
                .ToListAsync();
            await DbContext.SessionPermissions.AddRangeAsync(permissions);
            await SaveAllChangesAsync();
        }
    }
    
    /// <summary>
    /// When applyProjectFilter is set, a null projectId matches only sets whose ProjectId is null.
    /// When it is not set, sets from all projects are returned.
    /// </summary>
    public Task<List<UacPermissionSet>> GetPermissionSetsByAcceptorAsync(Guid acceptorId, UacAcceptorType type, bool applyProjectFilter, 
        Guid? projectId, string[]? include = null)
    {
        return DbContext.PermissionSets
            .Where(x => x.AcceptorId == acceptorId
                        && x.AcceptorType == type)
            .WhereIf(applyProjectFilter, x => x.ProjectId == projectId)
            .IncludeMany(include)
            .AsNoTracking()
            .ToListAsync();
    }
    
    public Task<List<UacPermissionSet>> GetPermissionSetsByDonorAsync(Guid donorId, UacDonorType type, bool applyProjectFilter, 
        Guid? projectId, string[]? include = null)
    {
        return DbContext.PermissionSets
            .Where(x => x.DonorId == donorId
                        && x.DonorType == type)
            .IncludeMany(include)
            .AsNoTracking()
            .ToListAsync();
    }
    
    public async Task<int> UpdatePermissionSetsForAcceptorAsync(Guid acceptorId, UacAcceptorType type, 
        List<UacPermissionSet> sets, Guid? projectId, bool bAllowRemove)
    {
        // The comparison uses only the acceptor's sets in this project, so sets in other projects
        // are never added or removed here.
        List<UacPermissionSet> existing = await GetPermissionSetsByAcceptorAsync(acceptorId, type, true, projectId);
        
        // add sets which are not yet in database
        foreach (var set in sets.Where(set => !existing
                     .Any(x => x.DonorType == set.DonorType && x.DonorId == set.DonorId)))
        {
            // A new row takes donor and ProjectId from the incoming set and acceptor from the
            // parameters. Matching uses donor type and id only.
            DbContext.PermissionSets.Add(new UacPermissionSet
            {
                AcceptorId = acceptorId,
                AcceptorType = type,
                DonorId = set.DonorId,
                DonorType = set.DonorType,
                ProjectId = set.ProjectId
            });
        }
        
        // remove sets in database which are not given within $sets
        if (bAllowRemove)
        {
            // The returned sets are untracked, and Remove attaches each one by key and marks it
            // deleted. With bAllowRemove false, the method only adds sets.
            foreach (var entry in existing
                         .Where(entry => !sets
                             .Any(x => x.DonorType == entry.DonorType && x.DonorId == entry.DonorId)))
            {
                DbContext.Remove(entry);
            }
        }
        
        return await AutoSaveChangesAsync();
    }
    
    /// <summary>
    /// Donor-side twin of UpdatePermissionSetsForAcceptorAsync: the donor's sets in the project
    /// become the given ones, matched by acceptor; a null projectId matches sets without a project.
    /// </summary>
    public async Task<int> UpdatePermissionSetsForDonorAsync(Guid donorId, UacDonorType type,
        List<UacPermissionSet> sets, Guid? projectId)
    {
        // Project matching happens in memory after loading all of the donor's sets. This makes the
        // null-to-null comparison described above hold.
        List<UacPermissionSet> existing = (await GetPermissionSetsByDonorAsync(donorId, type, true, projectId))
            .Where(x => x.ProjectId == projectId)
            .ToList();

        // add sets which are not yet in database
        foreach (var set in sets.Where(set => !existing
                     .Any(x => x.AcceptorType == set.AcceptorType && x.AcceptorId == set.AcceptorId)))
        {
            // Matching here uses acceptor type and id, mirroring the donor-based matching of the
            // acceptor variant.
            DbContext.PermissionSets.Add(new UacPermissionSet
            {
                AcceptorId = set.AcceptorId,
                AcceptorType = set.AcceptorType,
                DonorId = donorId,
                DonorType = type,
                ProjectId = set.ProjectId
            });
        }

        // remove sets in database which are not given within $sets
        foreach (var entry in existing
                     .Where(entry => !sets
                         .Any(x => x.AcceptorType == entry.AcceptorType && x.AcceptorId == entry.AcceptorId)))
        {
            DbContext.Remove(entry);
        }

        return await AutoSaveChangesAsync();
    }

    public async Task<int> DeletePermissionSetsForDonor(Guid permissionId, UacDonorType type)
    {
        // All of the donor's sets are loaded regardless of project. The untracked results are then
        // marked for deletion by key.
        var sets = await GetPermissionSetsByDonorAsync(permissionId, type, false, null);
        foreach (UacPermissionSet set in sets)
        {
            DbContext.PermissionSets.Remove(set);
        }
        
        return await AutoSaveChangesAsync();
    }

    public async Task<Guid> AddPermissionSetAsync(UacPermissionSet permissionSet)
    {
        DbContext.PermissionSets.Add(permissionSet);
        await AutoSaveChangesAsync();
        return permissionSet.Id;
    }
    
    /// <summary>
    /// This reads back the permissions that BuildSessionPermissionSet stored for the session. A
    /// session with no stored rows yields an empty list.
    /// </summary>
    public async Task<List<UacPermission>> GetPermissionsForSessionAsync(Guid sessionId)
    {
        return await DbContext.SessionPermissions
            .Where(x => x.SessionId == sessionId)
            .Join(DbContext.Permissions, 
                sp => sp.PermissionId, 
                p => p.Id, 
                (sp, p) => p)
            .ToListAsync();
    }

    /// <summary>
    /// Lookup is by exact name, and SingleOrDefaultAsync throws if two groups share it.
    /// </summary>
    public Task<UacPermissionGroup?> GetPermissionGroupByNameAsync(string name)
    {
        return DbContext.PermissionGroups
            .Where(x => x.Name == name)
            .SingleOrDefaultAsync();
    }
}
