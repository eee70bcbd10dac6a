/*
 * Application-layer operations on projects (UacTempProject) and their stored configuration text,
 * backed by the project repository and returning Result values. Calls that act on a single project
 * by id first reject the default Guid, then load the project and return NotFound if it is absent.
 * Because of that check, config reads and writes never reach the repository for an unknown
 * project. List and page queries filter by name and domain and pass through unchanged. Create,
 * update and delete delegate directly, and create refuses caller-supplied ids.
 */
using System;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Database.Extensions.Common;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    public class ProjectService : IProjectService
    {
        protected readonly IProjectRepository _projectRepository;
        protected readonly IApiErrorResources _apiErrorResources;

        public ProjectService(IProjectRepository projectRepository, IApiErrorResources apiErrorResources)
        {
            _projectRepository = projectRepository;
            _apiErrorResources = apiErrorResources;
        }

        public async Task<Result<PagedList<UacTempProject>>> GetProjectsPagedAsync(string name, string domain, int page = 1, int pageSize = 10, string[] includes = null)
        {
            return Result.Success(await _projectRepository.GetProjectsPagedAsync(name, domain, page, pageSize, includes));
        }

        public async Task<Result<List<UacTempProject>>> GetProjectsAsync(string name, string domain, string[] includes = null)
        {
            return Result.Success(await _projectRepository.GetProjectsAsync(name, domain, includes));
        }

        public async Task<Result<string?>> GetConfigAsync(Guid id)
        {
            // Three different cases end in the same NotFound: the default Guid, no project with
            // this id, and a project that exists but has no config; callers cannot tell them apart
            // from the error alone.
            if (id == default(Guid))
                return Result.Error<string?>(_apiErrorResources.NotFound());

            var project = await _projectRepository.GetProjectAsync(id);
            if (project == null)
                return Result.Error<string?>(_apiErrorResources.NotFound());

            // Config is read in a separate call from the project itself, so the project above is
            // fetched only to confirm that it exists.
            string? config = await _projectRepository.GetProjectConfigAsync(id);
            if (config == null)
                return Result.Error<string?>(_apiErrorResources.NotFound());

            return Result.Success(config);
        }

        public async Task<Result<UacTempProject>> GetProjectAsync(Guid id)
        {
            if (id == default(Guid))
                return Result.Error<UacTempProject>(_apiErrorResources.NotFound());

            var project = await _projectRepository.GetProjectAsync(id);
            if (project == null)
                return Result.Error<UacTempProject>(_apiErrorResources.NotFound());

            return Result.Success(project);
        }

        public async Task<Result<UacTempProject>> CreateProjectAsync(UacTempProject project)
        {
            // A preset id is refused; the id returned by AddProjectAsync is set on the same object
            // that is returned.
            if (project.Id != default(Guid))
                return Result.Error<UacTempProject>(_apiErrorResources.CannotSetId());
            project.Id = await _projectRepository.AddProjectAsync(project);
            return Result.Success(project);
        }

        public async Task<Result> UpdateProjectAsync(UacTempProject project)
        {
            await _projectRepository.UpdateProjectAsync(project);
            return Result.Success();
        }

        public async Task<Result> DeleteProjectAsync(Guid id)
        {
            // Only the id is set on the stub entity handed to the repository; no existence check
            // comes first, so the result is success either way.
            await _projectRepository.DeleteProjectAsync(new UacTempProject() { Id = id });
            return Result.Success();
        }

        public async Task<Result> CreateOrUpdateProjectConfigAsync(Guid id, string config)
        {
            if (id == default(Guid))
                return Result.Error(_apiErrorResources.NotFound());

            // This lookup guards the write, so config is never created for an id without a
            // project; the loaded project is otherwise unused.
            var project = await _projectRepository.GetProjectAsync(id);
            if (project == null)
                return Result.Error(_apiErrorResources.NotFound());

            await _projectRepository.CreateOrUpdateProjectConfigAsync(id, config);

            return Result.Success();
        }

        public async Task<Result> ClearProjectConfigAsync(Guid id)
        {
            if (id == default(Guid))
                return Result.Error(_apiErrorResources.NotFound());

            var project = await _projectRepository.GetProjectAsync(id);
            if (project == null)
                return Result.Error(_apiErrorResources.NotFound());

            // The same guard as the write path applies; what clearing does to the stored value is
            // left to the repository.
            await _projectRepository.ClearProjectConfigAsync(id);

            return Result.Success();
        }
    }
}
