/*
 * Sets up Windows Azure Diagnostics for the web role and sends trace output to it; both public
 * methods do nothing when the settings turn diagnostics off. SetUpDiagnostics either leaves
 * startup to the platform or starts the diagnostic monitor itself, reusing the instance's stored
 * configuration or building one with log and performance counter transfers. AddTraceListeners
 * attaches the monitor's trace listener and reports unhandled exceptions through it. TRACE is
 * defined so the Trace calls here are compiled in.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.Linq;
using Composite.WindowsAzure.Configuration;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.Diagnostics.Management;
using Microsoft.WindowsAzure.ServiceRuntime;
using WAD = Microsoft.WindowsAzure.Diagnostics;

namespace Composite.WindowsAzure.WebRole.Diagnostics
{
    internal class DiagnosticsHelper
    {
        private readonly CompositeAzureSettings _settings;

        public DiagnosticsHelper(CompositeAzureSettings settings)
        {
            _settings = settings;
        }

        public void SetUpDiagnostics()
        {
            if (!_settings.UseDiagnostics) return;

            // Startup is skipped only when encryption is off and default diagnostics are enabled;
            // any other combination starts the monitor explicitly below.
            if (!_settings.UseEncryption && _settings.DefaultDiagnosticsEnabled)
            {
                // Diagnostics will be initalized automatically.
            }
            else
            {
                var dm = new DeploymentDiagnosticManager(_settings.DiagnosticConnectionString, RoleEnvironment.DeploymentId);
                var config = dm.GetRoleInstanceDiagnosticManager(RoleEnvironment.CurrentRoleInstance.Role.Name,
                    RoleEnvironment.CurrentRoleInstance.Id).GetCurrentConfiguration();

                // Null means no configuration is stored for this instance, so a default is built:
                // 4096 MB overall, 512 MB each for logs and counters, logs at Information and
                // above transferred every minute, counters every five minutes.
                if (config == null)
                {
                    config = DiagnosticMonitor.GetDefaultInitialConfiguration();
                    config.OverallQuotaInMB = 4096;
                    config.Logs.ScheduledTransferPeriod = TimeSpan.FromMinutes(1d);
                    config.Logs.ScheduledTransferLogLevelFilter = WAD.LogLevel.Information;
                    config.Logs.BufferQuotaInMB = 512;

                    config.PerformanceCounters.ScheduledTransferPeriod = TimeSpan.FromMinutes(5d);
                    config.PerformanceCounters.BufferQuotaInMB = 512;
                    // Each counter name becomes a data source sampled every 300 seconds, once per
                    // five-minute transfer period.
                    foreach (var pcc in PerformanceCounterNames.Select(p => new PerformanceCounterConfiguration
                    {
                        CounterSpecifier = p,
                        SampleRate = TimeSpan.FromSeconds(300)
                    }))
                        config.PerformanceCounters.DataSources.Add(pcc);
                }

                DiagnosticMonitor.StartWithConnectionString(_settings.DiagnosticConnectionString, config);
            }
        }

        public void AddTraceListeners()
        {
            if (!_settings.UseDiagnostics) return;

            Trace.Listeners.Add(new DiagnosticMonitorTraceListener());
            Trace.TraceInformation("Trace Listener added for Composite.WindowsAzure.WebRole");

            // Routing the exception through Trace lets the listener added above record it.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var exceptionObject = (Exception)args.ExceptionObject;
                Trace.TraceError("Unhandled exception: " + exceptionObject.ToString());
            };
        }

        /// <summary>
        /// <p>These performance counters will be captured by the Diagnsotics monitor and will be available in the Management Portal</p>
        /// <p>See https://msdn.microsoft.com/en-us/library/hh411548.aspx#BKMK_DiagnosticMonitorDataSources2 for additional details</p>
        /// </summary>
        private static readonly string[] PerformanceCounterNames =
{
            @"\Memory\Available MBytes",
            @"\Web Service(_Total)\ISAPI Extension Requests/sec",
            @"\Web Service(_Total)\Bytes Total/Sec",
            @"\ASP.NET Applications(__Total__)\Requests/Sec",
            @"\ASP.NET Applications(__Total__)\Errors Total/Sec",
            @"\ASP.NET\Requests Queued",
            @"\ASP.NET\Requests Rejected"
        };
    }
}
