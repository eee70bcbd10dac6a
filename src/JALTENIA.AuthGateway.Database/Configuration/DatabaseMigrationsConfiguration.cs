/*
 * Holds the migration settings: whether migrations are applied (false by default) and the
 * migrations assembly name for each database.
 */
namespace JALTENIA.AuthGateway.Database.Configuration
{
    public class DatabaseMigrationsConfiguration
    {
        public bool ApplyDatabaseMigrations { get; set; } = false;
        public string UacDbMigrationsAssembly { get; set; }
        public string LogDbMigrationsAssembly { get; set; }

        /// <summary>
        /// Gives both databases one assembly name; if it is null, the SQL Server registration falls
        /// back to its own assembly.
        /// </summary>
        public void SetMigrationsAssemblies(string commonMigrationsAssembly)
        {
            UacDbMigrationsAssembly = commonMigrationsAssembly;
            LogDbMigrationsAssembly = commonMigrationsAssembly;
        }
    }
}
