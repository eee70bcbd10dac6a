/*
 * Adds, reads, pages, updates and deletes UacSetting rows through the context's Settings set, and
 * every write goes through AutoSaveChangesAsync from the base repository. Reads use AsNoTracking,
 * so the entities they return are not tracked by the context. Update and delete therefore load the
 * row again by Id before changing it. A category filter is applied only when the category is
 * non-empty.
 */
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using Microsoft.EntityFrameworkCore;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Extensions.Extensions;

namespace JALTENIA.AuthGateway.Database.Repositories
{
    public class SettingRepository<TDbContext> : BaseRepository<TDbContext>, ISettingRepository
        where TDbContext : DbContext, IUacDbContext
    {
        public SettingRepository(TDbContext dbContext) : base(dbContext)
        {
        }

        public async Task<int> AddSettingAsync(UacSetting setting)
        {
            DbContext.Settings.Add(setting);
            await AutoSaveChangesAsync();
            // Id is read only after AutoSaveChangesAsync, so a key assigned during the save is the
            // one returned.
            return setting.Id;
        }

        public async Task<int> DeleteSettingAsync(UacSetting setting)
        {
            // SingleOrDefaultAsync yields null when no row has this Id and throws if more than one
            // does.
            var s = await DbContext.Settings.Where(x => x.Id == setting.Id).SingleOrDefaultAsync();
            DbContext.Remove(s!);
            return await AutoSaveChangesAsync();
        }

        public Task<UacSetting?> GetSettingByIdAsync(int settingId)
        {
            return DbContext.Settings.Where(x => x.Id == settingId).AsNoTracking().SingleOrDefaultAsync();
        }

        public Task<UacSetting?> GetSettingByNameAsync(string key)
        {
            return DbContext.Settings.Where(x => x.Key == key).AsNoTracking().SingleOrDefaultAsync();
        }

        public async Task<List<UacSetting>> GetSettingsAsync(string category, string[]? include=null)
        {
            System.Linq.Expressions.Expression<Func<UacSetting, bool>> condition = x => x.Category == category ;
            // WhereIf adds the category condition only for a non-empty category, so null or ""
            // returns every setting; include lists the related data passed to IncludeMany.
            var list = await DbContext.Settings.WhereIf(!string.IsNullOrEmpty(category), condition).AsNoTracking().IncludeMany(include).ToListAsync();
            return list;
        }

        public async Task<PagedList<UacSetting>> GetSettingsPagedAsync(string category, int page = 1, int pageSize = 10, string[]? include = null)
        {
            var pagedList = new PagedList<UacSetting>();
            System.Linq.Expressions.Expression<Func<UacSetting, bool>> searchCondition = x => x.Category == category;
            // PageBy orders by Name before cutting out the requested page, with page defaulting to
            // 1 and pageSize to 10.
            var list = await DbContext.Settings.WhereIf(!string.IsNullOrEmpty(category), searchCondition).AsNoTracking().IncludeMany(include).PageBy(x=>x.Name, page, pageSize, false).ToListAsync();
            pagedList.Data.AddRange(list);
            // The count reuses the same filter but skips paging, so TotalCount covers all matching
            // rows rather than only this page.
            pagedList.TotalCount = await DbContext.Settings.WhereIf(!string.IsNullOrEmpty(category), searchCondition).CountAsync();
            pagedList.PageSize = pageSize;
            return pagedList;
        }

        public async Task<int> UpdateSettingAsync(UacSetting setting)
        {
            // Unlike the delete path, SingleAsync throws when no row has this Id.
            var s = await DbContext.Settings.Where(x => x.Id==setting.Id).SingleAsync();
            // Only these six fields are copied from the incoming setting; any other properties on
            // it are ignored.
            s.Value = setting.Value;
            s.ReadOnly = setting.ReadOnly;
            s.Editor = setting.Editor;
            s.Category = setting.Category;
            s.Key = setting.Key;
            s.Name = setting.Name;
            DbContext.Settings.Update(s);
            return await AutoSaveChangesAsync();
        }
    }
}
