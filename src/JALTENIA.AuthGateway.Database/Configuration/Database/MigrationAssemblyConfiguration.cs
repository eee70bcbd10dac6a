using JALTENIA.AuthGateway.Database.SqlServer.Helpers;

using System.Reflection;

namespace JALTENIA.AuthGateway.Database.Configuration.Database
{
    public static class MigrationAssemblyConfiguration
    {
        /// <summary>
        /// Gets the migration assembly for the specified database provider
        /// </summary>
        /// <param name="databaseProvider">The database provider</param>
        /// <returns>Migration assembly name</returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static string GetMigrationAssemblyByProvider(DatabaseProviderConfiguration databaseProvider)
        {
            return databaseProvider.ProviderType switch
            {
                DatabaseProviderType.SqlServer => typeof(MigrationAssembly).GetTypeInfo().Assembly.GetName().Name,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
