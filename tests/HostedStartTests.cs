/*
 * Runs the role through RoleEnvironment as the fabric would. Each test fills _storage.Settings,
 * calls Host to write a ServiceConfiguration file and the ROLE_ variables, and only then builds
 * the objects under test, so they read that file. Blob checks use development storage, in the
 * container named by the deployment id. The diagnostics test puts a certificate into the machine
 * store and removes it again, with the role's trace listeners, in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.WebRole;
using Composite.WindowsAzure.WebRole.ServerConfiguration.Internals;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage;
using Xunit;

namespace Composite.WindowsAzure.Tests
{
    /// <summary>
    /// The role as the cloud fabric runs it: the parameterless constructor, with settings and
    /// instance facts from the stand-in RoleEnvironment, which reads a ServiceConfiguration file.
    /// </summary>
    public class HostedStartTests
    {
        private readonly TestStorage _storage = new TestStorage();

        /// <summary>
        /// Every test starts with these two entries, and a test can overwrite them before calling
        /// Host, which writes whatever the dictionary holds at that moment. Read as milliseconds,
        /// like the 5000 default checked below, 600000 is ten minutes.
        /// </summary>
        public HostedStartTests()
        {
            _storage.Settings[CompositeAzureSettings.CONFIG_IIS_MANAGEIISCONFIGURATION] = "false";
            _storage.Settings[CompositeAzureSettings.WEBROLE_MANAGER_SLEEP_TIMER] = "600000";
        }

        [Fact]
        public void RoleStartsFromTheServiceConfigurationAndPollsTheStore()
        {
            // Host comes before the role is built, since the parameterless constructor reads
            // through RoleEnvironment, which must already point at this test's file.
            Host();
            var role = new CompositeWebRole();
            role.OnStart();
            role.OnStop();

            // The container is the one Host set as ROLE_DEPLOYMENT_ID, so this blob was written by
            // this test's role between OnStart and OnStop.
            var blob = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient()
                .GetContainerReference(_storage.ContainerName).GetBlockBlobReference("Configuration/Websites.xml");
            Assert.True(blob.Exists());

            // A name the fabric did not know is not asked for again, even once the file has it.
            var provider = new AzureServiceConfigurationSettingsProvider();
            string value;
            Assert.False(provider.TryGetSetting("Later.Setting", out value));
            _storage.Settings["Later.Setting"] = "later";
            Host();
            Assert.False(provider.TryGetSetting("Later.Setting", out value));
            // A new provider finds the name, so the file has it after the second Host, and the
            // false on the line before comes from the first provider instance.
            Assert.True(new AzureServiceConfigurationSettingsProvider().TryGetSetting("Later.Setting", out value));
        }

        [Fact]
        public void StatusCheckIsBusyUntilRunHasMadeItsFirstHealthCheck()
        {
            Host();
            var role = new CompositeWebRole();
            role.OnStart();
            var answers = new List<bool>();
            // The handler runs on whatever thread raises StatusCheck while the test thread reads
            // the list, so both sides lock it. It is attached before Run starts, so the first
            // answer recorded comes from before Run's first health check.
            RoleEnvironment.StatusCheck += (sender, e) => { lock (answers) answers.Add(e.IsBusy); };

            new Thread(role.Run) { IsBackground = true }.Start();

            Assert.True(SpinWait.SpinUntil(() => { lock (answers) return answers.Contains(false); }, TimeSpan.FromSeconds(30)));
            Assert.True(answers[0]);
        }

        [Fact]
        public void LowestInstanceAndNumberOfInstancesComeFromTheFabric()
        {
            // The same object is asked again after the second Host, so its properties are read
            // from RoleEnvironment when accessed rather than fixed when it is built.
            var environment = new CompositeRoleEnvironment();

            Host(instances: 3, instance: 0);
            Assert.True(environment.IsThisTheLowestInstance);
            Assert.Equal(3, environment.NumberOfInstances);

            Host(instances: 3, instance: 2);
            Assert.False(environment.IsThisTheLowestInstance);
        }

        [Fact]
        public void DiagnosticsGetTheDecryptedConnectionStringTheDefaultConfigurationAndTheTraceLines()
        {
            const string diagnosticsConnectionString = "UseDevelopmentStorage=true;DevelopmentStorageProxyUri=http://127.0.0.1";
            var certificate = AddCertificateToMachineStore();
            try
            {
                // Both CONFIG_ connection strings are stored encrypted for the certificate, with
                // the flag saying so, while the platform's diagnostics setting stays plain.
                _storage.Settings[CompositeAzureSettings.CONFIG_BLOB_CONNECTIONSTRINGENCRYPTED] = "true";
                _storage.Settings[CompositeAzureSettings.CONFIG_BLOB_CONNECTIONSTRING] = Encrypt("UseDevelopmentStorage=true", certificate);
                _storage.Settings[CompositeAzureSettings.CONFIG_MANAGEMENT_DIAGNOSTICS_CONNECTIONSTRING] = Encrypt(diagnosticsConnectionString, certificate);
                _storage.Settings[CompositeAzureSettings.MICROSOFT_DIAGNOSTICS_CONNECTIONSTRING] = "UseDevelopmentStorage=true";
                Host();

                var role = new CompositeWebRole();

                Assert.Equal("UseDevelopmentStorage=true", role.DeploymentSettings.StorageConnectionString);
                // The decrypted management string, a 4096 MB quota and seven counters end up in
                // the DiagnosticStore local resource, under ROLE_LOCAL_RESOURCES.
                var diagnosticStore = RoleEnvironment.GetLocalResource("DiagnosticStore").RootPath;
                var configuration = XElement.Load(Path.Combine(diagnosticStore, "DiagnosticMonitorConfiguration.xml"));
                Assert.Equal(diagnosticsConnectionString, (string)configuration.Attribute("ConnectionString"));
                Assert.Equal(4096, (int)configuration.Attribute("OverallQuotaInMB"));
                Assert.Equal(7, configuration.Descendants("PerformanceCounter").Count());
                Assert.Contains("Trace Listener added for Composite.WindowsAzure.WebRole", File.ReadAllText(Path.Combine(diagnosticStore, "Trace.log")));
            }
            finally
            {
                // Trace.Listeners is process-wide, so the listeners the role added are taken out
                // here. The list is copied first so the collection is not changed while it is
                // enumerated.
                foreach (var listener in Trace.Listeners.OfType<DiagnosticMonitorTraceListener>().ToList()) Trace.Listeners.Remove(listener);
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
                store.Close();
            }
        }

        /// <summary>
        /// Writes the role's ServiceConfiguration file from the test's settings and points the
        /// stand-in fabric at it.
        /// </summary>
        [Fact]
        public void EmptyOrMissingOptionalSettingsTakeTheirDefaults()
        {
            // The sleep timer is written with an empty value, and RootAdminEmail is never written;
            // the settings must give 5000 and null.
            _storage.Settings[CompositeAzureSettings.WEBROLE_MANAGER_SLEEP_TIMER] = "";
            Host();
            var settings = new CompositeAzureSettings(new AzureServiceConfigurationSettingsProvider());
            Assert.Equal(5000, settings.WebRoleManagerSleepTimeInMilliseconds);
            Assert.Null(settings.RootAdminEmail);
        }

        /// <summary>
        /// Writes one Role named TestRole with an Instances count and one Setting per dictionary
        /// entry. It then sets the file, the instance index, the container name as deployment id
        /// and a resources folder, and resets RoleEnvironment. Host(instances: 3, instance: 2)
        /// writes count 3 and ROLE_INSTANCE 2.
        /// </summary>
        private void Host(int instances = 1, int instance = 0)
        {
            XNamespace ns = "http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceConfiguration";
            // A new file each time: the fabric's timer never reads one half written.
            var file = Path.Combine(_storage.Root.FullName, "ServiceConfiguration." + Guid.NewGuid().ToString("N") + ".xml");
            new XElement(ns + "ServiceConfiguration", new XElement(ns + "Role", new XAttribute("name", "TestRole"),
                new XElement(ns + "Instances", new XAttribute("count", instances)),
                new XElement(ns + "ConfigurationSettings", _storage.Settings.Select(s =>
                    new XElement(ns + "Setting", new XAttribute("name", s.Key), new XAttribute("value", s.Value))))))
                .Save(file);

            Environment.SetEnvironmentVariable("ROLE_CONFIGURATION", file);
            Environment.SetEnvironmentVariable("ROLE_INSTANCE", instance.ToString());
            Environment.SetEnvironmentVariable("ROLE_DEPLOYMENT_ID", _storage.ContainerName);
            Environment.SetEnvironmentVariable("ROLE_LOCAL_RESOURCES", _storage.Folder("resources").FullName);
            RoleEnvironment.Reset();
        }

        /// <summary>
        /// A self-signed certificate whose private key Mono's certmgr keeps with it in the machine's
        /// store (files under /usr/share/.mono). certmgr loses the key when its private exponent is a
        /// byte shorter than the modulus (a few keys in a hundred); such a key is made anew.
        /// </summary>
        private X509Certificate2 AddCertificateToMachineStore()
        {
            // Each pass makes a fresh one-day key and certificate in the storage root, exports
            // them as legacy PKCS#12 and adds that file to the machine's My store with certmgr.
            while (true)
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=hosted-start-test");
                Run("openssl", "pkcs12 -export -legacy -in cert.pem -inkey key.pem -out cert.pfx -passout pass:");
                Run("certmgr", "-add -c -m My cert.pfx");
                // Loaded from cert.pem, this object holds only the public certificate. That is
                // enough for Encrypt; the role decrypts with the key kept in the store.
                var certificate = new X509Certificate2(Path.Combine(_storage.Root.FullName, "cert.pem"));
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                var keyKept = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).OfType<X509Certificate2>().Any(c => c.HasPrivateKey);
                if (!keyKept) store.Remove(certificate);
                store.Close();
                if (keyKept) return certificate;
            }
        }

        /// <summary>
        /// Runs in the storage root, so relative file names in the arguments resolve there. Any
        /// nonzero exit code fails the test before the next step runs.
        /// </summary>
        private void Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = _storage.Root.FullName, UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Wraps the UTF-8 bytes in a CMS enveloped message for the certificate and returns the
        /// encoded message as base64, the form written into the settings.
        /// </summary>
        private static string Encrypt(string text, X509Certificate2 certificate)
        {
            var envelope = new EnvelopedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)));
            envelope.Encrypt(new CmsRecipient(certificate));
            return Convert.ToBase64String(envelope.Encode());
        }
    }
}
