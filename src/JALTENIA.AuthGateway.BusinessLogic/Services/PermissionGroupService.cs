/*
 * Application-layer operations on permission groups, each delegating to the permission repository
 * and wrapping the outcome in a Result, so callers get either the value or an error from the error
 * resources. Lookups by id turn the default Guid and missing rows into NotFound before any write
 * that depends on them. Create refuses caller-chosen ids. Deleting a group also removes the
 * permission sets it donates. Assigning permissions passes only the permission ids to the
 * repository.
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
    public class PermissionGroupService : IPermissionGroupService
    {
        protected readonly IPermissionRepository _permissionRepository;
        protected readonly IApiErrorResources _apiErrorResources;

        public PermissionGroupService(IPermissionRepository permissionRepository, IApiErrorResources apiErrorResources)
        {
            _permissionRepository = permissionRepository;
            _apiErrorResources = apiErrorResources;
        }

        public async Task<Result<UacPermissionGroup>> CreatePermissionGroupAsync(UacPermissionGroup group)
        {
            // A preset id is refused so that the repository alone supplies it; the returned id is
            // written back onto the same object, which then becomes the success value.
            if (group.Id != default(Guid))
                return Result.Error<UacPermissionGroup>(_apiErrorResources.CannotSetId());
            group.Id = await _permissionRepository.AddPermissionGroupAsync(group);
            return Result.Success(group);
        }

        public async Task<Result> DeletePermissionGroupAsync(Guid id)
        {
            // The group row is removed first, then every permission set whose donor is this group,
            // both keyed by the same id; neither call checks that the group existed, so an unknown
            // id still yields success.
            await _permissionRepository.DeletePermissionGroupAsync(new UacPermissionGroup() { Id = id });
            await _permissionRepository.DeletePermissionSetsForDonor(id, UacDonorType.PermissionGroup);
            return Result.Success();
        }

        public async Task<Result<UacPermissionGroup>> GetPermissionGroupAsync(Guid id)
        {
            // The default Guid gets NotFound without a repository call; an unmatched real id gets
            // the same error below.
            if (id == default(Guid))
                return Result.Error<UacPermissionGroup>(_apiErrorResources.NotFound());

            var group = await _permissionRepository.GetPermissionGroupAsync(id);
            if (group == null)
                return Result.Error<UacPermissionGroup>(_apiErrorResources.NotFound());

            return Result.Success(group);
        }

        public async Task<Result<List<UacPermissionGroup>>> GetPermissionGroupsAsync(string? search, string[]? include = null)
        {
            return Result.Success(await _permissionRepository.GetPermissionGroupsAsync(search, include));
        }

        public async Task<Result<PagedList<UacPermissionGroup>>> GetPermissionGroupsPagedAsync(string? search, int page = 1, int pageSize = 10, string[]? include = null)
        {
            return Result.Success(await _permissionRepository.GetPermissionGroupsPagedAsync(search, page, pageSize, include));
        }

        public async Task<Result> UpdateAssignedPermissions(Guid id, List<UacPermission> permissions)
        {
            if (id == default(Guid))
                return Result.Error(_apiErrorResources.NotFound());

            var group = await _permissionRepository.GetPermissionGroupAsync(id);
            if (group == null)
                return Result.Error(_apiErrorResources.NotFound());

            // A null list is replaced by an empty one so the Select below does not throw on it.
            if (permissions == null)
                permissions = new List<UacPermission>();

            // Only the Id of each permission is forwarded; for example, two permissions with ids A
            // and B send the list [A, B], and their other fields are ignored.
            await _permissionRepository.UpdatePermissionGroupPermissionsAsync(group.Id, permissions.Select(x => x.Id).ToList());
            return Result.Success();
        }

        public async Task<Result> UpdatePermissionGroupAsync(UacPermissionGroup group)
        {
            await _permissionRepository.UpdatePermissionGroupAsync(group);
            return Result.Success();
        }

        public async Task<Result<List<UacPermission>>> GetPermissionGroupPermissionsAsync(Guid id)
        {
            return Result.Success(await _permissionRepository.GetPermissionGroupPermissionsAsync(id));
        }
    }
}
