/*
 * Checks IisConfigurator, ServerInstaller and QuabeFen.exe by reading the XML state file named by
 * IIS_STATE_FILE, which WebServerStandIn makes new for each test object. The configurators and
 * ServerManager both work on that file. ServerInstaller must leave sites, pools and SSL bindings
 * alone until IIS management is on. The configurator must create, rebind, restart and delete sites
 * with their pools and SSL bindings. QuabeFen started from the sample files must log each setup
 * step and leave no sites.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.WebRole.ServerConfiguration.Internals;
using Composite.WindowsAzure.WebRole.Websites;
using Microsoft.Web.Administration;
using TelveTra.WebRole.ServerConfiguration;
using Xunit;

namespace Composite.WindowsAzure.Tests
{
    /// <summary>
    /// The web server stand-ins: a fresh state file per test (IIS_STATE_FILE) and the command
    /// stand-ins of stubs/tools first on the PATH, as the README's start command has them.
    /// </summary>
    internal static class WebServerStandIn
    {
        /// <summary>
        /// Found once, by walking up from the test's base directory to the first folder that holds
        /// Composite.slnx.
        /// </summary>
        public static readonly string RepositoryRoot = FindRepositoryRoot();

        public static string UseFreshState()
        {
            var tools = Path.Combine(RepositoryRoot, "stubs", "tools");
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepends the tools folder only when it is not already first, so repeated calls leave
            // PATH alone. With PATH /usr/bin, the first call gives <root>/stubs/tools:/usr/bin,
            // and later calls see that prefix and do nothing.
            if (!path.StartsWith(tools + Path.PathSeparator))
            {
                Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
            }

            // Only the name is made here. The variable is set on this process, so processes
            // started afterwards inherit it.
            var state = Path.Combine(Path.GetTempPath(), "cwa-tests", "iis-" + Guid.NewGuid().ToString("N") + ".xml");
            Environment.SetEnvironmentVariable("IIS_STATE_FILE", state);
            return state;
        }

        public static XElement Site(string state, string name)
        {
            // Loads the file on each call to see the latest writes, and gives null when no site
            // has the name.
            return XDocument.Load(state).Root.Element("sites").Elements("site").FirstOrDefault(s => (string)s.Attribute("name") == name);
        }

        private static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "Composite.slnx")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }

    public class ServerSetupTests
    {
        private readonly string _state = WebServerStandIn.UseFreshState();

        /// <summary>
        /// An HTTPS binding with a thumbprint, which gives the old site an SSL certificate binding.
        /// </summary>
        private static readonly WebsiteBinding[] SslBinding = { new WebsiteBinding { Port = 443, Hostname = "old.example", SslThumbprint = "AB01" } };

        [Fact]
        public void ServerInstallerSetsUpTheWebServerOnlyWhenManaged()
        {
            new IisConfigurator().CreateSite("old", "/tmp/old", SslBinding, "user", "secret");
            var settings = new DictionarySettings
            {
                { CompositeAzureSettings.CONFIG_SMTPSERVER_INSTALL, "true" },
                { CompositeAzureSettings.CONFIG_IIS_MANAGEIISCONFIGURATION, "false" },
                { CompositeAzureSettings.CONFIG_IIS_DELETEDEFAULTSITES, "true" },
                { CompositeAzureSettings.CONFIG_IIS_APPPOOLTIMEOUT, "45" },
            };
            // Everything in the state except features, as one string, for comparing before and
            // after.
            Func<string> webServer = () => string.Concat(XDocument.Load(_state).Root.Elements().Where(e => e.Name != "features"));
            var before = webServer();

            ServerInstaller.Configure(ServerInstallConfiguration.LoadFromServiceConfiguration(new CompositeAzureSettings(settings)));

            // With management off, only features change: the SMTP feature is added.
            Assert.Equal(before, webServer());
            Assert.Equal("SMTP-Server", (string)XDocument.Load(_state).Root.Element("features").Element("feature").Attribute("name"));

            // With management on, the sites are deleted, both pools stay with a 45 minute idle
            // timeout, and the SSL bindings are gone.
            settings[CompositeAzureSettings.CONFIG_IIS_MANAGEIISCONFIGURATION] = "true";
            ServerInstaller.Configure(ServerInstallConfiguration.LoadFromServiceConfiguration(new CompositeAzureSettings(settings)));

            using (var serverManager = new ServerManager())
            {
                Assert.Empty(serverManager.Sites);
                Assert.Equal(new[] { "DefaultAppPool", "old" }, serverManager.ApplicationPools.Select(p => p.Name));
                Assert.All(serverManager.ApplicationPools, p => Assert.Equal(TimeSpan.FromMinutes(45), p.ProcessModel.IdleTimeout));
            }
            Assert.Empty(XDocument.Load(_state).Root.Element("sslCertificates").Elements());
        }

        [Fact]
        public void SitesAreCreatedReboundRestartedAndDeleted()
        {
            var iis = new IisConfigurator();
            iis.CreateSite("site", "/tmp/www/site", new[]
            {
                new WebsiteBinding { Port = 80, Hostname = "a.example" },
                new WebsiteBinding { Port = 443, Hostname = "a.example", SslThumbprint = "0A1B", UseServerNameIndication = true }
            }, "user", "secret");
            iis.CreateSite("nopassword", "/tmp/www/nopassword", new WebsiteBinding[0], "user", null);

            var site = WebServerStandIn.Site(_state, "site");
            Assert.Equal("/tmp/www/site", (string)site.Attribute("physicalPath"));
            // The HTTP binding has no hash or flags, so its two empty fields leave two trailing
            // spaces; the SNI binding shows Sni.
            Assert.Equal(new[] { "http *:80:a.example  ", "https *:443:a.example 0A1B Sni" }, Bindings(site));
            var pool = XDocument.Load(_state).Root.Element("applicationPools").Elements("add").Single(p => (string)p.Attribute("name") == (string)site.Attribute("applicationPool"));
            Func<string, string[]> identity = name => new[] { "identityType", "userName", "password" }
                .Select(a => (string)XDocument.Load(_state).Root.Element("applicationPools").Elements("add").Single(p => (string)p.Attribute("name") == name).Attribute(a)).ToArray();
            // The site's pool runs as the given user with the given password.
            Assert.Equal(new[] { "SpecificUser", "user", "secret" }, identity((string)site.Attribute("applicationPool")));
            // A pool under an account with no password does not start, so it keeps its default identity.
            Assert.Equal(new[] { "ApplicationPoolIdentity", null, null }, identity("nopassword"));
            // Takes the first two attributes of the first sslcert element in file order: host and
            // port, then the certificate hash.
            Assert.Equal("hostnameport=a.example:443 certhash=0A1B", string.Join(" ", XDocument.Load(_state).Root.Element("sslCertificates").Element("sslcert").Attributes().Take(2).Select(a => a.Name + "=" + a.Value)));

            // One binding replaces both; without SNI its flags field is empty, hence the trailing
            // space.
            iis.UpdateBindings("site", new[] { new WebsiteBinding { Port = 8443, Hostname = "b.example", SslThumbprint = "0C" } });
            Assert.Equal(new[] { "https *:8443:b.example 0C " }, Bindings(WebServerStandIn.Site(_state, "site")));

            using (var serverManager = new ServerManager())
            {
                // The site is stopped through ServerManager, so RestartSite has a stopped site to
                // start.
                serverManager.Sites["site"].Stop();
            }
            iis.RestartSite("site");
            Assert.Equal("Started", (string)WebServerStandIn.Site(_state, "site").Attribute("state"));

            iis.DeleteSite("site");
            Assert.Null(WebServerStandIn.Site(_state, "site"));
            // Restarting a site that was deleted throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => iis.RestartSite("site"));
        }

        [Fact]
        public void QuabeFenSetsUpTheServerAndLogsIt()
        {
            new IisConfigurator().CreateSite("old", "/tmp/old", SslBinding, "user", "secret");
            var storage = new TestStorage();
            var sample = Path.Combine(WebServerStandIn.RepositoryRoot, "QuabeFen");
            var environment = XDocument.Load(Path.Combine(sample, "Environment.sample.xml"));
            // Each sample setting keeps its value, except the two paths, which point at the test's
            // folders, and every name starting with WebRole., which becomes true.
            foreach (var setting in environment.Root.Elements("add"))
            {
                var name = (string)setting.Attribute("name");
                setting.SetAttributeValue("value", name == "Environment.WebsitesPath" ? storage.Folder("www").FullName
                    : name == "Environment.RootPath" ? storage.Folder("root").FullName
                    : name.StartsWith("WebRole.") ? "true" : (string)setting.Attribute("value"));
            }
            var role = XDocument.Load(Path.Combine(sample, "ServiceConfiguration.sample.xml"));
            role.Descendants().Single(e => (string)e.Attribute("name") == CompositeAzureSettings.CONFIG_BLOB_CONTAINERNAME).SetAttributeValue("value", storage.ContainerName);
            var environmentFile = Path.Combine(storage.Root.FullName, "Environment.xml");
            var roleFile = Path.Combine(storage.Root.FullName, "ServiceConfiguration.xml");
            environment.Save(environmentFile);
            role.Save(roleFile);

            var output = new StringBuilder();
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuabeFen.exe"), environmentFile, roleFile))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all has Mono map path case and separators for the child process.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                // Output lines come on another thread, so appending and Log share the lock on the
                // builder.
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                var deadline = DateTime.Now.AddSeconds(60);
                // Polls every 100 ms until the start message appears, the process ends, or 60
                // seconds pass.
                while (!Log(output).Contains("OnStart Server Initialized") && !process.HasExited && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
                // Two lines go to the process's input, and it then has 30 seconds to exit before
                // it is killed; the log is checked either way.
                process.StandardInput.WriteLine();
                process.StandardInput.WriteLine();
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }
            }

            var log = Log(output);
            // The log must show the SMTP install, a one-hour idle timeout, both site deletions and
            // the SSL binding removal, and the state must end with no sites.
            Assert.Contains("SmtpServerConfigurator: SMTP server installed", log);
            Assert.Contains("IisConfigurator: application pool idle timeout set to 01:00:00", log);
            Assert.Contains("IisConfigurator: deleted sites: 'Default Web Site', 'old'", log);
            Assert.Contains("IisConfigurator: deleted SSL certificate binding 0.0.0.0:443", log);
            Assert.Empty(XDocument.Load(_state).Root.Element("sites").Elements());
        }

        private static string[] Bindings(XElement site)
        {
            // For each binding, joins protocol, binding information, certificate hash and SSL
            // flags with spaces. A missing attribute casts to null and joins as an empty field.
            return site.Elements("binding").Select(b => string.Join(" ", new[] { "protocol", "bindingInformation", "certificateHash", "sslFlags" }.Select(a => (string)b.Attribute(a)))).ToArray();
        }

        private static string Log(StringBuilder output)
        {
            // Takes the same lock as the output handler, so the text is never read while a line is
            // being appended.
            lock (output)
            {
                return output.ToString();
            }
        }
    }
}
