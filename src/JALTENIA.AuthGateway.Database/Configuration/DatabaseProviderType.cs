/*
 * Lists the supported database providers; SQL Server is the only member.
 */
namespace JALTENIA.AuthGateway.Database.Configuration
{
    public enum DatabaseProviderType
    {
        SqlServer,
    }
}
