/*
 * Declares data access for projects, stored as UacTempProject. It supports paged and unpaged
 * search by name and domain, lookup, and add, update and delete. A project's configuration is kept
 * as one string per project id, which can be created or updated, cleared, or read back.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IProjectRepository : IBaseRepository
    {
        Task<PagedList<UacTempProject>> GetProjectsPagedAsync(string name, string domain, int page = 1, int pageSize = 10, string[] includes = null);
        Task<List<UacTempProject>> GetProjectsAsync(string name, string domain, string[] includes = null);
        Task<UacTempProject> GetProjectAsync(Guid projectId);
        Task<Guid> AddProjectAsync(UacTempProject project);
        Task<int> UpdateProjectAsync(UacTempProject project);
        Task<int> DeleteProjectAsync(UacTempProject project);

        Task<int> CreateOrUpdateProjectConfigAsync(Guid projectId, string configContent);
        Task<int> ClearProjectConfigAsync(Guid projectId);
        Task<string> GetProjectConfigAsync(Guid projectId);
    }
}
