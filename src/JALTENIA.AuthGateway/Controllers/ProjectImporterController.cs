/*
 * Imports a project from an uploaded JSON file. The upload is written to a temporary file, read
 * back as text, deserialized with Newtonsoft.Json into ProjectJsonDto and handed with the original
 * file name to the importer service. The temporary file is removed in finally on every exit path,
 * including the early return for a missing file and any exception.
 */
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Services.Interface;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Shared.Entities.UAC;
using JALTENIA.AuthGateway.Middleware;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace JALTENIA.AuthGateway.Controllers

{
    public class ProjectImporterController : BaseController
    {
        private readonly IProjectImporterService _projectImporter;
        private readonly IApiErrorResources _apiErrorResources;

        public ProjectImporterController(IProjectImporterService projectImporter, IApiErrorResources apiErrorResources)
        {
            _projectImporter = projectImporter;
            _apiErrorResources = apiErrorResources;
        }

        [HttpPost("Upload")]
        [JalteniaAuthorize("UAC.Project.Import")]
        public async Task<IActionResult> Get(IFormFile? file)
        {
            // Path.GetTempFileName creates an empty file on disk at once. That is why
            // FileMode.Open below succeeds, and why finally must delete the file even when the
            // null-file check returns early.
            string tempFile = Path.GetTempFileName();
            try
            {
                if (file == null)
                {
                    return ErrorResult(_apiErrorResources.FieldRequired("1367", nameof(file)));
                }

                using (var stream = new FileStream(tempFile, FileMode.Open))
                {
                    await file.CopyToAsync(stream);

                    string fileName = file.FileName;

                    // Rewinds after the copy so the reader starts at the first byte of the
                    // uploaded content.
                    stream.Seek(0, SeekOrigin.Begin);

                    using (var reader = new StreamReader(stream))
                    {
                        // Malformed JSON throws here and lands in the catch, so the client gets
                        // the generic error rather than the parser's message.
                        var projectObj = JsonConvert.DeserializeObject<ProjectJsonDto>(await reader.ReadToEndAsync());

                        Result importResult = await _projectImporter.ImportProject(projectObj, fileName);
                        return Result(importResult, success200: true);
                    }

                }
            }
            catch (Exception ex)
            {
                ex.LogException();
                return ErrorResult(_apiErrorResources.GenericError());
            }
            finally
            {
                // By this point the using block has already closed the file stream, so no open
                // handle blocks the delete.
                if (System.IO.File.Exists(tempFile))
                {
                    System.IO.File.Delete(tempFile);
                }
            }
        }
    }
}
