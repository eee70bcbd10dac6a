namespace JALTENIA.AuthGateway.Database.SqlServer.Helpers
{
    /// <summary>
    /// Marks the assembly that holds the SQL Server migrations.
    /// </summary>
    public class MigrationAssembly
    {
    }
}
