/*
 * Application-layer operations on service keys, using the service key repository for the keys
 * themselves and the permission repository for the permission sets in which a key is the acceptor.
 * Results wrap either the entity or an error from the error resources. Create refuses
 * caller-supplied ids, and a single-key lookup returns NotFound for the default Guid or a missing
 * row. The permission-set calls fix the acceptor type to ServiceKey.
 */
using System;
using System.Collections.Generic;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Shared.Enumerations;
using JALTENIA.AuthGateway.Database.Extensions.Common;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    public class ServiceKeyService : IServiceKeyService
    {
        protected readonly IServiceKeyRepository _serviceKeyRepository;
        protected readonly IApiErrorResources _apiErrorResources;
        /// <summary>
        /// Used only by the permission-set methods at the end; the key create, read, update and
        /// delete methods go through the service key repository.
        /// </summary>
        protected readonly IPermissionRepository _permissionRepository;

        public ServiceKeyService(IServiceKeyRepository serviceKeyRepository, IApiErrorResources apiErrorResources, IPermissionRepository permissionRepository)
        {
            _serviceKeyRepository = serviceKeyRepository;
            _apiErrorResources = apiErrorResources;
            _permissionRepository = permissionRepository;
        }

        public async Task<Result<UacServiceKey>> CreateServiceKeyAsync(UacServiceKey serviceKey)
        {
            // A preset id is refused; the id from AddServiceKeyAsync is written onto the returned
            // key.
            if (serviceKey.Id != default(Guid))
                return Result.Error<UacServiceKey>(_apiErrorResources.CannotSetId());
            serviceKey.Id = await _serviceKeyRepository.AddServiceKeyAsync(serviceKey);
            return Result.Success(serviceKey);
        }

        public async Task<Result> DeleteServiceKeyAsync(Guid id)
        {
            // Only the key row is passed to the repository; unlike permission and permission group
            // deletion, no permission sets are removed here.
            await _serviceKeyRepository.DeleteServiceKeyAsync(new UacServiceKey() { Id = id });
            return Result.Success();
        }

        public async Task<Result<UacServiceKey>> GetServiceKeyAsync(Guid id)
        {
            if (id == default(Guid))
                return Result.Error<UacServiceKey>(_apiErrorResources.NotFound());

            var serviceKey = await _serviceKeyRepository.GetServiceKeyAsync(id);
            if (serviceKey == null)
                return Result.Error<UacServiceKey>(_apiErrorResources.NotFound());

            return Result.Success(serviceKey);
        }

        public async Task<Result<PagedList<UacServiceKey>>> GetServiceKeysAsync(string? search, int page = 1, int pageSize = 10, string[] includes = null)
        {
            return Result.Success(await _serviceKeyRepository.GetServiceKeysAsync(search, page, pageSize, includes));
        }

        public async Task<Result> UpdateServiceKeyAsync(UacServiceKey serviceKey)
        {
            await _serviceKeyRepository.UpdateServiceKeyAsync(serviceKey);
            return Result.Success();
        }

        public async Task<Result<List<UacPermissionSet>>> GetPermissionSetsAsync(Guid keyId, string[]? include = null)
        {
            // A default key id yields an empty successful list rather than NotFound, so a caller
            // without a saved key gets no sets instead of an error.
            if (keyId == default(Guid))
                return Result.Success(new List<UacPermissionSet>());

            return Result.Success(await _permissionRepository.GetPermissionSetsByAcceptorAsync(keyId, UacAcceptorType.ServiceKey, false, null, include));
        }

        public async Task<Result> UpdatePermissionSetsAsync(Guid keyId, List<UacPermissionSet> sets)
        {
            // The whole list goes to the repository with acceptor type ServiceKey; keyId is not
            // checked for the default Guid or for existence first.
            await _permissionRepository.UpdatePermissionSetsForAcceptorAsync(keyId, UacAcceptorType.ServiceKey, sets, null, true);
            return Result.Success();
        }
    }
}
