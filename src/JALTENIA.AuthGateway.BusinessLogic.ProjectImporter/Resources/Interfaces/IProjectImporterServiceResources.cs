/*
 * Contract for building the error messages the importer returns, each naming its project.
 */
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources.Interfaces
{
  public interface IProjectImporterServiceResources
  {
    ErrorMessage GenericError(string projectName);

    ErrorMessage PermissionNotFound(string projectName, string permissionName);
  }
}
