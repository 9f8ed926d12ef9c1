using System.Diagnostics;

namespace Composite.WindowsAzure.WebRole.ServerConfiguration.Internals
{
    /// <summary>
    /// Installs Windows' SMTP server feature with the server feature tool.
    /// </summary>
    internal class SmtpServerConfigurator
    {
        public void InstallSmtpServer()
        {
            var output = CommandLine.Run("powershell", "-NoProfile -NonInteractive -Command \"Install-WindowsFeature SMTP-Server\"");

            Trace.TraceInformation("SmtpServerConfigurator: SMTP server installed: {0}", output.Trim());
        }
    }
}
