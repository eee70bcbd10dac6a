/*
 * Snapshot of server state for reporting: server time, CPU and memory metrics, an OS string and
 * the active session count.
 */
using System;

namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    public class ServerMetricsDto
    {
        public DateTimeOffset ServerTime { get; set; }
        public CpuMetrics Cpu { get; set; }
        public MemoryMetrics Memory { get; set; }
        public string OS { get; set; }
        public int ActiveSessions { get; set; }
    }
}
