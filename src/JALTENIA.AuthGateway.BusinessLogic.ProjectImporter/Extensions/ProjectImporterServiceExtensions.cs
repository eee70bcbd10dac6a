/*
 * Registers the project importer with dependency injection. The import service is created anew on
 * each resolution, and its error-message resources are shared within a scope. The same collection
 * is returned so calls can be chained.
 */
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Services;
using JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Services.Interface;
using Microsoft.Extensions.DependencyInjection;

namespace JALTENIA.AuthGateway.BusinessLogic.ProjectImporter.Extensions
{
  public static class ProjectImporterServiceExtensions
  {
    public static IServiceCollection AddProjectImporterServices(this IServiceCollection services)
    {
      services.AddTransient<IProjectImporterService, ProjectImporterService>();
      services.AddScoped<IProjectImporterServiceResources, ProjectImporterServiceResources>();

      return services;
    }
  }
}
