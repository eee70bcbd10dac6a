/*
 * Declares data access for settings, which take an int id and not a Guid. It supports paged and
 * unpaged listing filtered by category, lookup by id, and lookup by name with a key argument. It
 * also supports add, update and delete.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface ISettingRepository : IBaseRepository
    {
        Task<PagedList<UacSetting>> GetSettingsPagedAsync(string category, int page = 1, int pageSize = 10, string[] include = null);
        Task<List<UacSetting>> GetSettingsAsync(string category, string[] include = null);
        Task<UacSetting> GetSettingByIdAsync(int settingId);
        Task<UacSetting> GetSettingByNameAsync(string key);
        Task<int> AddSettingAsync(UacSetting setting);
        Task<int> UpdateSettingAsync(UacSetting setting);
        Task<int> DeleteSettingAsync(UacSetting setting);
    }
}
