/*
 * Declares data access for JSON configuration templates: a paged listing, lookup by id, lookup by
 * project and file name, listing per project, and add, update and delete.
 */
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.Database.Repositories.Interfaces
{
    public interface IConfigJsonRepository : IBaseRepository
    {
        Task<PagedList<UacConfigJsonTemplate>> GetTemplatesAsync(int page = 1, int pageSize = 10, string[] includes = null);
        Task<UacConfigJsonTemplate> GetTemplateByIdAsync(Guid id);
        /// <summary>
        /// projectId is nullable here and in GetTemplatesByProjectAsync, so a lookup can pass no
        /// project.
        /// </summary>
        Task<UacConfigJsonTemplate> GetTemplateByProjectAndNameAsync(Guid? projectId, string filename);
        Task<List<UacConfigJsonTemplate>> GetTemplatesByProjectAsync(Guid? projectId);
        Task<Guid> AddTemplateAsync(UacConfigJsonTemplate template);
        Task<int> UpdateTemplateAsync(UacConfigJsonTemplate template);
        Task<int> DeleteTemplateAsync(UacConfigJsonTemplate template);
    }
}
