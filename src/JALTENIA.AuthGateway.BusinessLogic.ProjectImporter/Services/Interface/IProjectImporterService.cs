/*
 * Contract for importing one parsed project document, given the name of its source file.
 */
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using System.Threading.Tasks;

namespace JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Services.Interface
{
  public interface IProjectImporterService
  {
    Task<Result> ImportProject(ProjectJsonDto data, string filename);
  }
}
