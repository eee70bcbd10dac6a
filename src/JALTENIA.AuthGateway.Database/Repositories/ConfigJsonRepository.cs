/*
 * Stores and reads config JSON templates through the context's ConfigJsonTemplates set. Add,
 * update and delete save through AutoSaveChangesAsync, so with AutoSaveChanges off they reach the
 * database only after SaveAllChangesAsync. Reads use AsNoTracking, so the templates they return
 * are not tracked by the context.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Extensions.Extensions;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Repositories
{
    public class ConfigJsonRepository<TDbContext> : BaseRepository<TDbContext>, IConfigJsonRepository
        where TDbContext : DbContext, IUacDbContext
    {
        public ConfigJsonRepository(TDbContext dbContext) : base(dbContext)
        {
        }
        public virtual async Task<Guid> AddTemplateAsync(UacConfigJsonTemplate template)
        {
            DbContext.ConfigJsonTemplates.Add(template);
            await AutoSaveChangesAsync();
            // The Id is returned whether or not the save ran.
            return template.Id;
        }
        public virtual async Task<int> UpdateTemplateAsync(UacConfigJsonTemplate template)
        {
            // Update marks the whole template as modified, so every column is written, not just
            // the ones that changed.
            DbContext.ConfigJsonTemplates.Update(template);
            return await AutoSaveChangesAsync();
        }
        public virtual async Task<int> DeleteTemplateAsync(UacConfigJsonTemplate template)
        {
            // The row is loaded again by Id so a detached or no-tracking template can be removed;
            // if no row matches, nothing is deleted.
            var data = await DbContext.ConfigJsonTemplates.Where(x => x.Id == template.Id).SingleOrDefaultAsync();
            if (data == null)
                return 0;
            DbContext.Remove(data);
            return await AutoSaveChangesAsync();
        }
        public Task<UacConfigJsonTemplate?> GetTemplateByIdAsync(Guid id)
        {
            return DbContext.ConfigJsonTemplates
                .Where(x => x.Id == id)
                .AsNoTracking()
                .SingleOrDefaultAsync();
        }
        /// <summary>
        /// SingleOrDefaultAsync returns null when nothing matches and throws if two templates share
        /// a project and filename; a null projectId matches templates with no project.
        /// </summary>
        public Task<UacConfigJsonTemplate?> GetTemplateByProjectAndNameAsync(Guid? projectId, string filename)
        {
            return DbContext.ConfigJsonTemplates
                .Where(x => x.ProjectId == projectId && x.Filename == filename)
                .AsNoTracking()
                .SingleOrDefaultAsync();
        }
        public async Task<PagedList<UacConfigJsonTemplate>> GetTemplatesAsync(int page = 1, int pageSize = 10, string[]? includes = null)
        {
            var pagedList = new PagedList<UacConfigJsonTemplate>();

            pagedList.Data.AddRange((await DbContext.ConfigJsonTemplates
                .PageBy(x => x.Filename, page, pageSize, true)
                .IncludeMany(includes)
                .AsNoTracking()
                .ToListAsync()).Select(x =>
                {
                    // Content is cleared unless the caller names it in includes, so a list page
                    // stays light; with includes null or holding only other names, each template
                    // comes back with Content null.
                    if (includes == null || !includes.Contains(nameof(UacConfigJsonTemplate.Content)))
                    {
                        x.Content = null;
                    }
                    return x;
                }
                ));
            // TotalCount counts every template, not just this page, so a caller can work out the
            // page count: 25 templates at pageSize 10 give 3 pages.
            pagedList.TotalCount = await DbContext.ConfigJsonTemplates.CountAsync();
            pagedList.PageSize = pageSize;

            return pagedList;
        }
        /// <summary>
        /// Unlike GetTemplatesAsync, this returns every matching template with its Content and no
        /// paging; a null projectId selects templates with no project.
        /// </summary>
        public Task<List<UacConfigJsonTemplate>> GetTemplatesByProjectAsync(Guid? projectId)
        {
            return DbContext.ConfigJsonTemplates
                .Where(x => x.ProjectId == projectId)
                .AsNoTracking()
                .ToListAsync();
        }
    }
}
