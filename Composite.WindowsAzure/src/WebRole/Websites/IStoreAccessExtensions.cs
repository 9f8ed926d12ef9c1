/*
 * Converts between website settings and an XML deployment document.
 * ToDeploymentConfigurationXDocument writes three guidance comments and then one Website element
 * per setting under a Websites root. ToWebsiteSettings reads each child element of the root back
 * into a setting, and MergeToWebsiteSettings concatenates the results from several documents in
 * array order. Reading is deferred, so elements are parsed only as the sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Composite.WindowsAzure.Store;

namespace Composite.WindowsAzure.WebRole.Websites
{
    public static class IStoreAccessExtensions
    {
        private static readonly XName RootElementName = "Websites";
        private static readonly XName WebsiteElementName = "Website";
        private static readonly XName NameAttr = "name";
        private static readonly XName StoreNameAttr = "storename";

        public static XDocument ToDeploymentConfigurationXDocument(this IEnumerable<WebsiteSetting> websites)
        {
            var result = new XDocument(new XElement(RootElementName,
                new XComment("<Website name=\"myrandomname\" storename=\"c1-40-demosite001-website\"/>"),
                    new XComment("Give each website a unique name, namespacing."),
                    new XComment("Set storename to the container that holds the website")
                    ));

            foreach (var w in websites)
            {
                result.Root.Add(new XElement(WebsiteElementName, new XAttribute(NameAttr, w.Name),
                    new XAttribute(StoreNameAttr, w.StoreName)));
            }

            return result;
        }

        public static IEnumerable<WebsiteSetting> ToWebsiteSettings(this XDocument websiteSettingsDocument)
        {
            // Elements() returns only child elements, so the XComment nodes are skipped, but an
            // element with any name is still attempted.
            foreach (var el in websiteSettingsDocument.Root.Elements())
            {
                WebsiteSetting setting = null;
                // A missing name or storename attribute makes the constructor throw; the error is
                // traced and that element is skipped, so the rest of the document is still read.
                try
                {
                    setting = new WebsiteSetting((string)el.Attribute(NameAttr),
                                                 (string)el.Attribute(StoreNameAttr));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Failed to parse website settings XML element '{0}', got exception: {1}", el, ex);
                }

                if (setting != null) yield return setting;
            }
        }

        public static IEnumerable<WebsiteSetting> MergeToWebsiteSettings(this XDocument[] websiteSettingsDocument)
        {
            // Duplicate names across documents are kept as they are.
            return websiteSettingsDocument.SelectMany(doc => ToWebsiteSettings(doc));
        }
    }
}
