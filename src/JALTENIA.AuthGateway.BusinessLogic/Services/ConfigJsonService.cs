/*
 * Renders per-project config JSON templates for a session, and also lists, reads, creates, updates
 * and deletes the templates. TransformTemplateAsync finds the template through the repository by
 * the session's project and file name. It then builds a value dictionary from the session, its
 * identity and its project, and hands the template text and the values to the transform service,
 * turning any exception into an error result. The other methods pass straight through to the
 * repository, with Guid checks guarding the ids.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.ConfigFileParser.Base;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Service over the config JSON templates; a template is rendered with the values of a session,
    /// its identity and its project, named Session, Identity and Project in the template.
    /// </summary>
    public class ConfigJsonService : IConfigJsonService
    {
        /// <summary>
        /// Every method of the service reads or writes templates through this repository.
        /// </summary>
        protected readonly IConfigJsonRepository _configJsonRepository;
        /// <summary>
        /// Used only to fill the Identity value in TransformTemplateAsync.
        /// </summary>
        protected readonly IIdentityRepository _identityRepository;
        /// <summary>
        /// Used only to fill the Project value in TransformTemplateAsync, and only when the session
        /// has a project.
        /// </summary>
        protected readonly IProjectRepository _projectRepository;
        protected readonly IConfigTransformService _configTransformService;
        protected readonly IApiErrorResources _apiErrorResources;
        protected readonly IConfigJsonServiceResources _resources;

        public ConfigJsonService(IConfigJsonRepository configJsonRepository, IIdentityRepository identityRepository,
            IProjectRepository projectRepository, IConfigTransformService configTransformService,
            IApiErrorResources apiErrorResources, IConfigJsonServiceResources resources)
        {
            _configJsonRepository = configJsonRepository;
            _identityRepository = identityRepository;
            _projectRepository = projectRepository;
            _configTransformService = configTransformService;
            _apiErrorResources = apiErrorResources;
            _resources = resources;
        }

        /// <summary>
        /// page, pageSize and include go to the repository unchanged; no range check is made here,
        /// and the page is always wrapped as a success.
        /// </summary>
        public async Task<Result<PagedList<UacConfigJsonTemplate>>> GetTemplatesPagedAsync(int page = 1, int pageSize = 10, string[] include = null)
        {
            return Result.Success(await _configJsonRepository.GetTemplatesAsync(page, pageSize, include));
        }

        /// <summary>
        /// The template is looked up by the session's project and the file name; an empty template
        /// answers EmptyTemplateString, one that cannot be rendered InvalidTemplateSyntax.
        /// </summary>
        public async Task<Result<string>> TransformTemplateAsync(UacSession session, string filename)
        {
            // The session's ProjectId is nullable, so a session without a project passes null, and
            // which template matches then is decided by the repository query.
            var template = await _configJsonRepository.GetTemplateByProjectAndNameAsync(session.ProjectId, filename);
            if (template == null)
                return Result.Error<string>(_apiErrorResources.NotFound());

            // Null and empty content both answer EmptyTemplateString, and this is checked before
            // any identity or project is fetched.
            if (string.IsNullOrEmpty(template.Content))
                return Result.Error<string>(_resources.EmptyTemplateString());

            // Each key is the name the template uses. Project becomes null without a repository
            // call when the session has no project. Identity is whatever the repository returns
            // for the session's identity id and is not checked for null here.
            var values = new Dictionary<string, object?>
            {
                ["Session"] = session,
                ["Identity"] = await _identityRepository.GetIdentityAsync(session.IdentityId),
                ["Project"] = session.ProjectId == null ? null : await _projectRepository.GetProjectAsync(session.ProjectId.Value)
            };

            // Any exception from Transform, whatever its cause, is reported as
            // InvalidTemplateSyntax, and the exception itself is dropped.
            try
            {
                return Result.Success(_configTransformService.Transform(template.Content, values));
            }
            catch (Exception)
            {
                return Result.Error<string>(_resources.InvalidTemplateSyntax());
            }
        }

        public async Task<Result<UacConfigJsonTemplate>> GetTemplateAsync(Guid templateId)
        {
            // An empty Guid is answered with NotFound without a database call, the same answer as
            // an id with no row.
            if (templateId == default(Guid))
                return Result.Error<UacConfigJsonTemplate>(_apiErrorResources.NotFound());

            var template = await _configJsonRepository.GetTemplateByIdAsync(templateId);
            if (template == null)
                return Result.Error<UacConfigJsonTemplate>(_apiErrorResources.NotFound());

            return Result.Success(template);
        }

        public async Task<Result<UacConfigJsonTemplate>> CreateTemplateAsync(UacConfigJsonTemplate template)
        {
            // The repository assigns the id; AddTemplateAsync returns it and it is written back,
            // so the caller receives the template with its stored id.
            if (template.Id != default(Guid))
                return Result.Error<UacConfigJsonTemplate>(_apiErrorResources.CannotSetId());
            template.Id = await _configJsonRepository.AddTemplateAsync(template);
            return Result.Success(template);
        }

        public async Task<Result> UpdateTemplateAsync(UacConfigJsonTemplate template)
        {
            // The template is saved as given; no lookup or id check is made first.
            await _configJsonRepository.UpdateTemplateAsync(template);
            return Result.Success();
        }

        public async Task<Result> DeleteTemplateAsync(Guid id)
        {
            // A stub carrying only the Id is handed to the repository; the template is not loaded
            // beforehand.
            await _configJsonRepository.DeleteTemplateAsync(new UacConfigJsonTemplate() { Id = id });
            return Result.Success();
        }
    }
}
