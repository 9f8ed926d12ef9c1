/*
 * Keeps an in-memory list of website settings in step with the website configuration files in a
 * deployment configuration store, and lets callers add, update, attach and detach sites. Add and
 * Update read the stored settings, check the site name, and save the site's own configuration into
 * its per-site store. Attach writes a one-site "website-<name>.xml" file, and Detach deletes that
 * file. CheckForWebsiteChanges rebuilds the added and removed lists only when the combined ETags
 * of the config files differ from the last check, then asks every known site for a changeset and
 * raises WebsiteSettingsChecked with the results. Add, Update, Attach and Detach lock on the
 * instance; the change check does not take that lock.
 */
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Composite.WindowsAzure.WebRole.Websites
{
    /// <summary>
    /// Responsible for CMS Websites Feature.
    /// </summary>
    public class WebsiteSettingsController
    {
        private readonly IStore _store;
        private readonly CompositeAzureSettings _settings;
        /// <summary>
        /// Fetched once in the constructor and used for every read and write of Websites.xml and
        /// the website- files.
        /// </summary>
        private readonly IStoreAccess _deploymentConfigurationStore;
        /// <summary>
        /// Changed only by FindWebsiteConfigDiffs, so a site saved through Add shows up here only
        /// after a later change check.
        /// </summary>
        private readonly List<WebsiteSetting> _websiteSettings;
        private const string WebsitesConfigFile = "Websites.xml";
        private const string WebsitesConfigFilePrefix = "website-";
        /// <summary>
        /// Stays null until the first check, which makes that first check always load the full
        /// settings.
        /// </summary>
        private string _lastETag;

        public event EventHandler<WebsiteSettingsChangedEventArgs> WebsiteSettingsChecked;

        /// <summary>
        /// With null settings, FindWebsiteChanges never asks for a rolling-update lease.
        /// </summary>
        public WebsiteSettingsController(IStore store) : this(store, null)
        {
        }

        public WebsiteSettingsController(IStore store, CompositeAzureSettings settings)
        {
            _store = store;
            _deploymentConfigurationStore = store.DeploymentConfigurationStoreProvider();
            _websiteSettings = new List<WebsiteSetting>();
            _settings = settings;
        }

        public IReadOnlyList<WebsiteSetting> AllWebsiteSettings => _websiteSettings;

        public bool Add(WebsiteSetting site)
        {
            lock (this)
            {
                // If Websites.xml is missing, this call also writes an empty one as a side effect.
                List<WebsiteSetting> websiteSettings = GetWebsiteSettings().ToList();
                // Returns false for a null or empty name, or for a name already taken in any
                // letter case.
                if (!ValidateLocalPath(site, websiteSettings))
                {
                    Trace.TraceWarning("Composite.WindowsAzure.WebRole.WebsiteSettings.WebsiteSettingsManager_Add : Site was not added because of name already exists.");
                    return false;
                }
                site.SaveWebsiteConfiguration(_store.WebsiteConfigurationStoreProvider(site.StoreName));
                Attach(site);
            }

            return true;
        }

        public bool Update(WebsiteSetting site)
        {
            lock (this)
            {
                List<WebsiteSetting> websiteSetting = GetWebsiteSettings().ToList();
                // The name must match exactly, so "Site" does not update a stored "site", even
                // though Add treats those two names as the same.
                if (!websiteSetting.Any(w => w.Name == site.Name))
                {
                    Trace.TraceWarning("Composite.WindowsAzure.WebRole.WebsiteSettings.WebsiteSettingsManager_Update: Site was not updated as it could not find one with same name");
                    return false;
                }
                site.SaveWebsiteConfiguration(_store.WebsiteConfigurationStoreProvider(site.StoreName));
            }

            return true;
        }

        /// <summary>
        /// Deletes only this site's website- file; any entry for the site inside Websites.xml and
        /// its per-site store are left in place.
        /// </summary>
        public void Detach(string websiteName)
        {
            var websiteConfigurationFileName = GetWebsiteConfigurationFileName(websiteName);
            lock (this)
            {
                _deploymentConfigurationStore.DeleteFile(websiteConfigurationFileName);
            }
        }

        public void Attach(WebsiteSetting websiteSetting)
        {
            lock (this)
            {
                // The file name comes from the site name, so attaching the same name again
                // overwrites the earlier file.
                var websiteSettings = new List<WebsiteSetting> { websiteSetting };
                var xDocument = websiteSettings.ToDeploymentConfigurationXDocument();
                _deploymentConfigurationStore.SaveXDocument(xDocument, GetWebsiteConfigurationFileName(websiteSetting.Name));
            }
        }

        private static string GetWebsiteConfigurationFileName(string websiteName)
        {
            // For example, the name "Foo" gives "website-Foo.xml".
            return WebsitesConfigFilePrefix + websiteName + ".xml";
        }

        /// <summary>
        /// Loop through websettings to see if any website have been changed.
        /// </summary>
        public void CheckForWebsiteChanges()
        {
            var websiteConfig = FindWebsiteConfigDiffs();

            // The timer is set with a threshold of 1000 at verbose level, so slow subscriber
            // handling shows up in the trace.
            using (new TraceTimer("Notifying all plugins took longer then 1 sec") { Threshold = 1000, TraceLevel = TraceLevel.Verbose })
            {
                OnWebsiteSettingsChecked(websiteConfig);
            }
        }


        private ICollection<WebsiteSetting> GetWebsiteSettings()
        {
            // Only the absence of Websites.xml counts here; any website- files are then ignored,
            // and an empty list is returned.
            if (!_deploymentConfigurationStore.HasFile(WebsitesConfigFile))
            {
                return CreateDefaultWebSiteSettings();
            }

            return CombineAllWebSiteConfigurationFiles();
        }

        private ICollection<WebsiteSetting> CombineAllWebSiteConfigurationFiles()
        {
            var websiteConfigurations = _deploymentConfigurationStore.GetAllFileProfiles().Where(f => f.Path.StartsWith(WebsitesConfigFilePrefix) || f.Path.Equals(WebsitesConfigFile)).ToList();
            // GetWebsiteSettings calls this only after Websites.xml has been found, so a single
            // match is that file and is read directly; with two or more matches, every file is
            // merged.
            var configs = websiteConfigurations.Count > 1
                ? websiteConfigurations.Select(f => _deploymentConfigurationStore.GetXDocument(f.Path)).ToArray().MergeToWebsiteSettings()
                : _deploymentConfigurationStore.GetXDocument(WebsitesConfigFile).ToWebsiteSettings();
            
            return configs.ToList();
        }

        private ICollection<WebsiteSetting> CreateDefaultWebSiteSettings()
        {
            // create & save websites.xml
            var websiteSettings = new List<WebsiteSetting>();
            // The empty list is written out so that later calls find Websites.xml and read it.
            var xDocument = websiteSettings.ToDeploymentConfigurationXDocument();
            _deploymentConfigurationStore.SaveXDocument(xDocument, WebsitesConfigFile);

            return websiteSettings;
        }

        private static bool ValidateLocalPath(WebsiteSetting site, IEnumerable<WebsiteSetting> websiteSettings)
        {
            // Names are compared ignoring case, as FindWebsiteConfigDiffs matches them.
            if (String.IsNullOrEmpty(site.Name) || websiteSettings.Any(k => k.Name.Equals(site.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                Trace.TraceError("Composite.WindowsAzure.WebRole.WebsiteSettings.WebsiteSettingsManager_ValidateLocalPath : FAILED. Did you specify a site.name that was already taken?");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on every check, and changesets are built for every known site even when the ETags
        /// are unchanged; Updated excludes sites with no changes and sites whose update waits for a
        /// lease.
        /// </summary>
        private WebsiteSettingsChangedEventArgs FindWebsiteConfigDiffs()
        {
            var addedWebsiteSettings = new List<WebsiteSetting>();
            var removedWebsiteSettings = new List<WebsiteSetting>();

            // The ETags are joined with no separator, in the order GetAllFileProfiles returns
            // them, so adding or removing a matching file changes this string.
            string eTagLookup = string.Join("", _deploymentConfigurationStore.GetAllFileProfiles().Where(f => f.Path.StartsWith(WebsitesConfigFilePrefix) || f.Path.Equals(WebsitesConfigFile)).Select(f => f.ETag));

            if (_lastETag == null || !_lastETag.Equals(eTagLookup))
            {
                // we don't want to trace this on first iteration since this will always exist, but we do want to add all StoreConfigs with a new website.
                if (_lastETag != null)
                    Trace.TraceInformation("ETag of DeploymentConfigurationStore was changed.");

                _lastETag = eTagLookup;
                var websites = GetWebsiteSettings();

                // A local site counts as removed when no site in the store has its name in any
                // letter case.
                foreach (var localSite in AllWebsiteSettings)
                {
                    var remoteSite = websites.FirstOrDefault(s => s.Name.Equals(localSite.Name, StringComparison.InvariantCultureIgnoreCase));

                    if (remoteSite == null)
                        removedWebsiteSettings.Add(localSite);
                }

                // Removal happens after the loop because AllWebsiteSettings is the same list being
                // enumerated.
                removedWebsiteSettings.ForEach(w => _websiteSettings.Remove(w));

                foreach (var remoteSite in websites)
                {
                    var localSite = AllWebsiteSettings.FirstOrDefault(s => s.Name.Equals(remoteSite.Name, StringComparison.InvariantCultureIgnoreCase));

                    if (localSite == null) // We simply don't log anything here - as this will execute forever. Use plugin UI to detect this.
                    {
                        // The site's ETags are loaded from its own store before it joins the list,
                        // which gives its later changesets a starting point.
                        remoteSite.LoadETags(_store.WebsiteConfigurationStoreProvider(remoteSite.StoreName));

                        // The check runs against the list as it grows in this loop, so of two new
                        // sites sharing a container name, only the first one gets added.
                        if (ValidateThatWebsiteCanBeAdded(_websiteSettings, remoteSite))
                        {
                            _websiteSettings.Add(remoteSite);
                            addedWebsiteSettings.Add(remoteSite);
                        }
                    }
                }
            }

            // Only collect changes, if not removed
            var websiteChanges = AllWebsiteSettings.Select(FindWebsiteChanges)
                .Where(c => c.IsChanged && !c.MissingRequiredUpdateLease).ToList();

            // Added and Removed are empty unless the ETag string changed.
            var result = new WebsiteSettingsChangedEventArgs
            {
                Added = addedWebsiteSettings,
                Removed = removedWebsiteSettings,
                Updated = websiteChanges
            };
            return result;
        }


        /// <summary>
        /// Both names are compared case-sensitively here, unlike the case-insensitive matching in
        /// FindWebsiteConfigDiffs.
        /// </summary>
        private bool ValidateThatWebsiteCanBeAdded(List<WebsiteSetting> websiteSettings, WebsiteSetting remoteSite)
        {
            var nameFree = !websiteSettings.Any(s => s.Name == remoteSite.Name);
            var containerNameFree = !websiteSettings.Any(s => s.StoreName == remoteSite.StoreName);

            if (!nameFree)
                Trace.TraceError("A duplicate websitename '{0}' was found in '{1}'",
                    remoteSite.Name, _deploymentConfigurationStore.StoreUri + "websites.xml");

            if (!containerNameFree)            
                Trace.TraceError("A duplicate containername '{0}' was found in '{1}'",
                    remoteSite.StoreName, _deploymentConfigurationStore.StoreUri + "websites.xml");

            return nameFree && containerNameFree;
        }

        /// <summary>
        /// Builds a changeset for one site, undoes a container rename that would clash with another
        /// site, requires a rolling-update lease when settings ask for one, and releases the
        /// changeset unless that lease was missing.
        /// </summary>
        private WebsiteSettingChangeSet FindWebsiteChanges(WebsiteSetting site)
        {
            var websiteConfigurationStore = _store.WebsiteConfigurationStoreProvider(site.StoreName);
            var changeset = site.GetChangeSet(websiteConfigurationStore);

            // For example, if site A changes its container to "c2" while site B already uses "c2",
            // A's new container name is reset to the old one.
            if (changeset.StoreName.IsChanged && AllWebsiteSettings.Any(s => s.StoreName == changeset.StoreName.New))
            {
                Trace.TraceError("Cannot update containername '{0}' in '{1}' as another site already has this container.",
                    changeset.StoreName.New, _deploymentConfigurationStore.StoreUri + "websites.xml");
                changeset.StoreName.New = changeset.StoreName.Old; // rollback
            }

            // conditionally acquiring a lease for the websitesetting if possible/needed.
            if (changeset.IsChanged &&
                   _settings != null &&
                   _settings.WebRoleManagerRollingUpdate &&
                   _settings.WebRoleManagerRollingUpdateIntervalInSeconds > 0 &&
                   websiteConfigurationStore is IStoreAccessWithLease)
            {
                // A lease is sought only when the site changed, settings exist, rolling update is
                // on, the interval is positive, and the store supports leases.
                var lockAcquired = site.TryGetRollingUpdateLease(websiteConfigurationStore as IStoreAccessWithLease, _settings.WebRoleManagerRollingUpdateIntervalInSeconds);

                // A postponed changeset comes back on the next check, so the flag is set anew.
                changeset.MissingRequiredUpdateLease = !lockAcquired;
                if (!lockAcquired)
                {
                    Trace.TraceWarning("Website '{0}' update postponed - failed to acquire an update lease.", site.Name);
                }
            }

            // A changeset postponed for lack of a lease is not released, so the same change shows
            // up again on the next check.
            if (!changeset.MissingRequiredUpdateLease)
            {
                site.ReleaseChangeSet(changeset);
            }

            return changeset;
        }

        /// <summary>
        /// Returns true when the counts differ or when a binding in either list has no == match in
        /// the other. For example, [a,a,b] against [a,b,b] has equal counts and every item matched,
        /// so it returns false.
        /// </summary>
        public bool HasBindingsChanged(List<WebsiteBinding> list1, List<WebsiteBinding> list2)
        {
            // Lost or Added bindings
            return !(list1.Count == list2.Count
                     && list1.All(bindingA => list2.Any(bindingB => bindingB == bindingA))
                     && list2.All(bindingB => list1.Any(bindingA => bindingB == bindingA)));
        }

        protected virtual void OnWebsiteSettingsChecked(WebsiteSettingsChangedEventArgs e)
        {
            // Does nothing when no handler is subscribed.
            WebsiteSettingsChecked?.Invoke(this, e);
        }

    }

}
