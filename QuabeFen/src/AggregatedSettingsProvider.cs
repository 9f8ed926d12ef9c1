/*
 * Combines several setting providers into one: a lookup asks each provider in collection order and
 * stops at the first that reports the name, so earlier providers take precedence.
 */
using System.Collections.Generic;
using Composite.WindowsAzure.Configuration;



namespace Composite.WindowsAzure.QuabeFen
{
    internal class AggregatedSettingsProvider : ISettingsProvider
    {
        private readonly ICollection<ISettingsProvider> _settingProviders;

        public AggregatedSettingsProvider(ICollection<ISettingsProvider> settingProviders)
        {
            _settingProviders = settingProviders;
        }

        public bool TryGetSetting(string settingName, out string settingValue)
        {
            foreach (var settingsProvider in _settingProviders)
            {
                if (settingsProvider.TryGetSetting(settingName, out settingValue))
                {
                    return true;
                }
            }

            // Reached only when no provider matched, which includes an empty collection.
            settingValue = null;

            return false;
        }
    }
}
