/*
 * Reads settings from a flat XML file whose root's child elements carry name and value attributes;
 * the first child whose name matches is used.
 */
using System.Linq;
using System.Xml.Linq;
using Composite.WindowsAzure.Configuration;


namespace Composite.WindowsAzure.QuabeFen
{
    public class XmlConfigurationSettingProvider : ISettingsProvider
    {
        private readonly XDocument _document;

        public XmlConfigurationSettingProvider(XDocument document)
        {
            _document = document;
        }


        public bool TryGetSetting(string settingName, out string settingValue)
        {
            var nameAttribute = (XName) "name";
            var element = _document.Root!.Elements()
                .FirstOrDefault(s => (string)s.Attribute(nameAttribute) == settingName);

            if (element == null)
            {
                settingValue = null;
                return false;
            }

            settingValue = (string)element.Attribute("value");

            // A matching element with a missing or empty value counts as not found, so an
            // aggregating provider moves on to the next source.
            return !string.IsNullOrEmpty(settingValue);
        }
    }
}
