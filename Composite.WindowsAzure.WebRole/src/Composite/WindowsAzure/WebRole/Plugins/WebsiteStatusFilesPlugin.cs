/*
 * Keeps each active website's status files fresh in its store and prunes stale ones on a periodic
 * check. A concurrent dictionary maps every tracked site to the time it was last handled. On each
 * check, removals are applied before additions, then every tracked site is handled at most once
 * per touch interval: this instance's status file is touched if present, and files older than four
 * intervals are deleted. New sites start at DateTime.MinValue so the next check handles them at
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.Plugin;
using Composite.WindowsAzure.WebRole.Internals;
using Composite.WindowsAzure.WebRole.Websites;
using Composite.WindowsAzure.Webrole.ServerConfiguration;

namespace Composite.WindowsAzure.WebRole.Plugins
{
    public class WebsiteStatusFilesPlugin : IWebRolePlugin, IDisposable
    {
        private readonly CompositeAzureSettings _settings;
        private readonly IStore _store;
        private readonly IRoleEnvironment _roleEnvironment;
        private readonly ConcurrentDictionary<WebsiteSetting, DateTime> _activeSites = new ConcurrentDictionary<WebsiteSetting, DateTime>();
        private static readonly string LogCategory = typeof(WebsiteStatusFilesPlugin).Name;

        public WebsiteStatusFilesPlugin(CompositeAzureSettings settings, IStore store, IRoleEnvironment roleEnvironment)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store), "You have to specify a IStore in the configuration");
            if (settings == null)
                throw new ArgumentNullException(nameof(settings), "You have to specify a CompositeAzureSettings in the configuration");
            _store = store;
            _settings = settings;
            _roleEnvironment = roleEnvironment;
        }

        public int Priority => WebrolePluginPriority.LOW;

        public async Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args)
        {
            try
            {
                if (args.Changed)
                {
                    // Removals run before additions, so a site removed and re-added in one change
                    // ends up tracked with a fresh timestamp.
                    HandleRemovedWebsites(args.Removed);
                    HandleAddedWebsites(args.Added);
                }
                // Select is lazy; WhenAll enumerates it, so each site's synchronous steps run
                // here, one after another, before the delete tasks are awaited together.
                await Task.WhenAll(HandleWebsiteStatusFiles());
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the caller still sees the failure.
                Trace.TraceError("Please Report this error. It should not happend. {0}", ex);
                throw;
            }
        }

        private void HandleRemovedWebsites(IEnumerable<WebsiteSetting> removed)
        {
            foreach (var site in removed)
            {
                // Matches by Name only, so a removed setting whose other values differ still drops
                // the tracked entry.
                var current = _activeSites.Keys.FirstOrDefault(w => w.Name == site.Name);
                if (current != null)
                {
                    DateTime val;
                    _activeSites.TryRemove(current, out val);
                }
            }
        }

        private void HandleAddedWebsites(IEnumerable<WebsiteSetting> added)
        {
            foreach (var site in added)
            {
                // TryAdd leaves an already tracked key and its last-handled time unchanged.
                _activeSites.TryAdd(site, DateTime.MinValue);
            }
        }

        public Task InitializePluginAsync()
        {
            return Task.FromResult<object>(null);
        }

        public void Dispose()
        {
        }

        private IEnumerable<Task> HandleWebsiteStatusFiles()
        {
            return _activeSites.Keys.Select(HandleWebsiteStatusFiles);
        }

        private Task HandleWebsiteStatusFiles(WebsiteSetting site)
        {
            // With a 5-minute rate and a last check at 10:00, checks until 10:05 inclusive are
            // skipped and the first one after it proceeds.
            if ((_activeSites[site] + _settings.WebsiteStatusFilesTouchRateInMinutes) >= DateTime.UtcNow)
                return Task.FromResult<object>(null);
            Trace.WriteLine($"Checking the status files for website {site.Name}", LogCategory);
            // The time is stamped before any store work, so if a later step throws, this site is
            // not retried until the interval passes again.
            _activeSites[site] = DateTime.UtcNow;
            var fileName = BlobStatusUpdater.CreateStatusFileName(_settings.DisplayName, this._roleEnvironment);
            var storeAccess = this._store.WebsiteStatusProvider(site.StoreName);
            IFileProfile fileProfile = storeAccess.GetFileProfile(fileName);
            if (fileProfile.Exist)
            {
                Trace.WriteLine($"Touching the status file for website {site.Name} : {fileProfile.Path}", LogCategory);
                storeAccess.Touch(fileName, false);
            }

            // Files are kept for four touch intervals, e.g. 20 minutes for a 5-minute rate.
            return storeAccess.DeleteFilesOlderThan(
                TimeSpan.FromMinutes(4 * _settings.WebsiteStatusFilesTouchRateInMinutes.TotalMinutes));
        }
    }
}
