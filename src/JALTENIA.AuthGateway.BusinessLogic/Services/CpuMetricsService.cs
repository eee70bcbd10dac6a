using JALTENIA.AuthGateway.BusinessLogic.Dtos;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{
    /// <summary>
    /// Reads the host's processor load from /proc/stat: the share of non-idle time since the
    /// previous call (over a quarter of a second on the first call).
    /// </summary>
    public class CpuMetricsService : ICpuMetricsService
    {
        private readonly object _lock = new();
        private (double Idle, double Total)? _previous;

        private static (double Idle, double Total) ReadSample()
        {
            // cpu  user nice system idle iowait irq softirq steal ...
            var fields = File.ReadLines("/proc/stat").First()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1)
                .Select(double.Parse)
                .ToArray();
            return (fields[3] + fields[4], fields.Take(8).Sum());
        }

        public CpuMetrics GetMetrics()
        {
            lock (_lock)
            {
                if (_previous == null)
                {
                    _previous = ReadSample();
                    Thread.Sleep(250);
                }

                var current = ReadSample();
                var totalDelta = current.Total - _previous.Value.Total;
                var idleDelta = current.Idle - _previous.Value.Idle;
                _previous = current;

                return new CpuMetrics
                {
                    LoadPercentage = totalDelta <= 0 ? 0 : Math.Round(100 * (1 - idleDelta / totalDelta), 2)
                };
            }
        }
    }
}
