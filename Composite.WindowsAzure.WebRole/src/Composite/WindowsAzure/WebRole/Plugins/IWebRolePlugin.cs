using System.Threading.Tasks;

namespace Composite.WindowsAzure.WebRole.Plugins
{
    using System;

    using Composite.WindowsAzure.WebRole.Websites;

    using Microsoft.WindowsAzure.ServiceRuntime;
    public interface IWebRolePlugin : IDisposable
    {
        /// <summary>
        /// This priority is used to sort WebsitesPeriodeCheckAsync
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Called on each periodic check. The plugins return a completed task when there is nothing
        /// to do.
        /// </summary>
        Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args);

        /// <summary>
        /// Called when a web role manager starts, before its first periodic check.
        /// </summary>
        Task InitializePluginAsync();
    }
}
