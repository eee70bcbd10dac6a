/*
 * Holds one CPU load figure, as a public field, for server metrics.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos
{
    public class CpuMetrics
    {
        public double LoadPercentage;
    }
}
