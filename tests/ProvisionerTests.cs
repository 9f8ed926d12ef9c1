/*
 * Runs CompositeWebRole instances with in-memory settings against development storage, then checks
 * the local folders, the web server state file and the store. Tests seed a site's files, its
 * configuration XML and the deployment's Websites.xml list, and start one or two instances. They
 * then change the store's XML and call CheckForWebsiteChanges directly instead of waiting for the
 * role's own poll. WaitFor covers effects that arrive later, such as up-syncs of local edits.
 * Dispose stops every started role; one test instead runs QuabeFen.exe as a child process and
 * waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.QuabeFen;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.UpSync;
using Composite.WindowsAzure.WebRole;
using Composite.WindowsAzure.WebRole.Websites;
using Microsoft.WindowsAzure.Storage;
using Xunit;

namespace Composite.WindowsAzure.Tests
{
    /// <summary>
    /// The provisioner plug-in through the role as QuabeFen starts it, against Azurite and the web
    /// server stand-in.
    /// </summary>
    public class ProvisionerTests : IDisposable
    {
        private readonly TestStorage _storage = new TestStorage();
        /// <summary>
        /// Puts the command tools first on PATH and gives this test its own web server state file,
        /// which Site reads back.
        /// </summary>
        private readonly string _webServer = WebServerStandIn.UseFreshState();
        private readonly AzureStorageStore _store;
        /// <summary>
        /// Every site store name in a test derives from this one; the eight-site test appends each
        /// site's name to it.
        /// </summary>
        private readonly string _siteStore = TestStorage.UniqueName("site");
        /// <summary>
        /// Every started role is kept here so that Dispose calls OnStop on it, also when an
        /// assertion fails first.
        /// </summary>
        private readonly List<CompositeWebRole> _roles = new List<CompositeWebRole>();

        public ProvisionerTests()
        {
            _store = _storage.CreateStore();
        }

        public void Dispose()
        {
            _roles.ForEach(r => r.OnStop());
        }

        /// <summary>
        /// Seeds one site named site. It gets five files, among them a cache file and a console
        /// access file set to disabled, plus a configuration with the given Runtime element and
        /// bindings, and a Websites.xml listing only this site. Store paths use backslashes; the
        /// local copies are checked with Path.Combine.
        /// </summary>
        private void SeedSite(string runtime, string bindings = "<Binding hostname=\"site.example\" port=\"80\"/>")
        {
            var website = _store.WebsiteStoreProvider(_siteStore);
            Upload(website, "index.html", "hello");
            Upload(website, "old.txt", "old");
            Upload(website, "css\\site.css", "body{}");
            Upload(website, "App_Data\\Composite\\Cache\\x.bin", "cache");
            Upload(website, "App_Data\\Composite\\Configuration\\C1ConsoleAccess.xml", "<ConsoleAccess enabled=\"false\"/>");
            WriteConfiguration("<Configuration>" + runtime + "<Bindings>" + bindings + "</Bindings></Configuration>");
            WriteWebsites("<Websites><Website name=\"site\" storename=\"" + _siteStore + "\"/></Websites>");
        }

        private void WriteConfiguration(string xml, string storeName = null)
        {
            _store.WebsiteConfigurationStoreProvider(storeName ?? _siteStore).SaveXDocument(XDocument.Parse(xml), WebsiteSetting.WEBSITE_CONFIGFILE);
        }

        private void WriteWebsites(string xml)
        {
            _store.DeploymentConfigurationStoreProvider().SaveXDocument(XDocument.Parse(xml), "Websites.xml");
        }

        /// <summary>
        /// UploadFile gets a function that makes a new stream over the UTF-8 bytes, not an already
        /// open stream.
        /// </summary>
        private static void Upload(IStoreAccess access, string path, string text)
        {
            access.UploadFile(path, () => new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Starts an instance with its own id and folders, as QuabeFen does; returns its website
        /// list controller, which the role polls.
        /// </summary>
        private WebsiteSettingsController StartInstance(string instanceId, bool lowest, out string siteFolder)
        {
            // Each instance id gets its own www and root folders, so two instances in one process
            // do not share local files. The instance count is 2 here whether one or two instances
            // are started.
            var settings = new DictionarySettings
            {
                { "Environment.RoleInstanceId", instanceId },
                { "Environment.IsThisTheLowestInstance", lowest.ToString() },
                { "Environment.NumberOfInstances", "2" },
                { "Environment.DeploymentId", "TestDeployment" },
                { "Environment.WebsitesPath", _storage.Folder(instanceId + "-www").FullName },
                { "Environment.RootPath", _storage.Folder(instanceId + "-root").FullName },
                { CompositeAzureSettings.CONFIG_IIS_MANAGEIISCONFIGURATION, "false" },
            };
            foreach (var setting in _storage.Settings) settings.Add(setting.Key, setting.Value);

            // The role gets the dictionary directly and a ServiceRoleEnvironment over the same
            // dictionary, instead of reading through RoleEnvironment.
            var role = new CompositeWebRole(settings, new ServiceRoleEnvironment(settings));
            _roles.Add(role);
            // The tests check local files and the web server right after this returns, with no
            // waiting, so the first down-sync and site setup finish within OnStart.
            role.OnStart();

            // The folder is the websites path plus the site name, so it fits only sites named
            // site.
            siteFolder = Path.Combine(_storage.Folder(instanceId + "-www").FullName, "site");
            // DependencyResolver is static, so the controller is taken right after this OnStart.
            // The tests use it to check changes on the instance just started.
            return CompositeWebRole.DependencyResolver.GetService<WebsiteSettingsController>();
        }

        /// <summary>
        /// Each pass checks the condition, runs poll and sleeps half a second, for at most 40
        /// seconds. The last check is made inside the assertion, so a timeout fails the test. A
        /// condition that is already true returns at once, without calling poll.
        /// </summary>
        private static void WaitFor(Func<bool> condition, Action poll = null)
        {
            var until = DateTime.Now.AddSeconds(40);
            while (!condition() && DateTime.Now < until)
            {
                poll?.Invoke();
                Thread.Sleep(500);
            }
            Assert.True(condition());
        }

        private static bool IsUpSyncing(string folder)
        {
            // Keys start with the local folder followed by ' -> ', so the folder /x/site does not
            // match a key for /x/site2.
            return UpSyncController.GetQueueLengths().Keys.Any(k => k.StartsWith(folder + " -> "));
        }

        [Fact]
        public void AddedSiteIsSyncedServedAndReported()
        {
            SeedSite("<Runtime writeback=\"false\" websiteType=\"composite-c1\"/>");

            string folder;
            StartInstance("Test_IN_0", true, out folder);

            // The files are there without waiting, but the file under App_Data\Composite\Cache is
            // not copied down.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "index.html")));
            Assert.True(File.Exists(Path.Combine(folder, "css", "site.css")));
            Assert.False(File.Exists(Path.Combine(folder, "App_Data", "Composite", "Cache", "x.bin")));

            var site = WebServerStandIn.Site(_webServer, "site");
            // The site points at the local folder, and hostname site.example with port 80 becomes
            // the binding information *:80:site.example.
            Assert.Equal(folder, (string)site.Attribute("physicalPath"));
            Assert.Equal("*:80:site.example", (string)site.Element("binding").Attribute("bindingInformation"));

            var statusStore = _store.WebsiteStatusProvider(_siteStore);
            // The status store holds exactly one file, its path includes the instance id, and its
            // root says running.
            var statusFile = statusStore.GetAllFileProfiles().Single().Path;
            Assert.Contains("Test_IN_0", statusFile);
            Assert.Equal("running", (string)statusStore.GetXDocument(statusFile).Root.Attribute("status"));
        }

        [Fact]
        public void SitesAddedInOneCheckAreAllInTheWebServer()
        {
            // Enough sites that some of their down-syncs end together.
            var names = Enumerable.Range(0, 8).Select(i => "site" + i).ToArray();
            foreach (var name in names)
            {
                Upload(_store.WebsiteStoreProvider(_siteStore + name), "index.html", name);
                WriteConfiguration("<Configuration><Runtime writeback=\"false\" websiteType=\"plain\"/><Bindings><Binding hostname=\""
                    + name + ".example\" port=\"80\"/></Bindings></Configuration>", _siteStore + name);
            }
            WriteWebsites("<Websites>" + string.Concat(names.Select(n => "<Website name=\"" + n + "\" storename=\"" + _siteStore + n + "\"/>")) + "</Websites>");

            string folder;
            StartInstance("Test_IN_0", true, out folder);

            // All eight sites are in the web server after one start, with no further check.
            Assert.All(names, name => Assert.NotNull(WebServerStandIn.Site(_webServer, name)));
        }

        [Fact]
        public void ReplacedManagerHandsEachChangeToThePluginsOnce()
        {
            SeedSite("<Runtime writeback=\"false\" websiteType=\"plain\"/>");
            string folder;
            var controller = StartInstance("Test_IN_0", true, out folder);

            // As the role's health check does after a breakdown: the old manager stops, a new one
            // from the resolver starts.
            _roles.Single().OnStop();
            CompositeWebRole.DependencyResolver.WebRoleManager.InitializeManager();

            // A second handler would delete the site twice, and the second delete throws.
            WriteWebsites("<Websites/>");
            // The check runs on the controller taken before the manager was replaced; the site
            // must be gone and no delete may throw.
            controller.CheckForWebsiteChanges();
            Assert.Null(WebServerStandIn.Site(_webServer, "site"));
        }

        [Fact]
        public void LocalEditsReachTheStoreAndTheOtherInstance()
        {
            SeedSite("<Runtime writeback=\"true\" websiteType=\"plain\"/>");
            string writer, reader;
            StartInstance("Test_IN_0", true, out writer);
            var readerController = StartInstance("Test_IN_1", false, out reader);

            // One of each change: an edit, a new file, a rename and a delete.
            File.WriteAllText(Path.Combine(writer, "index.html"), "edited");
            File.WriteAllText(Path.Combine(writer, "new.txt"), "new");
            File.Move(Path.Combine(writer, "css", "site.css"), Path.Combine(writer, "css", "renamed.css"));
            File.Delete(Path.Combine(writer, "old.txt"));

            var website = _store.WebsiteStoreProvider(_siteStore);
            // The writer's changes reach the store without any call from the test.
            WaitFor(() => website.HasFile("new.txt") && website.HasFile("css\\renamed.css") && !website.HasFile("css\\site.css")
                && !website.HasFile("old.txt") && website.GetFileContentAsync("index.html").Result == "edited");

            // The reader checks for website changes every half second while waiting, until its
            // folder shows the same four changes.
            WaitFor(() => File.Exists(Path.Combine(reader, "new.txt")) && File.Exists(Path.Combine(reader, "css", "renamed.css"))
                    && !File.Exists(Path.Combine(reader, "css", "site.css")) && !File.Exists(Path.Combine(reader, "old.txt"))
                    && File.ReadAllText(Path.Combine(reader, "index.html")) == "edited",
                readerController.CheckForWebsiteChanges);
        }

        [Fact]
        public void SitesOwnSlidingWindowRuleHoldsItsUploads()
        {
            SeedSite("<Runtime writeback=\"true\" websiteType=\"plain\"/>");
            var website = _store.WebsiteStoreProvider(_siteStore);
            // The rule file sits in the site's own store, so it comes down with the site. It
            // matches held\* with one-hour ISO 8601 durations in up mode.
            Upload(website, "App_Data\\CWAW\\DamperRules.xml", "<DamperRules><SlidingWindowSyncDamperRule filePattern='held\\*' "
                + "maxAgeBeforeUpdate='PT1H' coolDownPeriod='PT1H' mode='up'/></DamperRules>");
            string folder;
            StartInstance("Test_IN_0", true, out folder);

            Directory.CreateDirectory(Path.Combine(folder, "held"));
            File.WriteAllText(Path.Combine(folder, "held", "a.txt"), "held");
            File.WriteAllText(Path.Combine(folder, "new.txt"), "new");

            // Both files are written together, so once new.txt is in the store, the held file must
            // still be missing.
            WaitFor(() => website.HasFile("new.txt"));
            Assert.False(website.HasFile("held\\a.txt"));
        }

        [Fact]
        public void QuabeFenEndsWhenTheRolesRunFails()
        {
            WriteWebsites("<Websites/>");
            var settings = new DictionarySettings
            {
                { "Environment.RoleInstanceId", "Test_IN_0" },
                { "Environment.WebsitesPath", _storage.Folder("www").FullName },
                { "Environment.RootPath", _storage.Folder("root").FullName },
                { CompositeAzureSettings.CONFIG_IIS_MANAGEIISCONFIGURATION, "false" },
                { CompositeAzureSettings.WEBROLE_MANAGER_SLEEP_TIMER, "1000" },
            };
            foreach (var setting in _storage.Settings) settings.Add(setting.Key, setting.Value);
            var file = Path.Combine(_storage.Root.FullName, "environment.xml");
            // The settings are written as add elements with name and value under Settings, the
            // file QuabeFen.exe is given as its argument.
            new XElement("Settings", settings.Select(s => new XElement("add", new XAttribute("name", s.Key), new XAttribute("value", s.Value)))).Save(file);

            // Input at its end, as when QuabeFen runs unattended.
            var start = new ProcessStartInfo("mono", "QuabeFen.exe " + file) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                var ready = new ManualResetEventSlim();
                // Output lines arrive on another thread; the event is set on the first line
                // containing Ready....
                process.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("Ready...")) ready.Set(); };
                process.BeginOutputReadLine();
                process.StandardInput.Close();
                Assert.True(ready.Wait(TimeSpan.FromSeconds(40)));

                // The loop dies without its container, and so does the manager built in its place.
                CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(_storage.ContainerName).Delete();
                // Waits up to a minute for the exit, and kills the process before the assertion so
                // a failing test leaves none running.
                var exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited);
            }
        }

        [Fact]
        public void ConfigurationChangesReachTheWebServerAndTheUpSync()
        {
            SeedSite("<Runtime writeback=\"true\" websiteType=\"plain\"/>");
            string folder;
            var controller = StartInstance("Test_IN_0", true, out folder);
            // With writeback on, the site's folder has an up-sync queue.
            Assert.True(IsUpSyncing(folder));

            // The new configuration keeps the old binding, adds one on port 8080 and turns
            // writeback off.
            WriteConfiguration("<Configuration><Runtime writeback=\"false\" websiteType=\"plain\"/><Bindings>"
                + "<Binding hostname=\"site.example\" port=\"80\"/><Binding hostname=\"new.example\" port=\"8080\"/></Bindings></Configuration>");
            controller.CheckForWebsiteChanges();

            var bindings = WebServerStandIn.Site(_webServer, "site").Elements("binding").Select(b => (string)b.Attribute("bindingInformation"));
            // Both bindings appear in configuration order, and the up-sync queue is gone.
            Assert.Equal(new[] { "*:80:site.example", "*:8080:new.example" }, bindings);
            Assert.False(IsUpSyncing(folder));
        }

        [Fact]
        public void AdminConsoleIsOnOnlyOnTheLowestInstance()
        {
            SeedSite("<Runtime writeback=\"true\" websiteType=\"composite-c1\"/>");
            string lowest, other;
            StartInstance("Test_IN_0", true, out lowest);
            StartInstance("Test_IN_1", false, out other);

            // The console access file was seeded as false; it turns true on the lowest instance
            // and stays false on the other.
            Func<string, string> enabled = folder => (string)XDocument.Load(Path.Combine(folder, "App_Data", "Composite", "Configuration", "C1ConsoleAccess.xml")).Root.Attribute("enabled");
            Assert.Equal("true", enabled(lowest));
            Assert.Equal("false", enabled(other));
        }

        [Fact]
        public void RemovedSiteLosesItsWebServerSiteAndUpSync()
        {
            SeedSite("<Runtime writeback=\"true\" websiteType=\"plain\"/>");
            string folder;
            var controller = StartInstance("Test_IN_0", true, out folder);
            Assert.NotNull(WebServerStandIn.Site(_webServer, "site"));

            WriteWebsites("<Websites/>");
            // An empty list removes the site from the web server and ends its up-sync.
            controller.CheckForWebsiteChanges();

            Assert.Null(WebServerStandIn.Site(_webServer, "site"));
            Assert.False(IsUpSyncing(folder));
        }
    }
}
