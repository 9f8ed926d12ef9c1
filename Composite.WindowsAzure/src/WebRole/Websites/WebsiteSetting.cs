using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Composite.WindowsAzure.Store;
using System.ComponentModel.DataAnnotations;
using Composite.WindowsAzure.WebRole.Websites;

namespace Composite.WindowsAzure.WebRole.Websites
{
    /// <summary>
    /// Represents a setting for a website.
    /// </summary>
    public class WebsiteSetting
    {
        /// <summary>
        /// The file path of the configuration file
        /// </summary>
        public static readonly string WEBSITE_CONFIGFILE = "WebsiteConfiguration.xml";

        /// <summary>
        /// The file path of the last synchronized file
        /// </summary>
        public static readonly string LAST_SYNCHRONIZED_FILE = "LastSynchronized.txt";

        /// <summary>
        /// The file path of the update lock file
        /// </summary>
        public static readonly string UPDATE_LOCK_FILE = "UpdateLock.txt";

        /// <summary>
        /// The value to set <see cref="LAST_SYNCHRONIZED_FILE"/> to that will cause an override.
        /// </summary>
        public static readonly string LAST_SYNCHRONIZED_FILE_OVERRIDE = "override";

        /// <summary>
        /// Defines the default website type.
        /// </summary>
        public const string DEFAULT_WEBSITE_TYPE = "composite-c1";

        /// <summary>
        /// By default, changes agents will write back to the web site.
        /// </summary>
        public const bool DEFAULT_WRITEBACK_SETTING = true;

        /// <summary>
        /// Defines the default down sync method
        /// </summary>
        public const DownSyncModes DEFAULT_DOWNSYNC_MODE = DownSyncModes.Mirror;
        
        private static readonly XName runtimeName = "Runtime";
        private static readonly XName writebackAttr = "writeback";
        private static readonly XName typeAttr = "websiteType";
        private static readonly XName downSyncAttr = "downSyncMode";
        private static readonly XName FtpName = "Ftp";
        private static readonly XName Ftp_PasswordAttribute = "password";
        
        /// <summary>
        /// Defines the sync modes for downsync operations
        /// </summary>
        public enum DownSyncModes
        {
            /// <summary>
            /// Indicates that the file system should simply be mirrored to 
            /// the target store.
            /// </summary>
            Mirror,

            /// <summary>
            /// Indicates that the file system will not be purged and records 
            /// only needs to be added or updated to the target store. 
            /// </summary>
            Copy
        }

        
        /// <summary>
        /// The collection of change triggers that reacts to settings changes
        /// </summary>
        private readonly IEnumerable<WebsiteChangeTrigger> StoreTriggers;

        /// <summary>
        /// Never set; ETags are kept on each trigger's FileProfile instead.
        /// </summary>
        private string ETag
        {
            get;
            set;
        }

        [Required]
        [MaxLength(64)]
        public string Name { get; set; }
        
        [Required]
        public string StoreName { get; set; }

        public bool WriteBackToStore { get; set; }

        public List<WebsiteBinding> Bindings { get; set; }
        public WebsiteFtpSettings Ftp { get; set; }

        public string WebsiteType { get; set; }

        public DownSyncModes DownSyncMode { get; set; }

        /// <summary>
        /// Initializes a new instance of the WebsiteSetting class.
        /// </summary>
        public WebsiteSetting()
        {
            this.WebsiteType = DEFAULT_WEBSITE_TYPE;
            this.WriteBackToStore = DEFAULT_WRITEBACK_SETTING;
            this.DownSyncMode = DEFAULT_DOWNSYNC_MODE;            
            this.Bindings = new List<WebsiteBinding>();
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WebsiteSetting"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="storeName">Name of the store.</param>
        /// <param name="storeAccess">Optional. Set to null to provide the actual settings using property setters </param>
        /// <param name="writeBackToStore">if set to <c>true</c> [write back to store].</param>
        /// <param name="websiteType">Type of the website.</param>
        /// <param name="downSyncMode">The down sync mode.</param>
        /// <exception cref="System.ArgumentNullException">name or storeName is null or empty</exception>
        public WebsiteSetting(string name, string storeName, IStoreAccess storeAccess = null,
            bool writeBackToStore = DEFAULT_WRITEBACK_SETTING, string websiteType = DEFAULT_WEBSITE_TYPE,
            DownSyncModes downSyncMode = DEFAULT_DOWNSYNC_MODE)
            
        {

            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            if (string.IsNullOrEmpty(storeName)) throw new ArgumentNullException("storeName");

            // Triggers exist only with this constructor; the parameterless one leaves
            // StoreTriggers null, so change sets and LoadETags fail on such instances.
            this.StoreTriggers = new List<WebsiteChangeTrigger>()
                {
                    new WebsiteConfigurationChangeTrigger(),
                    new WebsiteFileTouchedTrigger(LAST_SYNCHRONIZED_FILE)
                };
            
            this.Name = name;
            this.StoreName = storeName;
            this.WriteBackToStore = writeBackToStore;
            this.Bindings = new List<WebsiteBinding>();
            this.WebsiteType = websiteType;
            this.DownSyncMode = downSyncMode;
            
            // ETags are loaded before the configuration so the first change set compares against
            // the state seen at load time.
            if (storeAccess != null)
            {
                    this.LoadETags(storeAccess);
                    this.LoadWebsiteConfiguration(storeAccess);
            }
        }

        /// <summary>
        /// Determines whether update for the website-setting is neccessary
        /// </summary>
        /// <param name="storeAccess">The store access.</param>
        /// <returns>True if an update/change has occured, false otherwise</returns>
        public bool IsChanged(IStoreAccess storeAccess)
        {
            // Taking a change set marks it active. An unchanged one is released here; a changed one
            // stays active, so the next GetChangeSet returns it for the caller to apply and release.
            var changeSet = this.GetChangeSet(storeAccess);
            var result = changeSet.IsChanged;
            if (!result) ReleaseChangeSet(changeSet);
            return result;
        }


        /// <summary>
        /// Gets a value indicating whether this instance is updating (i.e awaiting <see cref="ReleaseChangeSet" />).
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is updating; otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdating { get { return this.Completion != null && !this.Completion.IsCompleted; } }

        /// <summary>
        /// Gets or sets the completion task that can be used to await changes being released (an event mechanism :( )
        /// </summary>
        /// <value>
        /// The completion.
        /// </value>
        public Task Completion { get;  set; }

        /// <summary>
        /// Get a change set that reflects changes to the currently configured settings.
        /// </summary>
        /// <param name="storeAccess">The store access to use for verifying settings.</param>
        public WebsiteSettingChangeSet GetChangeSet(IStoreAccess storeAccess)
        {
            if (storeAccess == null) throw new ArgumentNullException("storeAccess");

            WebsiteSettingChangeSet result;
            // While a change set is unreleased, every caller gets that same set; a new one is
            // built only after release.
            if (this.IsUpdating)
            {
                result = this._lazyChangeSet.Value;
            }
            else
            {
                // The second IsUpdating check inside the lock stops two threads from each building
                // a fresh change set.
                lock (this._locksync)
                {
                    if (this.IsUpdating) result = this._lazyChangeSet.Value;
                    else
                    {
                        this._lazyChangeSet = new Lazy<WebsiteSettingChangeSet>(() => GetChangeSetLazy(storeAccess));
                        result = this._lazyChangeSet.Value;
                    }
                }
            }

            return result;
        }
        
        private WebsiteSettingChangeSet GetChangeSetLazy(IStoreAccess storeAccess)
        {

            // Completion is replaced before triggers run, so IsUpdating reports true as long as
            // this set stays unreleased.
            this._source = new TaskCompletionSource<object>();
            this.Completion = this._source.Task;
            // A new key per set lets ReleaseChangeSet reject a stale set.
            this.activeChangeSet = new Lazy<Guid>(Guid.NewGuid);
            var result = new WebsiteSettingChangeSet(this)
            {
                Triggers = this.StoreTriggers.ToDictionary(k => k, v => v.CreateNewState(storeAccess)),
                ChangeKey = this.activeChangeSet.Value
            };
            
            foreach (var trigger in result.Triggers)
            {
                trigger.Key.CheckForChanges(storeAccess, result, trigger.Value);
            }

            return result;         
        }

        private Lazy<Guid> activeChangeSet = new Lazy<Guid>(Guid.NewGuid);
        private TaskCompletionSource<object> _source;

        /// <summary>
        /// Confirms the applying of the change set, this will cause updates/changes in <see cref="IsChanged" /> and this release the <see cref="GetChangeSet"/> next change request. This  
        /// method should be called as soon as the application has handled the change
        /// </summary>
        /// <param name="changeSet">The last change set received from <see cref="IsChanged" />.</param>
        /// <exception cref="System.Exception">GetChangeSet need to be called first</exception>
        /// <exception cref="System.ArgumentException">changeSet.ChangeKey is wrong. Can only commit the last change set</exception>
        public void ReleaseChangeSet(WebsiteSettingChangeSet changeSet)
        {
            // Checked because the lazy key is created only when a change set is built.
            if (!this.activeChangeSet.IsValueCreated) throw new Exception("GetChangeSet need to be called first");
            if (activeChangeSet.Value != changeSet.ChangeKey) throw new ArgumentException("changeSet.ChangeKey is wrong. Can only commit the last change set");

            try
            {
                if (changeSet.IsChanged)
                {
                    // New trigger states become the baseline only when something changed;
                    // otherwise the old states are kept.
                    foreach (var state in changeSet.Triggers) state.Key.State = state.Value;

                    this.StoreName = changeSet.StoreName.New;
                    this.WriteBackToStore = changeSet.WriteBackToStore.New;
                    this.DownSyncMode = changeSet.DownSyncMode.New;
                    // The bindings are copied into a new list so later edits to the change set do
                    // not alter this setting.
                    this.Bindings = changeSet.Bindings.New.ToList();
                    this.WebsiteType = changeSet.WebsiteType.New;
                }
            }
            catch (Exception ex)
            {
                // The failure is passed to whoever awaits Completion as well as to the caller.
                this._source.SetException(ex);
                throw;
            }

            // Completing the task ends IsUpdating, letting the next GetChangeSet build a fresh
            // set.
            this._source.SetResult(null); // Signals completion
        }

        private readonly object _locksync = new object();
        private Lazy<WebsiteSettingChangeSet> _lazyChangeSet;


        /// <summary>
        /// Loads the ETags for all StoreTriggers.
        /// </summary>
        /// <param name="storeAccess">The store access.</param>
        public void LoadETags(IStoreAccess storeAccess)
        {
            foreach (var trigger in this.StoreTriggers)
            {
                // Each trigger must already hold a FileProfile whose path is known; only its
                // content is refreshed.
                trigger.State.FileProfile = storeAccess.GetFileProfile(trigger.State.FileProfile.Path);
            }
        }


        /// <summary>
        /// Loads the website configuration (replciated at the end of the store)
        /// </summary>
        /// <param name="storeAccess">The store access.</param>
        /// <exception cref="System.ArgumentNullException">storeAccess is null</exception>
        [Obsolete("Use LoadWebsiteConfiguration() instead")]
        public void LoadWebsiteConfiuration(IStoreAccess storeAccess)
        {
            LoadWebsiteConfiguration(storeAccess);
        }

        /// <summary>
        /// Loads the website configuration (replciated at the end of the store)
        /// </summary>
        /// <param name="storeAccess">The store access.</param>
        /// <exception cref="System.ArgumentNullException">storeAccess is null</exception>
        public void LoadWebsiteConfiguration(IStoreAccess storeAccess)
        {
            if (storeAccess == null) throw new ArgumentNullException("storeAccess");

            var doc = storeAccess.GetXDocument(WEBSITE_CONFIGFILE);

            // Bindings are added to the existing list, so loading twice doubles them.
            FromXDocument(doc);            
        }

        /// <summary>
        /// Save the website settings to the store
        /// </summary>
        /// <param name="storeAccess">The store access to use</param>
        [Obsolete("Use LoadWebsiteConfiguration() instead")]
        public void SaveWebsiteConfiuration(IStoreAccess storeAccess)
        {
            SaveWebsiteConfiguration(storeAccess);
        }

        /// <summary>
        /// Save the website settings to the store
        /// </summary>
        /// <param name="storeAccess">The store access to use</param>
        public void SaveWebsiteConfiguration(IStoreAccess storeAccess)
        {
            var doc = this.ToXDocument();
            storeAccess.SaveXDocument(doc, WEBSITE_CONFIGFILE);
        }


        public void FromXDocument(XDocument document)
        {
            // Traced without the FTP password.
            var traced = new XDocument(document);
            traced.Root.Element(FtpName)?.SetAttributeValue(Ftp_PasswordAttribute, null);
            Trace.TraceInformation("Loaded the following config file: {0}", traced);

            var bindingsElm = document.Root.Element("Bindings");
            var runtimeElm = document.Root.Element(runtimeName);
            // Both sections are required; an empty Bindings element is fine, a missing one is not.
            if (runtimeElm == null) throw new InvalidOperationException("'Runtime' element is missing");
            if (bindingsElm == null) throw new InvalidOperationException("'Bindings' element is missing");

            // A missing writeback attribute makes the explicit bool cast throw, so writeback is
            // required too.
            this.WriteBackToStore = (bool)runtimeElm.Attribute(writebackAttr);
            this.WebsiteType = (string)runtimeElm.Attribute(typeAttr) ?? DEFAULT_WEBSITE_TYPE;
            var downSync = (string) runtimeElm.Attribute(downSyncAttr);
            if (downSync == null)
            {
                this.DownSyncMode = DEFAULT_DOWNSYNC_MODE;
            }
            else
            {
                // Matched case-insensitively, so "Copy" and "COPY" both pick Copy.
                switch (downSync.ToLower())
                {
                    case "mirror":
                        this.DownSyncMode = DownSyncModes.Mirror;
                        break;
                    case "copy":
                        this.DownSyncMode = DownSyncModes.Copy;
                        break;
                    // An unknown value falls back to Mirror with a warning rather than failing the
                    // load.
                    default:
                        this.DownSyncMode = DEFAULT_DOWNSYNC_MODE;
                        Trace.TraceWarning("{0} is an incorrect value for the downSyncMode, switched to Mirror ", downSync);
                        break;
                }
            }

            foreach (XElement bindingElm in bindingsElm.Elements("Binding"))
            {
                var setting = new WebsiteBinding();

                var hostElement = bindingElm.Attribute("hostname");
                if (hostElement != null)
                {
                    setting.Hostname = (string)hostElement;
                }

                var portElement = bindingElm.Attribute("port");
                if (portElement != null)
                {
                    setting.Port = (int)portElement;
                }
                else
                {
                    // A binding with no port attribute defaults to 80.
                    setting.Port = 80;
                }

                var certificateHashAttribute = bindingElm.Attribute("certificateHash");
                if (certificateHashAttribute != null)
                {
                    setting.SslThumbprint = (string)certificateHashAttribute;
                }

                // thumbprint is read after certificateHash, so if both are present thumbprint
                // wins.
                var thumbPrintAttribute = bindingElm.Attribute("thumbprint");
                if (thumbPrintAttribute != null)
                {
                    setting.SslThumbprint = (string)thumbPrintAttribute;
                }


                var sniAttribute = bindingElm.Attribute("sni");
                if(sniAttribute != null)
                {
                    setting.UseServerNameIndication = (bool)sniAttribute;
                }
                        

                this.Bindings.Add(setting);
            }

            // Ftp is read last; a missing element sets Ftp to null, clearing any earlier value.
            this.Ftp = WebsiteFtpSettings.FromXml(document.Root);
        }

        /// <summary>
        /// Tries to acquire a file lease which is used to govern which instance that is responsible for updating the 
        /// file system
        /// </summary>
        /// <param name="storeAccess">The storage to use</param>
        /// <returns>true if the lease acquired or false if the lease cannot be acquired.</returns>
        public bool TryGetRollingUpdateLease(IStoreAccessWithLease storeAccess, int updateIntervalInSeconds)
        {
            String unneededLeaseId;

            var lockFile = storeAccess.GetFileProfile(UPDATE_LOCK_FILE);
            try
            {
                // The lock file is created empty if absent because a lease can only be taken on an
                // existing file.
                if (!lockFile.Exist)
                {
                    storeAccess.UploadFile(UPDATE_LOCK_FILE, () => Stream.Null);
                }
            }
            catch (Exception)
            {
                return false;
            }

            // The lease length is capped at 60 seconds; for example, an interval of 300 gives a
            // 60-second lease.
            if (updateIntervalInSeconds > 60)
            {
                updateIntervalInSeconds = 60;
            }

            return storeAccess.TryAcquireLease(
                UPDATE_LOCK_FILE,
                TimeSpan.FromSeconds(updateIntervalInSeconds),
                out unneededLeaseId);
        }


        public XDocument ToXDocument()
        {
            var bindingsElm = new XElement("Bindings");
            bindingsElm.Add(new XComment("<binding port=\"80\" hostname=\"www.domain.com\" certificateHash=\"hash\"> "));
            bindingsElm.Add(new XComment("http://docs.example/WindowsAzure/Configuration/Website/bindings"));

            foreach (var binding in this.Bindings)
            {
                // A binding with no hostname, port or thumbprint is left out entirely.
                if (binding.Hostname == null && binding.Port == 0 && binding.SslThumbprint == null)
                {
                }
                else
                {
                    var bindingElm = new XElement("Binding");
                    if (binding.Hostname != null) bindingElm.Add(new XAttribute("hostname", binding.Hostname));
                    if (binding.Port != 0) bindingElm.Add(new XAttribute("port", binding.Port));
                    // The thumbprint is always written as certificateHash, so a file that used
                    // thumbprint is rewritten under that name.
                    if (binding.SslThumbprint != null) bindingElm.Add(new XAttribute("certificateHash", binding.SslThumbprint));
                    // sni is written only when true, and a missing sni reads back as false.
                    if(binding.UseServerNameIndication) bindingElm.Add(new XAttribute("sni", binding.UseServerNameIndication));

                    bindingsElm.Add(bindingElm);
                }
            }

            var currentRuntimeElement = new XElement(runtimeName,
                                                     new XAttribute(writebackAttr, this.WriteBackToStore),
                                                     new XAttribute(typeAttr, this.WebsiteType ?? DEFAULT_WEBSITE_TYPE),
                                                     new XAttribute(downSyncAttr, this.DownSyncMode));

            var document = new XDocument(new XElement("Configuration",
                                                      new XComment(
                                                          "Set runtime Writeback to true or false : http://docs.example/WindowsAzure/Configuration/Website/Writeback"),
                                                      new XComment(string.Format("Website Type will default to '{0}' ",
                                                                                 DEFAULT_WEBSITE_TYPE)),
                                                      new XComment(string.Format("DownSync mode will default to '{0}' ",
                                                                                 DEFAULT_DOWNSYNC_MODE)),
                                                      currentRuntimeElement, bindingsElm,
                                                      this.Ftp != null ? this.Ftp.ToXml() : null));

            
            return document;
        }


    }
}
