/*
 * Declares paging and CRUD for config JSON templates, plus transformation of a named template for
 * a session, which returns the produced text as a string result.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;

namespace JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces
{
    public interface IConfigJsonService
    {
        Task<Result<PagedList<UacConfigJsonTemplate>>> GetTemplatesPagedAsync(int page = 1, int pageSize = 10, string[] include = null);
        Task<Result<string>> TransformTemplateAsync(UacSession session, string filename);
        Task<Result<UacConfigJsonTemplate>> GetTemplateAsync(Guid templateId);
        Task<Result<UacConfigJsonTemplate>> CreateTemplateAsync(UacConfigJsonTemplate template);
        /// <summary>
        /// Update and delete return a bare Result with no payload, while create returns the
        /// template as a typed result.
        /// </summary>
        Task<Result> UpdateTemplateAsync(UacConfigJsonTemplate template);
        Task<Result> DeleteTemplateAsync(Guid id);
    }
}
