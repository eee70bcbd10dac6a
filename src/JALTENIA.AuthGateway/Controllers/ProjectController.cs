/*
 * Serves project records over HTTP. It supports paged and full listing, lookup by id, create,
 * update and delete, and downloading, uploading or clearing a per-project config text. Every
 * action follows the same order: it checks any route or body input, then verifies the caller's
 * token session through the authentication service, then calls the project service and turns its
 * Result into a response through the base controller's helpers. Update and delete first look the
 * project up and stop with that lookup's error if it fails. Any exception is logged and answered
 * with the generic error resource.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos.Authentication;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Extensions.Common;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace JALTENIA.AuthGateway.Controllers
{
    /// <summary>
    /// Validation, session and service failures all go through ErrorResult, so each action answers
    /// failures with the same ErrorMessage body declared in its ProducesResponseType attributes.
    /// </summary>
    public class ProjectController : BaseController
    {
        private readonly IProjectService _projectService;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// Supplies the ErrorMessage objects for missing fields, over-long fields and the catch-all
        /// generic error.
        /// </summary>
        private readonly IApiErrorResources _apiErrorResources;


        public ProjectController(IProjectService projectService, IAuthenticationService authenticationService, IApiErrorResources apiErrorResources)
        {
            _projectService = projectService;
            _authenticationService = authenticationService;
            _apiErrorResources = apiErrorResources;
        }


        /// <summary>
        /// Paged listing filtered by name and domain. Page and pageSize default to 1 and 10 when
        /// absent from the query. The include array binds from repeated query keys, e.g.
        /// ?include=A&amp;include=B gives a two-element array. No range check is made here on page
        /// or pageSize; they reach the service as received.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(PagedList<UacTempProject>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Project.Read")]
        public async Task<IActionResult> Get(string name, string domain, int page = 1, int pageSize = 10, [FromQuery] string[] include = null)
        {
            try
            {
                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                // A failed session check returns the authentication service's own error message,
                // and the project service is never called.
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }

                // The service result carries either the page or its failure, and Result turns that
                // outcome into the response.
                Result<PagedList<UacTempProject>> projects = await _projectService.GetProjectsPagedAsync(name, domain, page, pageSize, include);
                return Result(projects);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }


        /// <summary>
        /// Uses the same filters as the paged listing but returns the whole matching list in one
        /// response, with no page bound.
        /// </summary>
        [HttpGet("All")]
        [ProducesResponseType(typeof(List<UacTempProject>), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Project.Read")]
        public async Task<IActionResult> GetAll(string name, string domain, [FromQuery] string[] include = null)
        {
            try
            {
                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }


                Result<List<UacTempProject>> projects = await _projectService.GetProjectsAsync(name, domain, include);
                return Result(projects);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }


        [HttpGet("{id}")]
        [ProducesResponseType(typeof(UacTempProject), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.Project.Read")]
        public async Task<IActionResult> Get(Guid id)
        {
            // Guid.Empty is rejected before the session check or any service call. Each check
            // passes its own code string to the error resource so the responses can be told apart.
            try
            {
                //Validations
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1355", nameof(id)));
                }


                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }


                // No existence check happens here; a missing project is reported through the
                // service result.
                Result<UacTempProject> project = await _projectService.GetProjectAsync(id);
                return Result(project);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }


        /// <summary>
        /// Config download is guarded by its own permission, separate from reading the project
        /// record.
        /// </summary>
        [HttpGet("{id}/Config")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [ProducesResponseType(typeof(ErrorMessage), 404)]
        [JalteniaAuthorize("UAC.Project.DownloadConfig")]
        public async Task<IActionResult> GetConfig(Guid id)
        {
            try
            {
                //Validations
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1356", nameof(id)));
                }


                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }


                Result<string> config = await _projectService.GetConfigAsync(id);
                return Result(config);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }


        [HttpPost]
        [ProducesResponseType(typeof(UacTempProject), 201)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Project.Create")]
        public async Task<IActionResult> Post([FromBody] UacTempProject body)
        {
            try
            {
                //Validations
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1357", nameof(body)));
                }
               
                // Name and Domain must be non-empty. These checks run before the length checks, so
                // Length is never read on a null string.
                if (String.IsNullOrEmpty(body.Name))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1358", nameof(body.Name)));
                }
                if (String.IsNullOrEmpty(body.Domain))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1359", nameof(body.Domain)));
                }

                // The limit is 64 characters for each field. For example, a 65-character Name
                // stops here with a max-length error that carries the limit 64.
                if (body.Name.Length > 64)
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1618", nameof(body.Name), 64));

                if (body.Domain.Length > 64)
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1619", nameof(body.Domain), 64));

                // Description is optional. When it is null, ?. yields a null int and the
                // comparison with 64 is false, so only a non-null description longer than 64
                // characters is rejected.
                if (body.Description?.Length > 64)
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1620", nameof(body.Description), 64));



                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                // All field checks run before this session check, so a malformed body is answered
                // without calling the authentication service.
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }


                Result<UacTempProject> project = await _projectService.CreateProjectAsync(body);
                // ResultCreated builds the created response with a Location that points at the
                // by-id Get action. The lambda takes the route id from the created project.
                return ResultCreated(project, nameOfActionForHeaderLocation: nameof(Get), r => new { id = r.Id });
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }

                
        /// <summary>
        /// The update takes the project id from the body, not the route. Field rules and limits
        /// match create, but each check has its own code string.
        /// </summary>
        [HttpPut]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Project.Update")]
        public async Task<IActionResult> Put([FromBody] UacTempProject body)
        {
            try
            {
                //Validations
                if (body == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1360", nameof(body)));
                }              

                if (String.IsNullOrEmpty(body.Name))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1361", nameof(body.Name)));
                }
                if (String.IsNullOrEmpty(body.Domain))
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1362", nameof(body.Domain)));
                }

                if (body.Name.Length > 64)
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1621", nameof(body.Name), 64));

                if (body.Domain.Length > 64)
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1622", nameof(body.Domain), 64));

                if (body.Description?.Length > 64)
                    return ErrorResult(_apiErrorResources.FieldMaxLength("1623", nameof(body.Description), 64));


                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }

                // Valdiate if exists the project
                Result<UacTempProject> projectToUpd = await _projectService.GetProjectAsync(body.Id);
                // The update runs only when the lookup of body.Id succeeds. Otherwise the lookup's
                // error message is returned unchanged.
                if (!projectToUpd.IsSuccess)
                {
                    return ErrorResult(projectToUpd.ErrorMessage);
                }

                Result result = await _projectService.UpdateProjectAsync(body);
                // success200 is set for a result that carries no value, which matches the void 200
                // response declared above.
                return Result(result, success200: true);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }


        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(ErrorMessage), 400)]
        [JalteniaAuthorize("UAC.Project.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                //Validations
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1363", nameof(id)));
                }


                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }

                // Valdiate if exists the project
                Result<UacTempProject> projectToDel = await _projectService.GetProjectAsync(id);
                // Deletion is attempted only after the project is found, so a missing project is
                // answered with the lookup's error and not the delete's.
                if (!projectToDel.IsSuccess)
                {
                    return ErrorResult(projectToDel.ErrorMessage);
                }

                Result result = await _projectService.DeleteProjectAsync(id);
                return Result(result, success200: true);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }

        /// <summary>
        /// Reads the uploaded file as text and stores it as the project's config. The id comes from
        /// the route and the file from the form.
        /// </summary>
        [HttpPost("{id}/Config")]
        [JalteniaAuthorize("UAC.Project.EditConfig")]
        public async Task<IActionResult> UploadConfig([FromRoute] Guid id, IFormFile file)
        {
            try
            {
                //Validations
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1364", nameof(id)));
                }
                if (file == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1365", nameof(file)));
                }

                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }
                               

                // The whole upload is buffered in memory before any of it is read.
                using (MemoryStream stream = new MemoryStream())
                {
                    await file.CopyToAsync(stream);
                    // CopyToAsync leaves the position at the end of the stream; without this
                    // rewind, ReadToEndAsync would return an empty string.
                    stream.Seek(0, SeekOrigin.Begin);

                    // StreamReader detects a byte order mark and otherwise reads the text as
                    // UTF-8. Disposing the reader also disposes the memory stream.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string body = await reader.ReadToEndAsync();

                        // The full text goes to the service as one string. Nothing here checks its
                        // format or whether it is empty.
                        Result result = await _projectService.CreateOrUpdateProjectConfigAsync(id, body);
                        return Result(result, success200: true);
                    }
                }

            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }          

        }

        /// <summary>
        /// Clears the project's config under the same permission as upload. Unlike update and
        /// delete, this action makes no existence lookup.
        /// </summary>
        [HttpDelete("{id}/Config")]
        [JalteniaAuthorize("UAC.Project.EditConfig")]
        public async Task<IActionResult> ClearConfig([FromRoute] Guid id)
        {
            try
            {
                //Validations
                if (id == Guid.Empty)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1366", nameof(id)));
                }

                //Verify auth token session
                Result<VerifyTokenResponseDto> valid = await _authenticationService.VerifyTokenSessionAsync(User);
                if (!valid.IsSuccess)
                {
                    return ErrorResult(valid.ErrorMessage);
                }                              

                Result result = await _projectService.ClearProjectConfigAsync(id);
                return Result(result, success200: true);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }

        }
    }
}
