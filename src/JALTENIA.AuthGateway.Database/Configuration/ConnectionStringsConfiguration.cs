/*
 * Holds the connection strings for the UAC and log databases; SetConnections points both at one
 * shared string.
 */
namespace JALTENIA.AuthGateway.Database.Configuration
{
    public class ConnectionStringsConfiguration
    {
        public string UacDbConnection { get; set; }
        public string LogDbConnection { get; set; }

        public void SetConnections(string commonConnectionString)
        {
            UacDbConnection = commonConnectionString;
            LogDbConnection = commonConnectionString;
        }
    }
}
