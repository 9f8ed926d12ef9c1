using System.Threading.Tasks;
using Composite.WindowsAzure.WebRole.Websites;

namespace Composite.WindowsAzure.WebRole.Plugins
{
    public class WebsiteProvisionerPlugin : IWebRolePlugin
    {
        public int Priority => WebrolePluginPriority.MEDIUM;

        public Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args)
        {
            return Task.FromResult<object>(null);
        }

        public Task InitializePluginAsync()
        {
            return Task.FromResult<object>(null);
        }

        public void Dispose()
        {
        }
    }
}
