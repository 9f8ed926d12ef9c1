/*
 * Console host that runs the web role locally. Main accepts one to three arguments: an environment
 * settings file, an optional service configuration file and a trailing -s for self-healing.
 * RunRole layers the files into one settings provider and starts the role. It then runs the role's
 * main loop on a background task and polls until console input arrives or that task sets the
 * shared stop flag. Finally it stops the role and waits for enter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.WebRole;
using Composite.WindowsAzure.Webrole.ServerConfiguration;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace Composite.WindowsAzure.QuabeFen
{
    internal class Program
    {
        /// <summary>
        /// Written by the background Run task and read by the polling loop on the main thread;
        /// volatile keeps that loop from reusing a stale false.
        /// </summary>
        private static volatile bool _roleStopped;


        private static void Main(string[] args)
        {
            if (args.Length == 0 || args.Length > 3)
            {
                ShowCommandLineUsage();

                return;
            }

            XDocument environmentConfig;
            if (!TryLoadXmlFile(args[0], "Settings", out environmentConfig))
            {
                return;
            }

            XDocument roleConfig = null;
            if (args.Length > 1
                && !TryLoadXmlFile(args[1], "ServiceConfiguration", out roleConfig))
            {
                return;
            }

            // Enabled only when a service configuration file is the second argument and the third
            // is exactly -s; for example, 'env.xml role.xml -s' enables it, while 'env.xml -s'
            // tries to load -s as the role file.
            bool selfHealing = args.Length > 2 && args[2] == "-s";

            RunRole(environmentConfig, roleConfig, selfHealing);
        }

        /// <summary>
        /// Prints the reason and returns false when the file is missing, cannot be parsed, or its
        /// root's local name differs; the namespace is ignored, so a namespaced
        /// ServiceConfiguration root still matches.
        /// </summary>
        private static bool TryLoadXmlFile(string filePath, 
                                           string expectedRootElementName, 
                                           out XDocument document)
        {
            if (!File.Exists(filePath))
            {
                Console.WriteLine("File '{0}' not found.", filePath);
                document = null;

                return false;
            }

            try
            {
                document = XDocument.Load(filePath);
                string rootElementName = document.Root!.Name.LocalName;

                if (rootElementName != expectedRootElementName)
                {
                    // Thrown only to reach the catch below, which logs it and turns it into a
                    // false result.
                    throw new InvalidOperationException(
                        $"Unexpected root element name. Expected '{expectedRootElementName}', " +
                        $"actual '{rootElementName}'");
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "Failed to load and parse xml file '{0}', error: {1}",
                    filePath,
                    ex);

                document = null;

                return false;
            }
        }


        private static void RunRole(XDocument environmentConfig, XDocument? roleConfig, bool selfHealing)
        {
            ISettingsProvider environmentSettingsProvider = new XmlConfigurationSettingProvider(environmentConfig);
            ISettingsProvider settingsProvider = environmentSettingsProvider;

            if (roleConfig != null)
            {
                var azureSettingProvider = new AzureXmlServiceConfigurationSettingProvider(roleConfig);
                // The environment file is listed first, so for a name present in both files its
                // value wins over the service configuration.
                settingsProvider = new AggregatedSettingsProvider(new[]{ environmentSettingsProvider, azureSettingProvider });
            }

            var roleEnvironment = new ServiceRoleEnvironment(settingsProvider);

            // Attached before the role is created and started, so trace output from OnStart and
            // Run reaches the console.
            AttachConsoleTraceListener();

            var c1AzureWebRole = new CompositeWebRole(settingsProvider, roleEnvironment)
            {
                SelfHealing = selfHealing
            };

            c1AzureWebRole.OnStart();

            var cancellationTokenSource = new CancellationTokenSource();
            // Run blocks for the role's lifetime, so it goes off the main thread; the token is
            // only checked before the task starts, and cancelling it later does not interrupt Run.
            Task.Factory.StartNew(() => Run(c1AzureWebRole), cancellationTokenSource.Token);

            // Checks every 200 ms until Peek reports pending console input or Run has set the stop
            // flag.
            while (Console.In.Peek() <= -1 && !_roleStopped)
            {
                Thread.Sleep(200);
            }

            c1AzureWebRole.OnStop();

            cancellationTokenSource.Cancel();

            Console.WriteLine("Press <enter> to exit ...");
            Console.ReadLine();
        }


        private static void AttachConsoleTraceListener()
        {
            var consoleTracer = new ConsoleTraceListener { Name = "mainConsoleTracer" };
            Trace.Listeners.Add(consoleTracer);
        }


        private static void Run(CompositeWebRole compositeWebRole)
        {
            // Errors other than thread aborts are traced, not rethrown, so both a normal return
            // and a traced failure set the stop flag that ends the main loop.
            try
            {
                compositeWebRole.Run();
            }
            catch (Exception e) when (!(e is ThreadAbortException))
            {
                Trace.TraceError("The web role stopped on an error: {0}", e);
            }

            _roleStopped = true;
        }

        private static void ShowCommandLineUsage()
        {
            Console.WriteLine(@"
Command line usage:
QuabeFen.exe <path to an environment configuration file> [<path to a webrole configuration file>] 
            
Example of an environment configuration file:
            
<Settings>
  <!-- Example -->
  <add name=""Environment.IsThisTheLowestInstance"" value=""false"" />
  <add name=""Environment.NumberOfInstances"" value=""1"" />
  <add name=""Environment.DeploymentId"" value=""TestDeployment20151105"" />
  <add name=""Environment.RoleInstanceId"" value=""Role1"" />
  <add name=""Environment.RoleInstanceName"" value=""TestRole"" />
  <add name=""Environment.WebsitesPath"" value=""c:\www"" />
  <add name=""Environment.RootPath"" value=""c:\azureBlobSync"" />
  
  <add name=""WebRole.Iis.DeleteDefaultSites"" value=""false"" />
  <add name=""WebRole.Iis.ManageIisConfiguration"" value=""false"" />  
  <add name=""WebRole.SmtpServer.Install"" value=""false"" />
</Settings>


Example of a webrole configuration file:

<ServiceConfiguration xmlns=""http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceConfiguration"">
  <Role name=""Composite.WindowsAzure.WebRole.SimpleBoot"">
    <ConfigurationSettings>
		<Setting name=""WebRole.DisplayName"" value=""Test deployment"" />
		<Setting name=""WebRole.Blob.ContainerName"" value=""test-deployment"" />
		<Setting name=""WebRole.Blob.ConnectionString"" value=""DefaultEndpointsProtocol=https;AccountName=...;AccountKey=..."" />
		
		<Setting name=""WebRole.Iis.AppPoolIdleTimeoutMinutes"" value=""60"" />
		<Setting name=""WebRole.Blob.UpdateCheckSleepInMilliSeconds"" value=""5000"" />

		<Setting name=""WebRole.Manager.RollingUpdate"" value=""true"" />
		<Setting name=""WebRole.Manager.RollingUpdateIntervalInSeconds"" value=""30"" /><!-- Maximum supported value is 60 -->
    </ConfigurationSettings>
    <Certificates></Certificates>
  </Role>
</ServiceConfiguration>
");
        }
    }
}
