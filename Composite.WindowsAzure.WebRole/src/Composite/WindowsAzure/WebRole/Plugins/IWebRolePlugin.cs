using System.Threading.Tasks;

namespace Composite.WindowsAzure.WebRole.Plugins
{
    using System;

    using Composite.WindowsAzure.WebRole.Websites;

    using Microsoft.WindowsAzure.ServiceRuntime;
    public interface IWebRolePlugin : IDisposable
    {
        /// <summary>
        /// This priority is used to sort WebesitesPeriodicCheckAsync
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Called on each periodic check. The shown plugins return a completed task when there is
        /// nothing to do.
        /// </summary>
        Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args);

        /// <summary>
        /// The shown implementations do no work here.
        /// </summary>
        Task InitializePluginAsync();
    }
}
