/*
 * Builds the importer's error messages. Each sets a fixed code and level, an HTTP status, and a
 * description formatted from a resource template with the given names.
 */
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources.Data;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

namespace JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources
{
  internal class ProjectImporterServiceResources : IProjectImporterServiceResources
  {
    public ErrorMessage GenericError(string projectName)
    {
      return new()
      {
        Code = "1108",
        Level = 1,
        StatusCode = 500,
        Description = string.Format(ProjectImporterServiceResource.GenericError, projectName)
      };
    }

    /// <summary>
    /// The project name fills the template's first placeholder and the permission key fills the
    /// second; status 404 marks the permission as not found.
    /// </summary>
    public ErrorMessage PermissionNotFound(string projectName, string permissionName)
    {
      return new()
      {
        Code = "1303",
        Level = 1,
        StatusCode = 404,
        Description = string.Format(ProjectImporterServiceResource.PermissionDoesNotExist, projectName, permissionName)
      };
    }
  }
}
