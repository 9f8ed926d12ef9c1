// Stand-in for the cloud's Microsoft.WindowsAzure.Diagnostics assembly (not on NuGet).
// Only the members the role uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.WindowsAzure.Diagnostics
{
    public enum LogLevel
    {
        Undefined,
        Critical,
        Error,
        Warning,
        Information,
        Verbose
    }

    public class PerformanceCounterConfiguration
    {
        public string CounterSpecifier { get; set; }

        public TimeSpan SampleRate { get; set; }
    }

    public class BasicLogsBufferConfiguration
    {
        public TimeSpan ScheduledTransferPeriod { get; set; }

        public LogLevel ScheduledTransferLogLevelFilter { get; set; }

        public int BufferQuotaInMB { get; set; }
    }

    public class PerformanceCountersBufferConfiguration
    {
        public TimeSpan ScheduledTransferPeriod { get; set; }

        public int BufferQuotaInMB { get; set; }

        public IList<PerformanceCounterConfiguration> DataSources { get; } = new List<PerformanceCounterConfiguration>();
    }

    public class DiagnosticMonitorConfiguration
    {
        public int OverallQuotaInMB { get; set; }

        public BasicLogsBufferConfiguration Logs { get; } = new BasicLogsBufferConfiguration();

        public PerformanceCountersBufferConfiguration PerformanceCounters { get; } = new PerformanceCountersBufferConfiguration();
    }

    public class DiagnosticMonitor
    {
        public static DiagnosticMonitorConfiguration GetDefaultInitialConfiguration()
        {
            return new DiagnosticMonitorConfiguration();
        }

        public static DiagnosticMonitor StartWithConnectionString(string connectionString, DiagnosticMonitorConfiguration initialConfiguration)
        {
            return new DiagnosticMonitor();
        }
    }

    public class DiagnosticMonitorTraceListener : TraceListener
    {
        public override void Write(string message) { }

        public override void WriteLine(string message) { }
    }
}

namespace Microsoft.WindowsAzure.Diagnostics.Management
{
    public class RoleInstanceDiagnosticManager
    {
        public DiagnosticMonitorConfiguration GetCurrentConfiguration()
        {
            return null;
        }
    }

    public class DeploymentDiagnosticManager
    {
        public DeploymentDiagnosticManager(string connectionString, string deploymentId) { }

        public RoleInstanceDiagnosticManager GetRoleInstanceDiagnosticManager(string roleName, string roleInstanceId)
        {
            return new RoleInstanceDiagnosticManager();
        }
    }
}
