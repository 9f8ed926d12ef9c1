using System;

namespace Composite.WindowsAzure.WebRole.ServerConfiguration.Internals
{
    internal class SmtpServerConfigurator
    {
        public void InstallSmtpServer() { throw new NotImplementedException(); }
    }
}
