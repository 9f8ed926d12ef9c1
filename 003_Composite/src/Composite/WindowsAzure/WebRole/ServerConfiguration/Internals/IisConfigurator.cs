using System;
using System.Collections.Generic;
using Composite.WindowsAzure.ServerConfiguration;
using Composite.WindowsAzure.WebRole.Websites;

namespace Composite.WindowsAzure.WebRole.ServerConfiguration.Internals
{
    internal class IisConfigurator : IIisManager
    {
        public void SetApplicationPoolIdleTimeout(TimeSpan idleTimeout) { throw new NotImplementedException(); }

        public void ClearAllSites() { throw new NotImplementedException(); }

        public void ClearSSLCertBindings() { throw new NotImplementedException(); }

        public void RestartSite(string name) { throw new NotImplementedException(); }

        public void UpdateBindings(string name, IEnumerable<WebsiteBinding> bindings) { throw new NotImplementedException(); }

        public void CreateSite(string name, string path, IEnumerable<WebsiteBinding> bindings, string username, string userPassword) { throw new NotImplementedException(); }

        public void DeleteSite(string name) { throw new NotImplementedException(); }
    }
}
