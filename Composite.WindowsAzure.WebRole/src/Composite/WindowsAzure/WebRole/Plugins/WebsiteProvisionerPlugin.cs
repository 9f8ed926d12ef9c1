using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.ServerConfiguration;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.DownSync;
using Composite.WindowsAzure.Store.UpSync;
using Composite.WindowsAzure.WebRole.Internals;
using Composite.WindowsAzure.WebRole.Websites;
using Composite.WindowsAzure.Webrole.ServerConfiguration;

namespace Composite.WindowsAzure.WebRole.Plugins
{
    /// <summary>
    /// Brings each website onto this instance and keeps it there: down-sync of its files, its web
    /// server site, up-sync of local edits when it writes back, and this instance's status file.
    /// </summary>
    public class WebsiteProvisionerPlugin : IWebRolePlugin
    {
        private static readonly TimeSpan UpSyncFrequency = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan IntegrityCheckFrequency = TimeSpan.FromMinutes(5);

        private readonly CompositeAzureSettings _settings;
        private readonly IStore _store;
        private readonly IDirectoryManager _dirManager;
        private readonly IRoleEnvironment _roleEnvironment;
        private readonly IIisManager _iisManager;
        private readonly ISyncDamperRulesProvider[] _damperRulesProviders;
        private readonly ConcurrentDictionary<string, WebsiteSetting> _sites = new ConcurrentDictionary<string, WebsiteSetting>();
        /// <summary>
        /// What this instance last wrote into each site's LastSynchronized.txt, so it does not
        /// down-sync over its own edits.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _lastSynchronizedWritten = new ConcurrentDictionary<string, string>();

        public WebsiteProvisionerPlugin(CompositeAzureSettings settings, IStore store, IDirectoryManager dirManager, IRoleEnvironment roleEnvironment, IIisManager iisManager, ISyncDamperRulesProvider[] damperRulesProviders)
        {
            _settings = settings;
            _store = store;
            _dirManager = dirManager;
            _roleEnvironment = roleEnvironment;
            _iisManager = iisManager;
            _damperRulesProviders = damperRulesProviders;
        }

        /// <summary>
        /// A wave before the plug-ins that expect the site's files and status file.
        /// </summary>
        public int Priority => WebrolePluginPriority.MEDIUM;

        public async Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args)
        {
            if (!args.Changed) return;

            foreach (var site in args.Removed)
            {
                RemoveSite(site);
            }

            await Task.WhenAll(args.Added.Select(AddSiteAsync).Concat(args.Updated.Select(UpdateSiteAsync)));
        }

        private async Task AddSiteAsync(WebsiteSetting site)
        {
            var configurationStore = _store.WebsiteConfigurationStoreProvider(site.StoreName);
            if (!configurationStore.HasFile(WebsiteSetting.WEBSITE_CONFIGFILE))
            {
                site.SaveWebsiteConfiguration(configurationStore);
                site.LoadETags(configurationStore);
            }
            site.LoadWebsiteConfiguration(configurationStore);
            _sites[site.Name] = site;

            await DownSyncAsync(site);
            _iisManager.CreateSite(site.Name, GetWebsiteDirectory(site).FullName, site.Bindings, site.Name, site.Ftp?.Password);

            if (site.WriteBackToStore) StartUpSync(site);
        }

        private void RemoveSite(WebsiteSetting site)
        {
            WebsiteSetting removed;
            _sites.TryRemove(site.Name, out removed);

            StopUpSync(site);
            _iisManager.DeleteSite(site.Name);
        }

        /// <summary>
        /// The site already holds the new values when its change set is handed on.
        /// </summary>
        private async Task UpdateSiteAsync(WebsiteSettingChangeSet changeSet)
        {
            WebsiteSetting site;
            if (!_sites.TryGetValue(changeSet.WebsiteName, out site)) return;

            if (changeSet.Bindings.IsChanged)
            {
                _iisManager.UpdateBindings(site.Name, site.Bindings);
            }

            // A running up-sync is left on for a sync request: stopping it would first write this
            // instance's older files over the edits that are to be fetched.
            var storeChanged = changeSet.StoreName.IsChanged || changeSet.WebsiteType.IsChanged;
            if (storeChanged || !site.WriteBackToStore)
            {
                StopUpSync(site);
            }
            if (storeChanged || IsSyncRequested(site, changeSet))
            {
                await DownSyncAsync(site);
            }
            if (site.WriteBackToStore && (storeChanged || changeSet.WriteBackToStore.IsChanged))
            {
                StartUpSync(site);
            }
        }

        /// <summary>
        /// A touched LastSynchronized.txt asks for a down-sync, unless this instance wrote it.
        /// </summary>
        private bool IsSyncRequested(WebsiteSetting site, WebsiteSettingChangeSet changeSet)
        {
            if (!changeSet.Triggers.Any(t => t.Key is WebsiteFileTouchedTrigger && t.Value.IsChanged)) return false;

            var configurationStore = _store.WebsiteConfigurationStoreProvider(site.StoreName);
            string written;
            if (!_lastSynchronizedWritten.TryGetValue(site.Name, out written) || !configurationStore.HasFile(WebsiteSetting.LAST_SYNCHRONIZED_FILE)) return true;

            // The override text never equals what an instance writes.
            return configurationStore.GetFileContentAsync(WebsiteSetting.LAST_SYNCHRONIZED_FILE).Result != written;
        }

        private Task DownSyncAsync(WebsiteSetting site)
        {
            var websiteStore = _store.WebsiteStoreProvider(site.StoreName);
            var statusUpdater = new BlobStatusUpdater(_settings.DisplayName,
                "Down-sync of website '" + site.Name + "': {0} new, {1} updated and {2} deleted files",
                _store.WebsiteStatusProvider(site.StoreName), _roleEnvironment);

            return DownSyncController.StartDownSyncAsync(new DownSyncSettings
            {
                SyncToDirectory = GetWebsiteDirectory(site),
                StoreAccess = websiteStore,
                TempDirectory = _dirManager.TempDirectory,
                ConcurrentFilesDownload = _settings.ConcurrentFilesDownload,
                NoSyncRules = _damperRulesProviders.SelectMany(p => p.GetDownSyncIgnoreRules(site.WebsiteType, websiteStore)).ToList(),
                DownSyncModeisMirror = site.DownSyncMode == WebsiteSetting.DownSyncModes.Mirror
            }, statusUpdater);
        }

        private void StartUpSync(WebsiteSetting site)
        {
            var websiteStore = _store.WebsiteStoreProvider(site.StoreName);
            var upSync = UpSyncController.Activate(GetWebsiteDirectory(site), websiteStore,
                _damperRulesProviders.SelectMany(p => p.GetUpsyncSyncDamperRules(site.WebsiteType, websiteStore)).ToList(),
                UpSyncFrequency, IntegrityCheckFrequency);

            // Tells the other instances that the store has this instance's edits.
            var written = new ConcurrentQueue<string>();
            upSync.FileUpsynced += (sender, e) =>
            {
                foreach (var manipulation in e.Manipulations.Where(m => m.Path != null)) written.Enqueue(manipulation.Path);
            };
            upSync.QueueEmpty += (sender, e) => WriteLastSynchronized(site, written);
        }

        private void StopUpSync(WebsiteSetting site)
        {
            UpSyncController.Deactivate(GetWebsiteDirectory(site));
        }

        /// <summary>
        /// Writes who wrote to the store, when, and which paths.
        /// </summary>
        private void WriteLastSynchronized(WebsiteSetting site, ConcurrentQueue<string> written)
        {
            var content = new StringBuilder(_roleEnvironment.RoleInstanceId + " " + DateTime.UtcNow.ToString("o")).AppendLine();
            string path;
            while (written.TryDequeue(out path)) content.AppendLine(path);

            var text = content.ToString();
            _lastSynchronizedWritten[site.Name] = text;
            _store.WebsiteConfigurationStoreProvider(site.StoreName)
                .UploadFile(WebsiteSetting.LAST_SYNCHRONIZED_FILE, () => new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        private DirectoryInfo GetWebsiteDirectory(WebsiteSetting site)
        {
            return new DirectoryInfo(Path.Combine(_dirManager.WwwDirectory.FullName, site.Name));
        }

        /// <summary>
        /// After a breakdown a new manager initializes this plug-in again; its up-syncs were stopped
        /// with the old one.
        /// </summary>
        public Task InitializePluginAsync()
        {
            foreach (var site in _sites.Values.Where(s => s.WriteBackToStore))
            {
                StartUpSync(site);
            }
            return Task.FromResult<object>(null);
        }

        public void Dispose()
        {
            foreach (var site in _sites.Values)
            {
                StopUpSync(site);
            }
        }
    }
}
