// Stand-in for the cloud's Microsoft.WindowsAzure.Diagnostics assembly (not on NuGet).
// Only the members the role uses. What the monitor is given is kept where a person can read it, in
// the role's local resource DiagnosticStore: the monitor configuration in
// DiagnosticMonitorConfiguration.xml, the trace lines in Trace.log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.WindowsAzure.ServiceRuntime;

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
        internal static string GetStorePath(string fileName)
        {
            return Path.Combine(RoleEnvironment.GetLocalResource("DiagnosticStore").RootPath, fileName);
        }

        public static DiagnosticMonitorConfiguration GetDefaultInitialConfiguration()
        {
            // Every quota, period and filter here is zero or Undefined, unlike the real SDK, whose
            // default configuration includes a nonzero overall quota.
            return new DiagnosticMonitorConfiguration();
        }

        /// <summary>
        /// The stub only records the configuration in the file and transfers nothing to the storage
        /// account the connection string names, whereas the real monitor starts collecting and
        /// transferring.
        /// </summary>
        public static DiagnosticMonitor StartWithConnectionString(string connectionString, DiagnosticMonitorConfiguration initialConfiguration)
        {
            var c = initialConfiguration;
            new XElement("DiagnosticMonitorConfiguration",
                new XAttribute("ConnectionString", connectionString),
                new XAttribute("OverallQuotaInMB", c.OverallQuotaInMB),
                new XElement("Logs",
                    new XAttribute("ScheduledTransferPeriod", c.Logs.ScheduledTransferPeriod),
                    new XAttribute("ScheduledTransferLogLevelFilter", c.Logs.ScheduledTransferLogLevelFilter),
                    new XAttribute("BufferQuotaInMB", c.Logs.BufferQuotaInMB)),
                new XElement("PerformanceCounters",
                    new XAttribute("ScheduledTransferPeriod", c.PerformanceCounters.ScheduledTransferPeriod),
                    new XAttribute("BufferQuotaInMB", c.PerformanceCounters.BufferQuotaInMB),
                    c.PerformanceCounters.DataSources.Select(p => new XElement("PerformanceCounter",
                        new XAttribute("CounterSpecifier", p.CounterSpecifier),
                        new XAttribute("SampleRate", p.SampleRate)))))
                .Save(GetStorePath("DiagnosticMonitorConfiguration.xml"));
            return new DiagnosticMonitor();
        }
    }

    public class DiagnosticMonitorTraceListener : TraceListener
    {
        private readonly string _path = DiagnosticMonitor.GetStorePath("Trace.log");

        public override void Write(string message)
        {
            File.AppendAllText(_path, message);
        }

        public override void WriteLine(string message)
        {
            File.AppendAllText(_path, message + Environment.NewLine);
        }
    }
}

namespace Microsoft.WindowsAzure.Diagnostics.Management
{
    /// <summary>
    /// The current configuration is the one the monitor of this instance last started with (kept in
    /// the local DiagnosticStore); null when it never started.
    /// </summary>
    public class RoleInstanceDiagnosticManager
    {
        public DiagnosticMonitorConfiguration GetCurrentConfiguration()
        {
            var path = DiagnosticMonitor.GetStorePath("DiagnosticMonitorConfiguration.xml");
            if (!File.Exists(path)) return null;

            var root = XElement.Load(path);
            var logs = root.Element("Logs");
            var counters = root.Element("PerformanceCounters");
            var config = new DiagnosticMonitorConfiguration { OverallQuotaInMB = (int)root.Attribute("OverallQuotaInMB") };
            config.Logs.ScheduledTransferPeriod = (TimeSpan)logs.Attribute("ScheduledTransferPeriod");
            config.Logs.ScheduledTransferLogLevelFilter = (LogLevel)Enum.Parse(typeof(LogLevel), (string)logs.Attribute("ScheduledTransferLogLevelFilter"));
            config.Logs.BufferQuotaInMB = (int)logs.Attribute("BufferQuotaInMB");
            config.PerformanceCounters.ScheduledTransferPeriod = (TimeSpan)counters.Attribute("ScheduledTransferPeriod");
            config.PerformanceCounters.BufferQuotaInMB = (int)counters.Attribute("BufferQuotaInMB");
            foreach (var p in counters.Elements("PerformanceCounter"))
            {
                config.PerformanceCounters.DataSources.Add(new PerformanceCounterConfiguration
                {
                    CounterSpecifier = (string)p.Attribute("CounterSpecifier"),
                    SampleRate = (TimeSpan)p.Attribute("SampleRate")
                });
            }
            return config;
        }
    }

    public class DeploymentDiagnosticManager
    {
        /// <summary>
        /// The connection string and deployment id are ignored, where the real manager reads
        /// through them from storage.
        /// </summary>
        public DeploymentDiagnosticManager(string connectionString, string deploymentId) { }

        public RoleInstanceDiagnosticManager GetRoleInstanceDiagnosticManager(string roleName, string roleInstanceId)
        {
            // Role name and instance id are ignored, so any instance asked for returns this
            // machine's locally stored configuration.
            return new RoleInstanceDiagnosticManager();
        }
    }
}
