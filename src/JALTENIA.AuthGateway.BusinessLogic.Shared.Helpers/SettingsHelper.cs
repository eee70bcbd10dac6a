/*
 * Loads a setting by name through the repository and returns its value only when that value
 * already has the requested runtime type.
 */
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;

namespace JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

public class SettingsHelper : ISettingsHelper
{
    private readonly ISettingRepository _settingRepository;

    public SettingsHelper(ISettingRepository settingRepository)
    {
        _settingRepository = settingRepository;
    }

    public async Task<T?> GetAs<T>(string key)
    {
        var setting = await _settingRepository.GetSettingByNameAsync(key);
        // No conversion is attempted, so a missing setting and a value of another type both give
        // default (null for reference types, 0 for int), which cannot be told apart from a stored
        // default.
        return setting != null ? (setting.Value is T val ? val : default) : default;
    }
}
