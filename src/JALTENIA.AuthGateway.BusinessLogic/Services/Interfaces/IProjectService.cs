/*
 * Declares management of projects filtered by name and domain. It offers paged and unpaged listing
 * and CRUD, and each project has a config string that can be read, written or cleared by project
 * id.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IProjectService
    {
        Task<Result<PagedList<UacTempProject>>> GetProjectsPagedAsync(string name, string domain, int page = 1, int pageSize = 10, string[] includes = null);
        Task<Result<List<UacTempProject>>> GetProjectsAsync(string name, string domain, string[] includes = null);
        Task<Result<UacTempProject>> GetProjectAsync(Guid id);
        Task<Result<string>> GetConfigAsync(Guid id);
        Task<Result<UacTempProject>> CreateProjectAsync(UacTempProject project);
        Task<Result> UpdateProjectAsync(UacTempProject project);
        Task<Result> DeleteProjectAsync(Guid id);
        /// <summary>
        /// Creates or overwrites the config in one call, so callers need not first check whether a
        /// config exists.
        /// </summary>
        Task<Result> CreateOrUpdateProjectConfigAsync(Guid id, string config);
        Task<Result> ClearProjectConfigAsync(Guid id);
    }
}
