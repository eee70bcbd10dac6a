/*
 * Registers the auth gateway's repositories, password hasher, helpers, business services, metrics
 * services and error-resource classes with the dependency injection container in one call. The two
 * generic parameters choose the concrete EF Core contexts: each UAC repository is closed over
 * TUacDbContext and the log repository over TLogDbContext. The host has to register those contexts
 * itself. Most types are transient, the two metrics services are singletons, and the
 * error-resource classes are scoped.
 */
using JALTENIA.AuthGateway.BusinessLogic.Resources;
using JALTENIA.AuthGateway.BusinessLogic.Resources.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Services;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;
using JALTENIA.AuthGateway.Database.Repositories;
using JALTENIA.AuthGateway.Database.Repositories.Interfaces;
using JALTENIA.AuthGateway.Database.Shared.Interfaces;
using JALTENIA.AuthGateway.PasswordHashing.Services;
using JALTENIA.AuthGateway.PasswordHashing.Services.Interfaces;
using JALTENIA.ConfigFileParser.Base;
using JALTENIA.ConfigFileParser.RuntimeEvaluator.API;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace JALTENIA.AuthGateway.BusinessLogic.Extensions
{
    public static class AuthGatewayServiceExtentions
    {
        /// <summary>
        /// Returns the same collection so that calls can be chained. Calling it twice adds
        /// duplicate registrations, and when a single service is resolved, Microsoft DI uses the
        /// last registration.
        /// </summary>
        public static IServiceCollection AddAuthGatewayServices<TUacDbContext, TLogDbContext>(this IServiceCollection services) where TLogDbContext : DbContext, ILogDbContext where TUacDbContext : DbContext, IUacDbContext
        {
            // Every UAC repository takes TUacDbContext as its generic argument, so changing the
            // context type only means changing the type argument at the call site.
            services.AddTransient<IIdentityRepository, IdentityRepository<TUacDbContext>>();
            services.AddTransient<IPermissionRepository, PermissionRepository<TUacDbContext>>();
            services.AddTransient<IProjectRepository, ProjectRepository<TUacDbContext>>();
            services.AddTransient<IServiceKeyRepository, ServiceKeyRepository<TUacDbContext>>();
            services.AddTransient<ISessionRepository, SessionRepository<TUacDbContext>>();
            services.AddTransient<ISettingRepository, SettingRepository<TUacDbContext>>();
            services.AddTransient<IExternalProviderRepository, ExternalProviderRepository<TUacDbContext>>();
            services.AddTransient<IConfigJsonRepository, ConfigJsonRepository<TUacDbContext>>();
            services.AddTransient<ILokiCommandHistoryRepository, LokiCommandHistoryRepository<TUacDbContext>>();
            // Only the log repository is closed over TLogDbContext. A host may pass the same
            // context type for both parameters, since the constraints allow it.
            services.AddTransient<ILogRepository, LogRepository<TLogDbContext>>();

            services.AddTransient<IPasswordHasher, PasswordHasher>();

            services.AddTransient<ISettingsHelper, SettingsHelper>();

            // The config transform contract is served by RuntimeEvaluator from the
            // ConfigFileParser runtime evaluator API.
            services.AddTransient<IConfigTransformService, RuntimeEvaluator>();

            services.AddTransient<IIdentityService, IdentityService>();
            services.AddTransient<IAuthenticationService, AuthenticationService>();
            services.AddTransient<IProjectService, ProjectService>();
            services.AddTransient<ISessionService, SessionService>();
            services.AddTransient<IServiceKeyService, ServiceKeyService>();
            services.AddTransient<IPermissionService, PermissionService>();
            services.AddTransient<IPermissionGroupService, PermissionGroupService>();
            services.AddTransient<ISettingService, SettingService>();
            services.AddTransient<ILogService, LogService>();
            services.AddTransient<IExternalAuthenticationService, ExternalAuthenticationService>();
            services.AddTransient<IConfigJsonService, ConfigJsonService>();
            services.AddTransient<ILokiCommandHistoryService, LokiCommandHistoryService>();

            // As singletons, one instance of each lives for the whole application, so any state
            // they keep carries across requests. They must not take scoped services, or scope
            // validation rejects them.
            services.AddSingleton<IMemoryMetricsService, MemoryMetricsService>();
            services.AddSingleton<ICpuMetricsService, CpuMetricsService>();

            // Scoped means one instance per DI scope. A transient service that depends on these
            // must itself be resolved inside a scope, not from the root provider.
            services.AddScoped<IIdentityServiceResources, IdentityServiceResources>();
            services.AddScoped<IApiErrorResources, ApiErrorResources>();

            services.AddScoped<IAuthenticationServiceResources, AuthenticationServiceResources>();
            services.AddScoped<IConfigJsonServiceResources, ConfigJsonServiceResources>();
            return services;
        }
    }
}
