/*
 * Declares settings management filtered by category. It offers paged and unpaged listing, CRUD
 * keyed by an int id, and lookup by a string key.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface ISettingService
    {
        // CRUD
        Task<Result<PagedList<UacSetting>>> GetSettingsPagedAsync(string category, int page = 1, int pageSize = 10, string[] include = null);
        Task<Result<List<UacSetting>>> GetSettingsAsync(string category, string[] include = null);
        Task<Result<UacSetting>> GetSettingAsync(int id);
        /// <summary>
        /// Overloads GetSettingAsync on a string key, so passing an int selects the id overload
        /// instead.
        /// </summary>
        Task<Result<UacSetting>> GetSettingAsync(string key);
        Task<Result<UacSetting>> CreateSettingAsync(UacSetting setting);
        Task<Result> UpdateSettingAsync(UacSetting setting);
        Task<Result> DeleteSettingAsync(int id);
    }
}
