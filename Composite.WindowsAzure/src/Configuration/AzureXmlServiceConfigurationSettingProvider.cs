/*
 * Looks up settings in a service configuration XML document by matching Setting elements in the
 * ServiceConfiguration namespace on their name attribute.
 */
using System.Linq;
using System.Xml.Linq;

namespace Composite.WindowsAzure.Configuration
{
    public class AzureXmlServiceConfigurationSettingProvider : ISettingsProvider
    {
        private static readonly XName SettingXName = XName.Get("Setting", "http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceConfiguration");
        private readonly XDocument _doc;

        public AzureXmlServiceConfigurationSettingProvider(XDocument configuration)
        {
            _doc = configuration;
        }

        public bool TryGetSetting(string settingName, out string settingValue)
        {
            // When several elements match, the first in document order wins.
            var settings = _doc.Descendants(SettingXName).FirstOrDefault(s => (string)s.Attribute("name") == settingName);

            settingValue = settings == null ? "" : (string)settings.Attribute("value");
            // A missing element, a missing value attribute or an empty value all return false.
            return !string.IsNullOrEmpty(settingValue);
        }
    }
}
