/*
 * Holds total, used and free memory amounts as plain public double fields.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos
{
    public class MemoryMetrics
    {
        public double Total;
        public double Used;
        public double Free;
    }
}
