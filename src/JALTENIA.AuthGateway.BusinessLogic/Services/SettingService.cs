/*
 * Provides create, read, update and delete operations and lookups for UacSetting records on top of
 * ISettingRepository. Results are wrapped in Result, and input that cannot match is mapped to
 * errors from IApiErrorResources. The fields are protected, so derived services can reuse the
 * repository and the error factory.
 */
using System;
using System.Threading.Tasks;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using System.Collections.Generic;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    public class SettingService : ISettingService
    {
        protected readonly ISettingRepository _settingRepository;
        protected readonly IApiErrorResources _apiErrorResources;

        public SettingService(ISettingRepository settingRepository, IApiErrorResources apiErrorResources)
        {
            _settingRepository = settingRepository;
            _apiErrorResources = apiErrorResources;
        }

        public async Task<Result<UacSetting>> CreateSettingAsync(UacSetting setting)
        {

            // The repository assigns ids, so a setting that arrives with a non-zero Id is rejected
            // with CannotSetId.
            if (setting.Id != 0)
            {
                return Result.Error<UacSetting>(_apiErrorResources.CannotSetId());
            }

            // The id returned by the repository is written back onto the same object, and that
            // object is returned.
            setting.Id = await _settingRepository.AddSettingAsync(setting);


            return Result<UacSetting>.Success(setting);
        }

        public async Task<Result> DeleteSettingAsync(int id)
        {

            // Deletes through a stub entity that holds only the Id. Success is returned whenever
            // the repository call completes.
            await _settingRepository.DeleteSettingAsync(new UacSetting()
            {
                Id = id
            });

            return Result.Success();

        }

        public async Task<Result<UacSetting>> GetSettingAsync(int id)
        {

            // Id 0 is the unassigned value (see CreateSettingAsync), so it gets NotFound without a
            // lookup.
            if (id == 0)
            {
                return Result.Error<UacSetting>(_apiErrorResources.NotFound());
            }

            var setting = await _settingRepository.GetSettingByIdAsync(id);

            if (setting == null)
            {
                return Result.Error<UacSetting>(_apiErrorResources.NotFound());
            }

            return Result<UacSetting>.Success(setting);
        }

        public async Task<Result<UacSetting>> GetSettingAsync(string key)
        {

            // A null or empty key goes straight to NotFound, and any other key is looked up by
            // name.
            if (string.IsNullOrEmpty(key))
            {
                return Result.Error<UacSetting>(_apiErrorResources.NotFound());
            }

            var setting = await _settingRepository.GetSettingByNameAsync(key);

            if (setting == null)
            {
                return Result.Error<UacSetting>(_apiErrorResources.NotFound());
            }

            return Result<UacSetting>.Success(setting);
        }

        /// <summary>
        /// Returns every setting of the category without paging, and include is forwarded as-is.
        /// </summary>
        public async Task<Result<List<UacSetting>>> GetSettingsAsync(string category, string[]? include = null)
        {
            var result = await _settingRepository.GetSettingsAsync(category, include);
            return Result.Success(result);
        }



        /// <summary>
        /// This is the paged variant, and the defaults give the first 10 settings of the category.
        /// </summary>
        public async Task<Result<PagedList<UacSetting>>> GetSettingsPagedAsync(string category, int page = 1, int pageSize = 10, string[] include = null)
        {

            var result = await _settingRepository.GetSettingsPagedAsync(category, page, pageSize, include);


            return Result<PagedList<UacSetting>>.Success(result);
        }

        /// <summary>
        /// No existence or Id check is made here, so success is returned whenever the repository
        /// call completes.
        /// </summary>
        public async Task<Result> UpdateSettingAsync(UacSetting setting)
        {

            await _settingRepository.UpdateSettingAsync(setting);

            return Result.Success();

        }
    }
}
