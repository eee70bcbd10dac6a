/*
 * Parses /proc/meminfo into a map from field name to megabytes, and reports MemAvailable as free
 * and total minus free as used.
 */
using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Reads the host's memory from /proc/meminfo, in megabytes.
    /// </summary>
    public class MemoryMetricsService : IMemoryMetricsService
    {
        public MemoryMetrics GetMetrics()
        {
            // A line "MemTotal: 16384000 kB" splits at the colon, and its first value word divided
            // by 1024 gives 16000 MB.
            var values = File.ReadAllLines("/proc/meminfo")
                .Select(line => line.Split(':', StringSplitOptions.TrimEntries))
                .ToDictionary(parts => parts[0], parts => double.Parse(parts[1].Split(' ')[0]) / 1024);

            var total = values["MemTotal"];
            var free = values["MemAvailable"];

            return new MemoryMetrics
            {
                Total = Math.Round(total, 2),
                Used = Math.Round(total - free, 2),
                Free = Math.Round(free, 2)
            };
        }
    }
}
