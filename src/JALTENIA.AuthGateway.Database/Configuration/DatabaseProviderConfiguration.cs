/*
 * Selects the database provider, which is SQL Server when configuration leaves it unset.
 */
namespace JALTENIA.AuthGateway.Database.Configuration
{
    public class DatabaseProviderConfiguration
    {
        public DatabaseProviderType ProviderType { get; set; } = DatabaseProviderType.SqlServer;
    }
}
