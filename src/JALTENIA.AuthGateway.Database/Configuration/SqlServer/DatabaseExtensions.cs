/*
 * Registers two EF Core contexts on SQL Server, one for UAC data and one for logs. Each context
 * takes its connection string and migrations assembly from the configuration objects passed in.
 * The two registrations are built the same way and differ only in the configuration fields they
 * read. Both the contexts and their options are scoped, so each scope gets its own instance.
 */
using JALTENIA.AuthGateway.Database.Configuration;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace JALTENIA.AuthGateway.Database.Configuration.SqlServer
{

    public static class DatabaseExtensions
    {
        public static void RegisterSqlServerDbContexts<TUacDbContext, TLogDbContext>(
            this IServiceCollection services,
            ConnectionStringsConfiguration connectionStrings,
            DatabaseMigrationsConfiguration databaseMigrations)
            where TUacDbContext : DbContext
            where TLogDbContext : DbContext
        {
            // This is the fallback migrations assembly: the name of the assembly that holds this
            // extension class. It is used when the configuration gives no assembly for a context.
            var migrationsAssembly = typeof(DatabaseExtensions).GetTypeInfo().Assembly.GetName().Name;

            services.AddDbContext<TUacDbContext>(
                options =>
                {
                    options.UseSqlServer(connectionStrings.UacDbConnection,
                        optionsSql =>
                        {
                            // A null UacDbMigrationsAssembly, for example when
                            // SetMigrationsAssemblies was never called, falls back to the assembly
                            // name above.
                            optionsSql.MigrationsAssembly(databaseMigrations.UacDbMigrationsAssembly ?? migrationsAssembly);
                        });

                    // Ignores the warning EF Core raises when savepoints are disabled because the
                    // connection uses Multiple Active Result Sets.
                    options.ConfigureWarnings(w => w.Ignore(SqlServerEventId.SavepointsDisabledBecauseOfMARS));
                },
                contextLifetime: ServiceLifetime.Scoped,
                optionsLifetime: ServiceLifetime.Scoped // because DbContext is scope lifetime
            );

            services.AddDbContext<TLogDbContext>(
                options =>
                {
                    options.UseSqlServer(connectionStrings.LogDbConnection,
                        optionsSql =>
                        {
                            // Uses the same fallback as the UAC context, so both may point at one
                            // assembly.
                            optionsSql.MigrationsAssembly(databaseMigrations.LogDbMigrationsAssembly ?? migrationsAssembly);
                        });

                    options.ConfigureWarnings(w => w.Ignore(SqlServerEventId.SavepointsDisabledBecauseOfMARS));
                },
                contextLifetime: ServiceLifetime.Scoped,
                optionsLifetime: ServiceLifetime.Scoped // because DbContext is scope lifetime
                );
        }
    }
}
