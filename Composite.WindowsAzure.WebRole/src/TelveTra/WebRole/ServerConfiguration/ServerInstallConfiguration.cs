/*
 * Holds the server setup options, copied from the deployment settings by
 * LoadFromServiceConfiguration, for ServerInstaller to apply.
 */
using System;
using Composite.WindowsAzure.Configuration;

namespace TelveTra.WebRole.ServerConfiguration
{
    public class ServerInstallConfiguration
    {
        public bool InstallSmtpServer { get; set; }

        public TimeSpan IisAppPoolIdleTimeout { get; set; }

        public bool DeleteDefaultSites { get; set; }

        public bool ManageIisConfiguration { get; set; }

        public static ServerInstallConfiguration LoadFromServiceConfiguration(CompositeAzureSettings deploymentSettings)
        {
            // The idle timeout setting is given in minutes; for example, a setting of 20 becomes a
            // TimeSpan of 20 minutes.
            return new ServerInstallConfiguration
            {
                InstallSmtpServer = deploymentSettings.SmtpServerInstall,
                IisAppPoolIdleTimeout = TimeSpan.FromMinutes(deploymentSettings.IisAppPoolIdleTimeoutMinutes),
                DeleteDefaultSites = deploymentSettings.IisDeleteDefaultSites,
                ManageIisConfiguration = deploymentSettings.ManageIisConfiguration
            };
        }
    }
}
