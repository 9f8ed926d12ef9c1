/*
 * Runs the web role's lifecycle in the Azure runtime. The constructors read deployment settings,
 * optionally set up diagnostics, publish a shared dependency resolver and hook the instance status
 * check. OnStart configures SMTP and IIS, then gets the WebRoleManager from the resolver and
 * initializes it on the same thread. Run starts the manager's loop and then checks its task every
 * five seconds, replacing the manager when that task has faulted or been canceled. OnStop raises
 * the stop flag and stops the manager, and the _isReady flag together with license validity
 * decides whether status checks report the instance as busy.
 */
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.Webrole.ServerConfiguration;
using Composite.WindowsAzure.WebRole.Diagnostics;
using Composite.WindowsAzure.WebRole.Internals;
using Composite.WindowsAzure.WebRole.Plugins;
using Composite.WindowsAzure.WebRole.ServerConfiguration.Internals;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.ServiceRuntime;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TelveTra.WebRole.ServerConfiguration;

namespace Composite.WindowsAzure.WebRole
{
	/// <summary>
	/// This class controls the websites and web roles in Azure.
	/// Periodically checks the blob storage for new websites or configuration changes on existing websites.
	/// </summary>
	public class CompositeWebRole : RoleEntryPoint
	{

		public CompositeAzureSettings DeploymentSettings { get; private set; }

        /// <summary>
        /// Static, so each constructor call replaces the resolver for every instance; OnStart, the
        /// health check and the status check handler all read it from here.
        /// </summary>
        public static IWebroleDependencyResolver DependencyResolver { get; private set; }

        private WebRoleManager _webRoleManager;
        /// <summary>
        /// False until the first pass of the Run loop finishes, and false again while the manager
        /// is being replaced or the role is stopping; while it is false, status checks mark the
        /// instance busy.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// Volatile because OnStop writes it on a different thread from the Run loop that reads it.
        /// </summary>
        private volatile bool _stopping;

        public bool SelfHealing = false;
        /// <summary>
        /// Starts at construction time, so a manager that breaks within 30 seconds of construction
        /// is not replaced until 30 seconds have passed.
        /// </summary>
        private DateTime _lastBreakdown=DateTime.Now;

        /// <summary>
        /// Default constructor
        /// </summary>
        public CompositeWebRole()
        {
            try
            {
				var settingsProvider = new AzureServiceConfigurationSettingsProvider();
	            var roleEnvironment = new CompositeRoleEnvironment();
	            Initialize(settingsProvider, roleEnvironment);
            }
            catch (Exception e)
            {
                // Logged before rethrowing so the failure reaches the trace even if the runtime
                // only reports that the role failed to start.
                Trace.TraceError(e.ToString());
                throw;
            }
        }

		public CompositeWebRole(ISettingsProvider settingsProvider, IRoleEnvironment roleEnvironment)
		{
			try
			{
				Initialize(settingsProvider, roleEnvironment);
			}
			catch (Exception e)
			{
				Trace.TraceError(e.ToString());
				throw;
			}
		}

		private void Initialize(ISettingsProvider settingsProvider, IRoleEnvironment roleEnvironment)
		{
			if(settingsProvider == null) throw new ArgumentNullException("settingsProvider");
			if (roleEnvironment == null) throw new ArgumentNullException("roleEnvironment");

			var deploymentSettings = new CompositeAzureSettings(settingsProvider);
			DeploymentSettings = deploymentSettings;

			if (deploymentSettings.UseDiagnostics)
			{
				var diagnosticsHelper = new DiagnosticsHelper(DeploymentSettings);
				diagnosticsHelper.SetUpDiagnostics();
				diagnosticsHelper.AddTraceListeners();
			}

			var resolver = new WebroleDependencyResolver(settingsProvider, roleEnvironment);
			DependencyResolver = resolver;

			// Subscribed before OnStart, so status checks during startup already see _isReady as
			// false and report busy.
			roleEnvironment.StatusCheck += RoleEnvironment_StatusCheck;

			// Default is 2. Changing it to be more in synch with what is described here:
			// https://support.microsoft.com/en-us/kb/821268#method4
			System.Net.ServicePointManager.DefaultConnectionLimit = 100;
		}


        /// <summary>
        /// Startup of all websites, booting background services and initializeing manager for it.
        /// </summary>
        /// <returns></returns>
        public override bool OnStart()
        {
	        try
	        {
		        Trace.WriteLine("Composite.WindowsAzure.WebRole.CompositeWebRole_OnStart Called");

				// Server setup runs first so SMTP and IIS are configured before the manager
				// initializes plugins and sites.
				InitializeServer();

		        Trace.WriteLine("Composite.WindowsAzure.WebRole.CompositeWebRole_OnStart Server Initialized");

		        _webRoleManager = DependencyResolver.WebRoleManager;

				Trace.WriteLine("Composite.WindowsAzure.WebRole.CompositeWebRole_OnStart Dependency Initialized " + _webRoleManager);

		        _webRoleManager.SelfHealing = SelfHealing;
                // Runs plugin initialization and the first website check on this thread, so
                // OnStart returns only after both finish.
                _webRoleManager.InitializeManager();
	        }
	        catch (Exception e)
	        {
		        Trace.TraceError("OnStart Error: {0}", e);
		        throw;
	        }

	        return base.OnStart();
        }

        public override void Run()
        {
            _webRoleManager.SelfHealing = SelfHealing;
            // The manager was already initialized in OnStart, so Run here only starts its polling
            // task.
            _webRoleManager.Run();

            Trace.TraceInformation("Composite.WindowsAzure.WebRole: Ready... ");
            while (!_stopping)
            {
                WebsiteManagerHealthCheck();
                Thread.Sleep(5000);
                _isReady = !_stopping;
            }
        }

        public override void OnStop()
        {
            Trace.TraceInformation("CompositeWebRole.OnStop() running");
            // Set before the manager is stopped so the Run loop exits, and so a health check that
            // is waiting out its delay returns instead of building a new manager.
            _stopping = true;
            _isReady = false;
            _webRoleManager.Stop();
            base.OnStop();
        }

		private void InitializeServer()
		{
            Trace.TraceInformation("Composite.WindowsAzure.WebRole.CompositeWebRole_OnStart() : Server are being Initialized");
            var config = ServerInstallConfiguration.LoadFromServiceConfiguration(DeploymentSettings);
            ServerInstaller.Configure(config);
		}

        private void WebsiteManagerHealthCheck()
        {
            if (_webRoleManager.Runner.Status == TaskStatus.Faulted ||
                _webRoleManager.Runner.Status == TaskStatus.Canceled)
            {
                Trace.TraceError("WebRole Manager Broken: {0} \n {1}", _webRoleManager.Runner.Status, (object)_webRoleManager.Runner.Exception ?? "(null)");
                _isReady = false;
                // Waits until at least 30 seconds have passed since the previous replacement; for
                // example, a fault found 12 seconds after it sleeps four times in 5-second steps
                // and resumes at about 32 seconds.
                while (DateTime.Now.Subtract(_lastBreakdown).TotalSeconds < 30)
                {
                    Thread.Sleep(5000);
                }
                if (_stopping) return;
                Trace.TraceInformation("Creating a new WebRole Manager");

                _lastBreakdown = DateTime.Now;
                _webRoleManager.Stop();

                // The resolver supplies the replacement; if that instance was not initialized, its
                // Run initializes it before starting the loop.
                _webRoleManager = DependencyResolver.WebRoleManager;
                _webRoleManager.SelfHealing = SelfHealing;
                _webRoleManager.Run();
                _isReady = true;
            }
        }

        private void RoleEnvironment_StatusCheck(object sender, RoleInstanceStatusCheckEventArgs e)
        {
            if (!_isReady)
            {
                // SetBusy marks the instance as not ready for traffic; both conditions are checked
                // on every call, so either one alone is enough.
                e.SetBusy();
            }

            if (!DependencyResolver.LicenseManager.IsLicenseValid)
            {
                Trace.TraceWarning("The webrole have been set to not accepting request due to License is Invalid");
                e.SetBusy();
            }
        }
    }
}
