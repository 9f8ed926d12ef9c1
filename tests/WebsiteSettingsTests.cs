/*
 * Tests that a WebsiteSettingsController follows a Websites.xml list and each site's own
 * configuration store, reporting added, removed and updated sites on every check pass. Each test
 * builds a controller through Watch, writes blobs through a second store over the same test
 * storage, then runs passes and inspects the WebsiteSettingsChecked arguments. Site stores come
 * from NewSiteStore, and the site list comes from WriteWebsitesXml. WebsiteSetting is also tested
 * on its own, covering change sets, tracing and plain XML parsing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.WebRole.Websites;
using Xunit;

namespace Composite.WindowsAzure.Tests
{
    public class WebsiteSettingsTests
    {
        /// <summary>
        /// Storage settings and container names come from here; Watch and NewSiteStore both draw on
        /// it.
        /// </summary>
        private readonly TestStorage _storage = new TestStorage();
        /// <summary>
        /// The store the tests write through, separate from each controller's own store, so a
        /// change only reaches a controller through storage.
        /// </summary>
        private readonly AzureStorageStore _store;

        public WebsiteSettingsTests()
        {
            // Creating the shared container first lets WriteWebsitesXml save Websites.xml before
            // any controller has run.
            _store = _storage.CreateStore();
            _store.CreateContainer(_storage.ContainerName);
        }

        /// <summary>
        /// A controller as the role builds it; each call of the returned check runs one pass and
        /// gives what WebsiteSettingsChecked reported.
        /// </summary>
        private System.Func<WebsiteSettingsChangedEventArgs> Watch(out WebsiteSettingsController controller)
        {
            // The settings are wrapped when Watch is called, so a setting such as the
            // rolling-update flag must be set before this.
            var c = new WebsiteSettingsController(_storage.CreateStore(), new CompositeAzureSettings(_storage.Settings));
            WebsiteSettingsChangedEventArgs last = null;
            // The check returns whatever the handler last stored, which is null until the event
            // has fired once.
            c.WebsiteSettingsChecked += (s, e) => last = e;
            controller = c;
            return () => { c.CheckForWebsiteChanges(); return last; };
        }

        /// <summary>
        /// Gives each site its own uniquely named container, so sites within a test never share a
        /// configuration store.
        /// </summary>
        private string NewSiteStore(string config)
        {
            var storeName = TestStorage.UniqueName("site");
            _store.CreateContainer(storeName);
            _store.WebsiteConfigurationStoreProvider(storeName).SaveXDocument(XDocument.Parse(config), WebsiteSetting.WEBSITE_CONFIGFILE);
            return storeName;
        }

        /// <summary>
        /// Sets writeback true and one binding with no port, and leaves downSyncMode out; the tests
        /// later read these back as the Old values, with Mirror as the down-sync default.
        /// </summary>
        private const string Config = "<Configuration><Runtime writeback=\"true\"/><Bindings><Binding hostname=\"a.example\"/></Bindings></Configuration>";

        private void WriteWebsitesXml(params WebsiteSetting[] sites)
        {
            // With no arguments this writes a list of no sites, which a later pass reports as
            // removing every listed site.
            _store.DeploymentConfigurationStoreProvider().SaveXDocument(sites.ToDeploymentConfigurationXDocument(), "Websites.xml");
        }

        private static string[] Names(IEnumerable<WebsiteSetting> sites) => sites.Select(s => s.Name).ToArray();

        /// <summary>
        /// The argument must not be null, so the first pass must already raise the event, as the
        /// first test shows on an empty deployment.
        /// </summary>
        private static void AssertNothing(WebsiteSettingsChangedEventArgs e) => Assert.False(e.Changed);

        [Fact]
        public void WebsiteListReportsAddedAndRemovedSites()
        {
            var check = Watch(out var controller);
            // An empty deployment yields a pass with no change.
            AssertNothing(check());

            var storeA = NewSiteStore(Config);
            WriteWebsitesXml(new WebsiteSetting("a", storeA));
            Assert.Equal(new[] { "a" }, Names(check().Added));
            // A second pass over an unchanged list reports nothing, so each addition is reported
            // once.
            AssertNothing(check());

            var storeB = NewSiteStore(Config);
            // A site added through the controller is reported on the next pass, just like one
            // listed in Websites.xml.
            Assert.True(controller.Add(new WebsiteSetting("b", storeB)));
            Assert.Equal(new[] { "b" }, Names(check().Added));

            // Update refuses a name the controller does not hold.
            Assert.False(controller.Update(new WebsiteSetting("unknown", storeB)));
            var b = new WebsiteSetting("b", storeB);
            b.Bindings.Add(new WebsiteBinding { Hostname = "b.example", Port = 80 });
            Assert.True(controller.Update(b));
            var updated = check().Updated.Single();
            Assert.Equal("b", updated.WebsiteName);
            Assert.Equal("b.example", updated.Bindings.Added.Single().Hostname);

            // Detaching is reported as a removal on the next pass.
            controller.Detach("b");
            Assert.Equal(new[] { "b" }, Names(check().Removed));

            WriteWebsitesXml();
            Assert.Equal(new[] { "a" }, Names(check().Removed));
            Assert.Empty(controller.AllWebsiteSettings);
        }

        [Fact]
        public void SecondSiteWithNameOrStoreNameInUseIsRefused()
        {
            var check = Watch(out var controller);
            var storeA = NewSiteStore(Config);
            WriteWebsitesXml(new WebsiteSetting("a", storeA));
            check();

            // Add is refused when the name is already in use, even though the store name is new.
            Assert.False(controller.Add(new WebsiteSetting("a", NewSiteStore(Config))));
            // Attaching a new name with a store name already in use changes nothing, as the next
            // pass and the list show.
            controller.Attach(new WebsiteSetting("other", storeA));
            AssertNothing(check());
            Assert.Equal(new[] { "a" }, Names(controller.AllWebsiteSettings));
        }

        [Fact]
        public void RewrittenConfigurationIsReportedWithOldAndNewValues()
        {
            var check = Watch(out var controller);
            var storeA = NewSiteStore(Config);
            WriteWebsitesXml(new WebsiteSetting("a", storeA));
            var site = check().Added.Single();
            var configStore = _store.WebsiteConfigurationStoreProvider(storeA);
            // Loads the current configuration into the same instance the Added list returned.
            site.LoadWebsiteConfiguration(configStore);

            // Changes writeback, type, down-sync mode and the binding at once, so every Old/New
            // pair below differs.
            configStore.SaveXDocument(XDocument.Parse("<Configuration><Runtime writeback=\"false\" websiteType=\"other\" downSyncMode=\"Copy\"/><Bindings><Binding hostname=\"new.example\" port=\"8080\"/></Bindings></Configuration>"), WebsiteSetting.WEBSITE_CONFIGFILE);
            var change = check().Updated.Single();
            Assert.Equal("a", change.WebsiteName);
            Assert.Equal("a.example", change.Bindings.Removed.Single().Hostname);
            Assert.Equal(8080, change.Bindings.Added.Single().Port);
            Assert.True(change.WriteBackToStore.Old);
            Assert.False(change.WriteBackToStore.New);
            Assert.Equal(WebsiteSetting.DownSyncModes.Mirror, change.DownSyncMode.Old);
            Assert.Equal(WebsiteSetting.DownSyncModes.Copy, change.DownSyncMode.New);
            Assert.Equal("other", change.WebsiteType.New);

            // The reported instance itself now holds the new values, so the controller updates it
            // in place.
            Assert.False(site.WriteBackToStore);
            Assert.Equal(WebsiteSetting.DownSyncModes.Copy, site.DownSyncMode);
            Assert.Equal("other", site.WebsiteType);
            Assert.Equal("new.example", site.Bindings.Single().Hostname);
            AssertNothing(check());
        }

        [Fact]
        public void ChangeSetStaysActiveUntilReleasedAndTracesNoPassword()
        {
            var storeA = NewSiteStore(Config.Replace("</Configuration>", "<Ftp password=\"ftp-secret\"/></Configuration>"));
            var configStore = _store.WebsiteConfigurationStoreProvider(storeA);
            var log = new System.IO.StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(log);
            // The listener is attached only around the constructor, so the log holds just what
            // that construction traced.
            System.Diagnostics.Trace.Listeners.Add(listener);
            var site = new WebsiteSetting("a", storeA, configStore);
            System.Diagnostics.Trace.Listeners.Remove(listener);
            Assert.Equal("ftp-secret", site.Ftp.Password);
            Assert.Contains("a.example", log.ToString());
            Assert.DoesNotContain("ftp-secret", log.ToString());

            configStore.SaveXDocument(XDocument.Parse(Config.Replace("a.example", "b.example")), WebsiteSetting.WEBSITE_CONFIGFILE);
            Assert.True(site.IsChanged(configStore));
            var changeSet = site.GetChangeSet(configStore);
            Assert.True(changeSet.IsChanged);
            // Until it is released, repeated requests return the same change set instance.
            Assert.Same(changeSet, site.GetChangeSet(configStore));
            // Releasing the change set applies it, so the site then shows b.example and no longer
            // differs from its store.
            site.ReleaseChangeSet(changeSet);
            Assert.Equal("b.example", site.Bindings.Single().Hostname);
            Assert.False(site.IsChanged(configStore));

            var plain = new WebsiteSetting();
            // Parses the configuration with no store involved.
            plain.FromXDocument(XDocument.Parse(Config));
            Assert.Equal("a.example", plain.Bindings.Single().Hostname);
        }

        [Fact]
        public void TouchedLastSynchronizedIsReportedOnce()
        {
            var check = Watch(out var controller);
            var storeA = NewSiteStore(Config);
            WriteWebsitesXml(new WebsiteSetting("a", storeA));
            check();

            // Touching only the last-synchronized file is reported as a file-touched trigger,
            // while the configuration trigger stays unchanged.
            _store.WebsiteConfigurationStoreProvider(storeA).Touch(WebsiteSetting.LAST_SYNCHRONIZED_FILE, true).Wait();
            var change = check().Updated.Single();
            Assert.Equal("a", change.WebsiteName);
            Assert.True(change.Triggers.Keys.OfType<WebsiteFileTouchedTrigger>().Single().State.IsChanged);
            Assert.False(change.Triggers.Keys.OfType<WebsiteConfigurationChangeTrigger>().Single().State.IsChanged);
            AssertNothing(check());
        }

        [Fact]
        public void RollingUpdateLetsOnlyTheLeaseHolderReport()
        {
            // Set before both controllers are built.
            _storage.Settings[CompositeAzureSettings.WEBROLE_MANAGER_ROLLING_UPDATE] = "true";
            var first = Watch(out _);
            var second = Watch(out _);
            var storeA = NewSiteStore(Config);
            WriteWebsitesXml(new WebsiteSetting("a", storeA));
            first();
            second();

            // The cast gives access to GetBlobReference, which is needed below to break the lease
            // on the lock blob.
            var configStore = (AzureBlobStoreAccess)_store.WebsiteConfigurationStoreProvider(storeA);
            configStore.Touch(WebsiteSetting.LAST_SYNCHRONIZED_FILE, true).Wait();
            Assert.Single(first().Updated);
            // The first controller took the lease on the update lock, so the second reports no
            // update yet.
            Assert.Empty(second().Updated);

            // Once the lease is gone, the postponed change is reported.
            configStore.GetBlobReference(WebsiteSetting.UPDATE_LOCK_FILE).BreakLease(System.TimeSpan.Zero);
            Assert.Single(second().Updated);
        }
    }
}
