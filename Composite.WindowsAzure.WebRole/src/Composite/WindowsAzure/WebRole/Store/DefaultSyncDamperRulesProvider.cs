/*
 * Supplies the file-synchronization rules for a website: rules that keep files from syncing at
 * all, and sliding-window rules that delay and batch uploads. Websites of the composite-c1 type
 * get a built-in set. Every website can add its own rules through an XML file in its App_Data
 * folder, which is read through the supplied store access each time a returned sequence is
 * enumerated. Upload rules use the full built-in list and download rules only the ignore rules.
 * Rules read from the website file are filtered by their mode attribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.Plugin;

namespace Composite.WindowsAzure.WebRole.Store
{
    /// <summary>
    /// This default implentation of a sync damper rule provider minimizes unnecssary updates of files shared in the file system.
    /// </summary>
    public class DefaultSyncDamperRulesProvider : ISyncDamperRulesProvider
    {
        /// <summary>
        /// Matched case-insensitively against the website type, so "Composite-C1" also gets the
        /// built-in rules.
        /// </summary>
        public const string COMPOSITE_WEBSITE_TYPE = "composite-c1";
        private readonly NoSyncDamperRule[] _ignoreDampers;
        private readonly List<SyncDamperRule> _upSyncDampers;
        public DefaultSyncDamperRulesProvider()
        {
            // Temporary, lock, cache and log files and the listed data store files are kept out of
            // synchronization in both directions, because this array feeds both the upload and the
            // download rule sets.
            _ignoreDampers = new []
                                                    {
                                                        new NoSyncDamperRule("*.tmp"),
                                                        new NoSyncDamperRule("*.lock"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\Cache\\*"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\ApplicationState\\LockFiles\\*"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\ApplicationState\\SerializedConsoleMessages\\*"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\LogFiles\\*"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\Packages\\package.zip"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\DataStores\\Composite.Data.Types.IUserConsoleInformation.xml"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\DataStores\\Composite.Data.Types.IUserConsoleInformation_Published.xml"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\DataStores\\Composite.Data.Types.IFlowInformation.xml"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\DataStores\\Composite.Data.Types.IFlowInformation_Published.xml"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\DataStores\\Composite.Data.Types.ILockingInformation.xml"),
                                                        new NoSyncDamperRule("App_Data\\Composite\\DataStores\\Composite.Data.Types.ILockingInformation_Published.xml")

                                                    };
            // Starts with every ignore rule, then adds upload-only rules ordered from specific to
            // general patterns, ending with the catch-all *.*. Each sliding window takes a max age
            // before update and then a cool-down period. Packages waits at most 60 s with a 15 s
            // cool-down, while other App_Data and bin files use 10 s and 1 s.
            _upSyncDampers = new List<SyncDamperRule>(_ignoreDampers)
                                                                                         {
                                            // Overruling the Console to ignore map console access file - do not handle multiple changes
                                            new NoSyncDamperRule("App_Data\\Composite\\Configuration\\C1ConsoleAccess.xml"),
            
                                            new SlidingWindowSyncDamperRule("App_Data\\Composite\\Packages",
                                                                            TimeSpan.FromSeconds(60),
                                                                            TimeSpan.FromSeconds(15)),
                                            new SlidingWindowSyncDamperRule("App_Data\\*",
                                                                            TimeSpan.FromSeconds(10),
                                                                            TimeSpan.FromSeconds(1)),
                                            new SlidingWindowSyncDamperRule("bin\\*",
                                                                            TimeSpan.FromSeconds(10),
                                                                            TimeSpan.FromSeconds(1)),
                                            new SlidingWindowSyncDamperRule("*.*",
                                                                            TimeSpan.FromSeconds(10),
                                                                            TimeSpan.FromSeconds(5)),
                                        };
        }

        /// <summary>
        /// Relative to the website root as seen through its store access; both rule methods read
        /// this same file.
        /// </summary>
        private static readonly string WEBSITE_LOCATED_DAMPER_RULES_PATH = "App_Data/CWAW/DamperRules.xml";
        /// <summary>
        /// An iterator: nothing runs until enumeration, and each enumeration checks for the
        /// website's rule file and reads it again. For other website types only the file's rules
        /// are returned.
        /// </summary>
        public IEnumerable<SyncDamperRule> GetUpsyncSyncDamperRules(string websiteType, IStoreAccess websiteAccess)
        {
            if (COMPOSITE_WEBSITE_TYPE.Equals(websiteType, StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var rule in _upSyncDampers)
                    yield return rule;
            }

            // The website's own rules are added after the built-in ones.
            var fileProfile = websiteAccess.GetFileProfile(WEBSITE_LOCATED_DAMPER_RULES_PATH);
            if (fileProfile.Exist)
            {
                foreach (var rule in Deserialize(websiteAccess.GetXDocument(WEBSITE_LOCATED_DAMPER_RULES_PATH), "up"))
                {
                    yield return rule;
                }
            }


        }
        /// <summary>
        /// Mirrors the upload method, but built-in download rules come only from the ignore array.
        /// Rules from the file are kept only if they are NoSyncDamperRule, so sliding-window
        /// entries marked down or both are dropped here.
        /// </summary>
        public IEnumerable<NoSyncDamperRule> GetDownSyncIgnoreRules(string websiteType, IStoreAccess websiteAccess)
        {
            if (COMPOSITE_WEBSITE_TYPE.Equals(websiteType, StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var rule in _ignoreDampers)
                    yield return rule;
            }

            var fileProfile = websiteAccess.GetFileProfile(WEBSITE_LOCATED_DAMPER_RULES_PATH);
            if (fileProfile.Exist)
            {
                foreach (var rule in Deserialize(websiteAccess.GetXDocument(WEBSITE_LOCATED_DAMPER_RULES_PATH), "down").OfType<NoSyncDamperRule>())
                {
                    yield return rule;
                }
            }
        }

        private IEnumerable<SyncDamperRule> Deserialize(XDocument xDocument, string mode)
        {
            foreach (var element in xDocument.Root.Elements())
            {
                SyncDamperRule rule = null;
                try
                {
                    var elementMode = (string)element.Attribute("mode");
                    // A missing or empty mode applies the rule to both directions. Otherwise the
                    // match is case-sensitive, so mode="up" is skipped when reading "down" rules
                    // and "Both" matches neither.
                    if (!string.IsNullOrEmpty(elementMode) && !elementMode.Equals(mode) && !elementMode.Equals("both"))
                    {
                        continue;
                    }

                    switch (element.Name.LocalName)
                    {
                        case "NoSyncDamperRule":
                            rule = new NoSyncDamperRule((string)element.Attribute("filePattern"));

                            break;
                        case "SlidingWindowSyncDamperRule":
                            // The TimeSpan casts read the attributes as XML durations such as
                            // "PT10S". A missing or malformed attribute throws and lands in the
                            // catch below.
                            rule = new SlidingWindowSyncDamperRule((string)element.Attribute("filePattern"),
                                (TimeSpan)element.Attribute("maxAgeBeforeUpdate"),
                                (TimeSpan)element.Attribute("coolDownPeriod"));

                            break;
                        default:
                            // Unknown element names leave rule null, so the element is logged and
                            // skipped.
                            Trace.TraceError("Deserialization of {0} failed, not know type.", element);
                            break;

                    }

                }
                catch (Exception ex)
                {
                    // The failing element is logged together with a sample document showing the
                    // expected format, and reading moves on to the next element.
                    Trace.TraceError("Deserialization of {0} failed, with exception {1} and continued. The correct format is: \n\n {2}", element, ex, new XDocument(
                        new XElement("DamperRules",
                            new XElement("NoSyncDamperRule",
                                new XAttribute("filePattern", @"App_Data\Composite\Cache\*"),
                                new XAttribute("mode", "both|down|up")),
                            new XElement("SlidingWindowSyncDamperRule",
                                new XAttribute("maxAgeBeforeUpdate", TimeSpan.FromSeconds(4)),
                                new XAttribute("coolDownPeriod", TimeSpan.FromSeconds(10)),
                                              new XAttribute("mode", "both|down|up")))));
                }

                // The yield sits outside the try because C# does not allow yield return inside a
                // try block that has a catch clause.
                if (rule != null)
                    yield return rule;
                rule = null;
            }
        }
    }
}
