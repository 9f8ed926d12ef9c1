/*
 * Reads settings from the Azure role environment and remembers each name whose lookup threw
 * RoleEnvironmentException, so later calls for that name return false with an empty value without
 * asking the runtime again.
 */
using System.Collections.Generic;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace Composite.WindowsAzure.Configuration
{
    public class AzureServiceConfigurationSettingsProvider : ISettingsProvider
    {
        private readonly List<string> _unknownSettingNames = new List<string>();

        public bool TryGetSetting(string settingName, out string settingValue)
        {
            if (!_unknownSettingNames.Contains(settingName))
            {
                try
                {
                    // Returns true for whatever value comes back, including an empty string.
                    settingValue = RoleEnvironment.GetConfigurationSettingValue(settingName);
                    return true;
                }
                catch (RoleEnvironmentException)
                {
                    _unknownSettingNames.Add(settingName);                    
                }
            }

            settingValue = string.Empty;
            return false;
        }
    }
}
