/*
 * Applies a ServerInstallConfiguration: it installs the SMTP server when asked and, when IIS
 * management is on, sets the application pool idle timeout and can clear sites and SSL bindings.
 */
using Composite.WindowsAzure.WebRole.ServerConfiguration.Internals;

namespace TelveTra.WebRole.ServerConfiguration
{
	public static class ServerInstaller
	{
		public static void Configure(ServerInstallConfiguration configuration)
		{
			if (configuration.InstallSmtpServer)
			{
				var smtpServerConfigurator = new SmtpServerConfigurator();
				smtpServerConfigurator.InstallSmtpServer();
			}

			if (configuration.ManageIisConfiguration)
			{
				var iisConfigurator = new IisConfigurator();
				iisConfigurator.SetApplicationPoolIdleTimeout(configuration.IisAppPoolIdleTimeout);

				// Sites and bindings are cleared only when IIS management is also enabled;
				// DeleteDefaultSites alone does nothing.
				if (configuration.DeleteDefaultSites)
				{
					iisConfigurator.ClearAllSites();
					iisConfigurator.ClearSSLCertBindings();
				}
			}
		}
	}
}
