/*
 * Application-layer operations on single permissions, delegating storage to the permission
 * repository and returning Result values instead of raw entities. Creation stores the permission
 * and then links it to the group found by name through DefaultGroupIds.Root, when that group
 * exists, so a new permission joins that group without a separate call. Deletion removes the
 * permission and the permission sets it donates. Lookups by id return NotFound for the default
 * Guid or a missing row.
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
    public class PermissionService : IPermissionService
    {
        protected readonly IPermissionRepository _permissionRepository;
        protected readonly IApiErrorResources _apiErrorResources;


        public PermissionService(IPermissionRepository permissionRepository, IApiErrorResources apiErrorResources)
        {
            _permissionRepository = permissionRepository;
            _apiErrorResources = apiErrorResources;
        }

        public async Task<Result<UacPermission>> CreatePermissionAsync(UacPermission permission)
        {
            // A caller-set id is rejected; the stored id comes from AddPermissionAsync and is
            // copied onto the permission that is returned.
            if (permission.Id != default(Guid))
                return Result.Error<UacPermission>(_apiErrorResources.CannotSetId());
            permission.Id = await _permissionRepository.AddPermissionAsync(permission);
            // The link can only be made after the permission has its new id; when no such group is
            // found, the permission stays unlinked and creation still reports success.
            var group = await _permissionRepository.GetPermissionGroupByNameAsync(DefaultGroupIds.Root);
            if (group != null)
                await _permissionRepository.AddPermissionGroupPermissionAsync(group.Id, permission.Id);
            return Result.Success(permission);
        }

        public async Task<Result> DeletePermissionAsync(Guid id)
        {
            // Two steps share the same id: first the permission row, then the permission sets
            // donated by a permission; success is returned without checking that anything was
            // removed.
            await _permissionRepository.DeletePermissionAsync(new UacPermission() { Id = id });
            await _permissionRepository.DeletePermissionSetsForDonor(id, UacDonorType.Permission);
            return Result.Success();
        }

        public async Task<Result<UacPermission>> GetPermissionAsync(Guid id)
        {
            if (id == default(Guid))
                return Result.Error<UacPermission>(_apiErrorResources.NotFound());

            var permission = await _permissionRepository.GetPermissionAsync(id);
            if (permission == null)
                return Result.Error<UacPermission>(_apiErrorResources.NotFound());

            return Result.Success(permission);
        }

        public async Task<Result<List<UacPermission>>> GetPermissionsAsync(string? search, string[]? include = null)
        {
            return Result.Success(await _permissionRepository.GetPermissionsAsync(search, include));
        }

        /// <summary>
        /// The session id is passed straight through, with no default-Guid guard as in
        /// GetPermissionAsync.
        /// </summary>
        public async Task<Result<List<UacPermission>>> GetPermissionsForSessionAsync(Guid sessionId)
        {
            return Result.Success(await _permissionRepository.GetPermissionsForSessionAsync(sessionId));
        }

        public async Task<Result<PagedList<UacPermission>>> GetPermissionsPagedAsync(string? search, int page = 1, int pageSize = 10, string[]? include = null)
        {
            return Result.Success(await _permissionRepository.GetPermissionsPagedAsync(search, page, pageSize, include));
        }

        public async Task<Result> UpdatePermissionAsync(UacPermission permission)
        {
            await _permissionRepository.UpdatePermissionAsync(permission);
            return Result.Success();
        }
    }
}
