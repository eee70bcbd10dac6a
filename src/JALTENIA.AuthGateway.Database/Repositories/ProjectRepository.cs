using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Extensions.Extensions;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories;

/// <summary>
/// Project Repository implementation
/// </summary>
/// <typeparam name="TDbContext"></typeparam>
/// <param name="dbContext"></param>
/// <seealso cref="BaseRepository{TDbContext}" />
/// <seealso cref="IProjectRepository" />
public class ProjectRepository<TDbContext>(TDbContext dbContext) : BaseRepository<TDbContext>(dbContext), IProjectRepository
     where TDbContext : DbContext, IUacDbContext
{
    /// <summary>
    /// Gets the projects paged asynchronous.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="domain">The domain.</param>
    /// <param name="page">The page.</param>
    /// <param name="pageSize">Size of the page.</param>
    /// <param name="includes">The includes.</param>
    /// <returns></returns>
    public virtual async Task<PagedList<UacTempProject>> GetProjectsPagedAsync(string name, string domain, int page = 1, int pageSize = 10, string[]? includes = null)
    {
        // Data holds one page, ordered by Name; TotalCount counts every match, so callers can work
        // out the page count, e.g. 23 matches at size 10 gives 3 pages.
        var pagedList = new PagedList<UacTempProject>();
        // Each filter applies only when its text is non-empty, so a null or empty name or domain
        // leaves that column unfiltered.
        var nameSearchCondition = (System.Linq.Expressions.Expression<Func<UacTempProject, bool>>)(x => x.Name.Contains(name));
        var domainSearchCondition = (System.Linq.Expressions.Expression<Func<UacTempProject, bool>>)(x => x.Domain.Contains(domain));
        var result = await DbContext.Projects
            .WhereIf(!string.IsNullOrEmpty(name), nameSearchCondition)
            .WhereIf(!string.IsNullOrEmpty(domain), domainSearchCondition)
            .IncludeMany(includes)
            .PageBy(x => x.Name, page, pageSize)
            .AsNoTracking()
            .ToListAsync();
        pagedList.Data.AddRange(result);
        // The count query repeats the filters but not the paging, so TotalCount is the full match
        // count rather than this page's size.
        pagedList.TotalCount = await DbContext.Projects
            .WhereIf(!string.IsNullOrEmpty(name), nameSearchCondition)
            .WhereIf(!string.IsNullOrEmpty(domain), domainSearchCondition)
            .CountAsync();
        pagedList.PageSize = pageSize;
        return pagedList;
    }
    /// <summary>
    /// Gets the projects asynchronous.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="domain">The domain.</param>
    /// <param name="includes">The includes.</param>
    /// <returns></returns>
    public async Task<List<UacTempProject>> GetProjectsAsync(string name, string domain, string[]? includes = null)
    {
        // Unpaged variant: the same optional filters, returning every matching row.
        var nameSearchCondition = (System.Linq.Expressions.Expression<Func<UacTempProject, bool>>)(x => x.Name.Contains(name));
        var domainSearchCondition = (System.Linq.Expressions.Expression<Func<UacTempProject, bool>>)(x => x.Domain.Contains(domain));
        return await DbContext.Projects
             .WhereIf(!string.IsNullOrEmpty(name), nameSearchCondition)
             .WhereIf(!string.IsNullOrEmpty(domain), domainSearchCondition)
            .IncludeMany(includes)
            .AsNoTracking()
            .ToListAsync();
    }

    /// <summary>
    /// Gets the project asynchronous.
    /// </summary>
    /// <param name="projectId">The project identifier.</param>
    /// <returns></returns>
    public virtual async Task<UacTempProject?> GetProjectAsync(Guid projectId)
    {
        // SingleOrDefaultAsync returns null when no row has this id and throws if more than one
        // does.
        return await DbContext.Projects
            .Where(x => x.Id == projectId)
            .AsNoTracking()
            .SingleOrDefaultAsync();
    }
    /// <summary>
    /// Adds the project asynchronous.
    /// </summary>
    /// <param name="project">The project.</param>
    /// <returns></returns>
    public virtual async Task<Guid> AddProjectAsync(UacTempProject project)
    {
        DbContext.Projects.Add(project);
        await AutoSaveChangesAsync();
        // The id is read after saving, so a store-generated key is already filled in.
        return project.Id;
    }
    /// <summary>
    /// Updates the project asynchronous.
    /// </summary>
    /// <param name="project">The project.</param>
    /// <returns></returns>
    public virtual async Task<int> UpdateProjectAsync(UacTempProject project)
    {
        // A project sent with no ConfigId first has its stored config row removed, so no config
        // row stays behind after the link is dropped.
        if (!project.ConfigId.HasValue)
        {
            await ClearProjectConfigAsync(project.Id);
        }
        DbContext.Projects.Update(project);
        return await AutoSaveChangesAsync();
    }

    public virtual async Task<int> DeleteProjectAsync(UacTempProject project)
    {
        // The config row is removed before the project, which is fetched as a tracked entity so
        // that Remove acts on the loaded row.
        await ClearProjectConfigAsync(project.Id);
        var proj = await DbContext.Projects.Where(x => x.Id == project.Id).SingleOrDefaultAsync();
        if (proj == null)
            return 0;
        DbContext.Remove(proj);
        return await AutoSaveChangesAsync();
    }
    /// <summary>
    /// Gets the configuration of the project.
    /// </summary>
    /// <param name="projectId"></param>
    /// <returns></returns>
    public async Task<string?> GetProjectConfigAsync(Guid projectId)
    {
        // Returns null both when the project is missing and when it has no config.
        var project = await DbContext.Projects
         .Where(x => x.Id == projectId)
         .Include(x => x.Config)
         .AsNoTracking()
         .SingleOrDefaultAsync();
        return project?.Config?.Content ?? null;
    }
    /// <summary>
    /// Creates the or update project configuration asynchronous.
    /// </summary>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="configContent">Content of the configuration.</param>
    /// <returns></returns>
    public async Task<int> CreateOrUpdateProjectConfigAsync(Guid projectId, string configContent)
    {
        // The project is loaded untracked, and UpdateProjectAsync then attaches it together with
        // its config, so a new config is inserted and an existing one is modified.
        var project = await DbContext.Projects
             .Where(x => x.Id == projectId)
             .Include(x => x.Config)
             .AsNoTracking()
             .SingleOrDefaultAsync();
        if (project == null)
            return 0;

        if (project.Config == null)
        {
            // A new config gets only its content; its key and the project's ConfigId are left to
            // the save.
            project.Config = new UacTempProjectConfig
            {
                Content = configContent
            };
        }
        else
        {
            project.Config.Content = configContent;
        }
        return await UpdateProjectAsync(project);
    }
    /// <summary>
    /// Clears the project configuration asynchronous.
    /// </summary>
    /// <param name="projectId">The project identifier.</param>
    /// <returns></returns>
    public async Task<int> ClearProjectConfigAsync(Guid projectId)
    {
        try
        {
            // Loaded untracked so this read does not clash with a project instance that the caller
            // is about to attach.
            var prj = await DbContext.Projects.Where(x => x.Id == projectId).AsNoTracking().SingleOrDefaultAsync();
            // When there is nothing to delete (no project or no config), pending changes are
            // still saved, so the return value matches the other paths.
            if (prj?.ConfigId == null)
                return await AutoSaveChangesAsync();
            var config = await DbContext.Configs.Where(x => x.Id == prj.ConfigId).FirstOrDefaultAsync();
            if (config == null)
            {
                return await AutoSaveChangesAsync();
            }
            DbContext.Remove(config);
            return await AutoSaveChangesAsync();
        }
        catch 
        {
            // A failure reaches the caller, which does not go on as if the config were gone.
            throw;
        }
    }
}
