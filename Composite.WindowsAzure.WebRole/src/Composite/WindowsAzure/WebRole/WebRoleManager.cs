/*
 * Drives the website plugins and the periodic website check. The constructor sorts plugins into
 * waves by the hundreds of their priority. Initialization and each settings-checked notification
 * run the plugins of one wave concurrently and wait for all of them before the next wave starts.
 * InitializeManager wires the settings-checked event, initializes the plugins and runs a first
 * check; Run then starts a long-running task that repeats the check until Stop, after which the
 * up-sync controllers are deactivated. Stop unhooks the event and disposes every plugin, and the
 * Runner task is what the web role polls to detect a broken manager.
 */
using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.UpSync;
using Composite.WindowsAzure.WebRole.Plugins;
using Composite.WindowsAzure.WebRole.Websites;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Composite.WindowsAzure.Configuration;

namespace Composite.WindowsAzure.WebRole
{
    public class WebRoleManager
    {
        private readonly WebsiteSettingsController _websiteSettings;
        private Lazy<Task> _runner;
        private bool _isInitialized = false;
        /// <summary>
        /// Volatile because Stop sets it on a different thread from the polling loop that reads it.
        /// </summary>
        private volatile bool _stopped;
        private readonly IWebRolePlugin[][] _websitePlugins;
        private readonly CompositeAzureSettings _settings;
        public bool SelfHealing = false;

        public WebRoleManager(IWebRolePlugin[] websitePlugins, WebsiteSettingsController controller, CompositeAzureSettings settings)
        {
            Trace.TraceInformation("Webrole Manager being created for {0} plugins", websitePlugins.Length);
            _websiteSettings = controller;
            _settings = settings;
            // Example: priorities -5, 50, 120 and 150 give the waves [-5, 50] (hundreds 0, with
            // negatives clamped to 0) and [120, 150] (hundreds 1), each sorted by priority.
            _websitePlugins = websitePlugins
                .GroupBy(w => Math.Max(0, w.Priority) / 100)
                .OrderBy(g => g.Key)
                .Select(group => group.OrderBy(p => p.Priority).ToArray())
                .ToArray();

            // SelfHealing still has its default of false while the constructor runs, so the runner
            // is created here; InitializeManager replaces it when SelfHealing has been set
            // afterwards.
            if(!SelfHealing) _runner = new Lazy<Task>(RunnerAsync);
        }

        public Task Runner {
            // Reading this creates and starts the loop task on first access.
            get { return _runner.Value; }
        }

        public void InitializeManager()
        {
            _isInitialized = true;
            Trace.WriteLine("Composite.WindowsAzure.WebRole.WebsiteSettings.WebsiteManager_InitializeWebsites() : websites is being Initialized");

            _websiteSettings.WebsiteSettingsChecked += _websiteSettingsManager_WebsiteSettingsChecked;

            // Waves run in ascending order; a failed wave is logged and the next wave still
            // initializes.
            foreach (var wavePlugins in _websitePlugins)
            {
                try
                {
                    var initializationTasks = wavePlugins.Select(plugin => plugin.InitializePluginAsync()).ToArray();
                    Task.WaitAll(initializationTasks);
                }
                catch (AggregateException e)
                {
                    Trace.TraceError("Plugin Initialization failed: " + e);
                }
            }

            bool success = false;
            if (SelfHealing)
            {
                // With SelfHealing, the first check is retried every 5 seconds until it succeeds,
                // and then a fresh lazy runner is set up so Run can start the loop.
                while (!success)
                {
                    try
                    {
                        _websiteSettings.CheckForWebsiteChanges();
                        success = true;
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(5000);
                        Trace.TraceError("Error in WebsiteManager waiting fo 5 second to try again: {0}", e);
                    }
                }

                Trace.TraceInformation("WebsiteManager Error is gone, Restarting Syncing task");
                _runner = new Lazy<Task>(RunnerAsync);
            }
            else
            {
                // Without SelfHealing, a failing first check propagates out of InitializeManager.
                _websiteSettings.CheckForWebsiteChanges();
            }
        }

        public bool Run()
        {
            // One loop per manager: once the runner's task has been created, a second call to Run
            // throws.
            if (_runner != null && _runner.IsValueCreated)
                throw new InvalidOperationException("Already started the website manager, check code");

            if(!_isInitialized) InitializeManager();

            // Reports whether the loop task has not ended right after it starts, not whether it stays
            // healthy.
            return !_runner.Value.IsCompleted;
        }

        private Task RunnerAsync()
        {
            // LongRunning gives the polling loop (until Stop) its own thread instead of holding a pool
            // thread.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // Stop is noticed only between passes, so shutdown can lag by up to one sleep
                    // interval plus one check.
                    while (!_stopped)
                    {
                        // Print UpSync queue lengths
                        foreach (var q in UpSyncController.GetQueueLengths().Where(q=>q.Value>0))
                        {
                            if(q.Value>10) Trace.WriteLine(String.Format("UpSyncController Queue Length for '{0}': {1}", q.Key, q.Value));
                        }
                        _websiteSettings.CheckForWebsiteChanges();

                        Thread.Sleep(_settings.WebRoleManagerSleepTimeInMilliseconds);
                    }
                }
                catch (ThreadAbortException e)
                {
                    Trace.TraceError("ThreadAbortException in WebsiteManager: {0}", e);
                    throw;
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error in WebsiteManager: {0}", e);
                    // Rethrowing faults the Runner task, which the web role's health check treats
                    // as a broken manager.
                    throw;
                }
                finally
                {
                    // Runs on every exit, normal or faulted, so the up-sync controllers are
                    // deactivated whenever the loop ends.
                    StopUpSync();
                }
            }, TaskCreationOptions.LongRunning);
        }

        private void StopUpSync()
        {
            Trace.TraceInformation("Stopping All UpSync Controllers");
            UpSyncController.DeactivateAll();
        }

        private void _websiteSettingsManager_WebsiteSettingsChecked(object sender, WebsiteSettingsChangedEventArgs e)
        {
            foreach (var wavePlugins in _websitePlugins)
            {
                try
                {
                    var tasks = wavePlugins.Select(plugin => plugin.WebsitesPeriodeCheckAsync(sender, e)).ToArray();
                    Task.WaitAll(tasks);
                }
                catch (AggregateException aggregateException)
                {
                    foreach (var innerException in aggregateException.InnerExceptions)
                    {
                        Trace.TraceError("Plugin SettingsChanged Failed : {0}", innerException);
                    }
                    // Rethrown after logging, so later waves are skipped for this check and the
                    // error reaches the code that raised the event.
                    throw;
                }
            }
        }

        internal void Stop()
        {
            Trace.TraceInformation("Stopping Webrole Manager");
            _stopped = true;
            _websiteSettings.WebsiteSettingsChecked -= _websiteSettingsManager_WebsiteSettingsChecked;
            // Disposed one at a time in ascending priority across all waves; each error is logged
            // so the remaining plugins are still disposed.
            foreach (var plugin in _websitePlugins.SelectMany(s => s).OrderBy(s => s.Priority))
            {
                try
                {
                    plugin.Dispose();
                }
                catch (Exception e)
                {
                    Trace.TraceError("Plugin Shutdown : {0}", e);
                }
            }
        }
    }
}
