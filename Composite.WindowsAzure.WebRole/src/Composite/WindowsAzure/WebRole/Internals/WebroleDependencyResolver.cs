/*
 * Builds and owns one Unity container from which the web role obtains its settings, store, IIS
 * manager, plugins, sync damper rule providers and license manager. The constructor wires
 * everything in one pass. Afterwards callers read the license or web role manager, look plugins up
 * by type, resolve other services, or add registrations through the exposed container.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.ServerConfiguration;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Webrole.ServerConfiguration;
using Composite.WindowsAzure.WebRole.License;
using Composite.WindowsAzure.WebRole.Plugins;
using Composite.WindowsAzure.WebRole.Store;
using Unity;
using Unity.Lifetime;


namespace Composite.WindowsAzure.WebRole.Internals
{
    internal sealed class WebroleDependencyResolver : IWebroleDependencyResolver
    {
        private readonly UnityContainer _container;


        public WebroleDependencyResolver(ISettingsProvider settingsProvider, IRoleEnvironment roleEnvironment)
        {
            _container = new UnityContainer();
            var settings = new CompositeAzureSettings(settingsProvider);

            _container.RegisterInstance(settingsProvider);
            _container.RegisterInstance(settings);
            _container.RegisterInstance<IDirectoryManager>(new DirectoryManager(roleEnvironment.RootPath, roleEnvironment.WebsitesPath));
            // Both store interfaces map to one class with no lifetime manager, so under Unity's
            // default each resolution builds a new AzureStorageStore.
            _container.RegisterType<IStore, AzureStorageStore>();
            _container.RegisterType<IStorageContext, AzureStorageStore>();
            _container.RegisterInstance(roleEnvironment);
            _container.RegisterType<WebRoleManager>();
            _container.RegisterType<IIisManager, ServerConfiguration.Internals.IisConfigurator>();
            _container.RegisterType<Websites.WebsiteSettingsController>(new ContainerControlledLifetimeManager());



            // These registrations go through the public helpers, so a failed registration is
            // traced instead of stopping construction.
            RegisterSyncDamperRulesProvider<DefaultSyncDamperRulesProvider>();
            
            RegisterPlugin<C1ConsolePlugin>();
            RegisterPlugin<WebsiteProvisionerPlugin>();
            RegisterPlugin<WebsiteStatusFilesPlugin>();


            _container.RegisterType<IWebRoleLicenseManager, FreeWebroleLicenseManager>(new ContainerControlledLifetimeManager());
            
        }


        public IWebRoleLicenseManager LicenseManager
        {
            get
            {
                var manager = _container.Resolve<IWebRoleLicenseManager>();
                // The resolved manager is accepted only if its class lives in the interface's own
                // assembly; a replacement registered from another assembly makes this getter
                // throw.
                if(!manager.GetType().Assembly.Equals(typeof(IWebRoleLicenseManager).Assembly))
                    throw new Exception("Sorry, the IWebRoleLicenseManager cannot be replaced");
                return manager;
            }
        }

        public WebRoleManager WebRoleManager
        {
            get
            {
                // WebRoleManager was registered without a lifetime manager, so each read of this
                // property resolves a new instance.
                return _container.Resolve<WebRoleManager>();
            }
        }

        /// <summary>
        /// Registers a web role plugin
        /// </summary>
        public void RegisterPlugin<T1>() where T1 : IWebRolePlugin
        {
            try
            {
                // Both the concrete type and the interface mapping use a container-controlled
                // lifetime. The mapping is named after the class's simple name, so two plugin
                // classes with the same simple name occupy the same key.
                _container.RegisterType<T1>(new ContainerControlledLifetimeManager());
                _container.RegisterType<IWebRolePlugin, T1>(typeof(T1).Name, new ContainerControlledLifetimeManager());
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Register a damper rule provider to control when files should be synchronized or not. This is usefull in a website environment protects against unnecessary
        /// upscales and downscales. The default implementation minimizes synchronizations of website configuration files.
        /// </summary>
        public void RegisterSyncDamperRulesProvider<T1>() where T1 : ISyncDamperRulesProvider
        {
            try
            {
                _container.RegisterType<T1>(new ContainerControlledLifetimeManager());
                _container.RegisterType<ISyncDamperRulesProvider, T1>(typeof(T1).Name, new ContainerControlledLifetimeManager());
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public T GetPlugin<T>() where T : IWebRolePlugin
        {
            // Unity's ResolveAll returns only named registrations, which is why plugins are
            // registered under a name. Every registered plugin is built before filtering, and
            // default(T) is returned when none is a T.
            return _container.ResolveAll<IWebRolePlugin>().OfType<T>().FirstOrDefault();
        }

        public IUnityContainer Container
        {
            get { return _container; }
        }
        public T GetService<T>()
        {
            return _container.Resolve<T>();
        }
    } 
}
