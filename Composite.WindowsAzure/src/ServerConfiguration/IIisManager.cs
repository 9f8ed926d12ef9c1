/*
 * Manages IIS sites by name: creates one with a physical path, bindings and account credentials,
 * updates bindings, restarts or deletes it.
 */
using System.Collections.Generic;
using Composite.WindowsAzure.WebRole.Websites;

namespace Composite.WindowsAzure.ServerConfiguration
{
    public interface IIisManager
    {
        void RestartSite(string name);

        void UpdateBindings(string name, IEnumerable<WebsiteBinding> bindings);

        void CreateSite(string name, string path, IEnumerable<WebsiteBinding> bindings, string username, string userPassword);

        void DeleteSite(string name);
    }
}
