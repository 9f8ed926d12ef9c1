namespace Composite.WindowsAzure.WebRole.Plugins
{
    using Composite.WindowsAzure.Configuration;
    using Composite.WindowsAzure.Webrole.ServerConfiguration;
    using Composite.WindowsAzure.ServerConfiguration;
    using Composite.WindowsAzure.WebRole.Websites;
    using Composite.WindowsAzure.WebRole.License;

    using Unity;


    /// <summary>
    /// Plugins are singletons, so state such as C1ConsolePlugin's site list lasts across periodic
    /// checks.
    /// </summary>
    public interface IWebroleDependencyResolver
    {
        /// <summary>
        /// Registers a plugin to Unity as singleton, this method should be called before CompositeWebrole runs
        /// otherwise it cannot be done.
        /// </summary>
        void RegisterPlugin<T>() where T: IWebRolePlugin;
        /// <summary>
        /// Resolves a Singletone IWebRolePlugin object, it must be registed with RegisterPlugin
        /// </summary>
        T GetPlugin<T>() where T : IWebRolePlugin;
        /// <summary>
        /// Gives direct access to the Unity container behind the plugin and service lookups.
        /// </summary>
        IUnityContainer Container { get; }

        T GetService<T>();

        /// <summary>
        /// Provides access to the static WebroleLicenseManager
        /// </summary>
        IWebRoleLicenseManager LicenseManager { get; }

        WebRoleManager WebRoleManager { get; }
    }
}
