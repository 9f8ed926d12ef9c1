/*
 * Supplies role instance facts to the web role from an ISettingsProvider instead of the cloud
 * runtime. Each property maps to an Environment.* setting and falls back to a default when the
 * setting is absent. The boolean and integer properties parse once and cache the result, while the
 * string properties look up their setting on every read. Plugins come from the web role's static
 * dependency resolver.
 */
using System;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.WebRole;
using Composite.WindowsAzure.Webrole.ServerConfiguration;
using Composite.WindowsAzure.WebRole.Plugins;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace Composite.WindowsAzure.QuabeFen
{
    internal class ServiceRoleEnvironment : IRoleEnvironment
    {
        private readonly ISettingsProvider _settingsProvider;

        public ServiceRoleEnvironment(ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;
        }


        private const string Setting_IsThisTheLowestInstance = "Environment.IsThisTheLowestInstance";
        /// <summary>
        /// Null means not yet read; once a value is parsed it is reused for the lifetime of this
        /// object.
        /// </summary>
        private bool? _isThisTheLowestInstance;

        public bool IsThisTheLowestInstance
        {
            get
            {
                if (_isThisTheLowestInstance == null)
                {
                    string settingValue;
                    // A missing setting yields false, while a present but unparsable value makes
                    // bool.Parse throw before assignment, leaving the cache null so the next read
                    // retries.
                    _isThisTheLowestInstance = _settingsProvider.TryGetSetting(Setting_IsThisTheLowestInstance, out settingValue) &&
                                               (bool.Parse(settingValue));

                }

                return _isThisTheLowestInstance.Value;
            }
        }

        private const string Setting_NumberOfInstances = "Environment.NumberOfInstances";
        private int? _numberOfInstances;

        public int NumberOfInstances
        {
            get
            {
                if (_numberOfInstances == null)
                {
                    string settingValue;
                    // Defaults to a single instance when absent; for example, "3" gives 3, while
                    // "three" throws FormatException from int.Parse and nothing is cached.
                    _numberOfInstances = _settingsProvider.TryGetSetting(Setting_NumberOfInstances, out settingValue)
                        ? int.Parse(settingValue)
                        : 1;
                }

                return _numberOfInstances.Value;
            }
        }


        public event EventHandler<RoleEnvironmentChangedEventArgs>? Changed;
        public event EventHandler<RoleInstanceStatusCheckEventArgs>? StatusCheck;


        /// <summary>
        /// Goes through the static resolver on CompositeWebRole, so the result does not depend on
        /// this instance's settings.
        /// </summary>
        public T GetActivePlugin<T>() 
            where T : IWebRolePlugin
        {
            return CompositeWebRole.DependencyResolver.GetPlugin<T>();
        }


        private const string Setting_RoleInstanceId = "Environment.RoleInstanceId";
        public string RoleInstanceId
        {
            get { 
                string value;
                // Not cached, so each read asks the provider again; an absent setting reports
                // "Unspecified", as do the two properties below.
                return _settingsProvider.TryGetSetting(Setting_RoleInstanceId, out value) 
                    ? value 
                    : "Unspecified";
            }
        }

        private const string Setting_RoleInstanceName = "Environment.RoleInstanceName";
        public string RoleInstanceName
        {
            get
            {
                string value;
                return _settingsProvider.TryGetSetting(Setting_RoleInstanceName, out value)
                    ? value
                    : "Unspecified";
            }
        }

        private const string Setting_DeploymentId = "Environment.DeploymentId";
        public string DeploymentId
        {
            get
            {
                string value;
                return _settingsProvider.TryGetSetting(Setting_DeploymentId, out value)
                    ? value
                    : "Unspecified";
            }
        }

        private const string Setting_WebsitesPath = "Environment.WebsitesPath";
        /// <summary>
        /// Returned whenever no provider reports the setting.
        /// </summary>
        private const string DefaultWebsitesPath = @"c:\www";
        public string WebsitesPath
        {
            get
            {
                string value;
                return _settingsProvider.TryGetSetting(Setting_WebsitesPath, out value)
                    ? value
                    : DefaultWebsitesPath;
            }
        }

        private const string Setting_RootPath = "Environment.RootPath";
        /// <summary>
        /// The same fallback rule as for WebsitesPath applies to the root path.
        /// </summary>
        private const string DefaultRootPath = @"c:\azureBlobSync";
        public string RootPath
        {
            get
            {
                string value;
                return _settingsProvider.TryGetSetting(Setting_RootPath, out value)
                    ? value
                    : DefaultRootPath;
            }
        }
    }
}
