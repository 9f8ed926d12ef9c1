/*
 * Exposes typed web role settings on top of an ISettingsProvider, turning each raw string into a
 * string, bool, int or TimeSpan. A missing value gets a default, or an ArgumentNullException where
 * the value is required. Most properties read the provider on every access through GetValue, while
 * a few are built once per instance as Lazy values kept in _lazyValues. GetValue asks the provider
 * first and only then uses a default, tracing a warning the first time per setting name across all
 * instances. Connection strings are decrypted with CertificateHelper when the encryption flag is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Composite.WindowsAzure.Configuration.Internals;

namespace Composite.WindowsAzure.Configuration
{
    public class CompositeAzureSettings
    {
        public const string CONFIG_BLOB_CONTAINERNAME = "WebRole.Blob.ContainerName";
        public const string CONFIG_DISPLAYNAME = "WebRole.DisplayName";
        public const string CONFIG_BLOB_CONNECTIONSTRING = "WebRole.Blob.ConnectionString";
        public const string CONFIG_SMTPSERVER_INSTALL = "WebRole.SmtpServer.Install";
        public const string CONFIG_IIS_MANAGEIISCONFIGURATION = "WebRole.Iis.ManageIisConfiguration";
        public const string CONFIG_IIS_APPPOOLTIMEOUT = "WebRole.Iis.AppPoolIdleTimeoutMinutes";
        public const string CONFIG_IIS_DELETEDEFAULTSITES = "WebRole.Iis.DeleteDefaultSites";

        public const string CONFIG_BLOB_CONNECTIONSTRINGENCRYPTED = "WebRole.Blob.ConnectionStringEncrypted";
        public const string CONFIG_MANAGEMENT_DIAGNOSTICS_CONNECTIONSTRING = "WebRole.Diagnostics.ConnectionString";

        public const string CONFIG_MANAGEMENT_ROOT_ADMIN = "WebRole.Management.Email";
        public const string CONFIG_WEBSITE_STATUSFILES_TOUCHRATE_INMINUTES = "Webrole.Blob.StatusFilesTouchRateInMinutes";

        public const string CONFIG_MANAGEMENT_LICENSE_ACCOUNT = "Webrole.License.AccountName";
        public const string CONFIG_MANAGEMENT_LICENSE_KEY = "Webrole.License.Key";

        public const string MICROSOFT_DIAGNOSTICS_CONNECTIONSTRING = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";
        public const string CONFIG_CONCURRENT_DOWNSYNC_FILES = "WebRole.Blob.MaximumDownloadConcurrency";
        public const string WEBROLE_MANAGER_SLEEP_TIMER = "WebRole.Blob.UpdateCheckSleepInMilliSeconds";
        public const string WEBROLE_MANAGER_ROLLING_UPDATE = "WebRole.Manager.RollingUpdate";
        public const string WEBROLE_MANAGER_ROLLING_UPDATE_INTERVAL_IN_SECONDS = "WebRole.Manager.RollingUpdateIntervalInSeconds";

        /// <summary>
        /// Keyed by setting name. Each Lazy runs its lookup once on first read and keeps the
        /// result, so these properties do not see later provider changes.
        /// </summary>
        private readonly Dictionary<string, Lazy<object>> _lazyValues;
        private readonly ISettingsProvider _settingsProvider;
        /// <summary>
        /// Static, so every instance in the process shares the once-per-name warning state; it is
        /// guarded by a lock in GetValue.
        /// </summary>
        private static readonly HashSet<string> _missingSettings = new HashSet<string>();

        public CompositeAzureSettings(ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;
            // Example: with no touch-rate setting, GetIntValue returns 15 and the property yields
            // a 15-minute TimeSpan; a value of "30" yields 30 minutes.
            _lazyValues = new Dictionary<string, Lazy<object>>
                {
                    {CONFIG_WEBSITE_STATUSFILES_TOUCHRATE_INMINUTES, new Lazy<object>(() => TimeSpan.FromMinutes(GetIntValue(CONFIG_WEBSITE_STATUSFILES_TOUCHRATE_INMINUTES,15)))},
                    {CONFIG_MANAGEMENT_LICENSE_ACCOUNT, CreateLazy(CONFIG_MANAGEMENT_LICENSE_ACCOUNT)},
                    {CONFIG_MANAGEMENT_LICENSE_KEY, CreateLazy(CONFIG_MANAGEMENT_LICENSE_KEY)},
                    {CONFIG_MANAGEMENT_ROOT_ADMIN, CreateLazy(CONFIG_MANAGEMENT_ROOT_ADMIN, acceptnull:true)},
                    {CONFIG_CONCURRENT_DOWNSYNC_FILES, new Lazy<object>(() => GetIntValue(CONFIG_CONCURRENT_DOWNSYNC_FILES, 50))},
                    {WEBROLE_MANAGER_SLEEP_TIMER, new Lazy<object>(() => GetIntValue(WEBROLE_MANAGER_SLEEP_TIMER, 5000))}
                };
        }

        /// <summary>
        /// The returned Lazy throws ArgumentNullException on first access when the value is missing
        /// or empty and acceptnull is not set, and Lazy caches that exception for later reads.
        /// </summary>
        private Lazy<object> CreateLazy(string settingname, string defaultvalue = null, bool acceptnull = false)
        {

            return new Lazy<object>(() =>
            {
                // The optional default is passed on, so with no default a missing setting comes
                // back null and reaches the check below.
                var result = GetValue(settingname, defaultvalue);


                if (string.IsNullOrEmpty(result) && !acceptnull)
                {
                    Trace.TraceError("No Default value for the setting {0}, please create a new deployment with this setting specified.",
                                                settingname);
                    throw new ArgumentNullException(settingname);
                }

                return result;
            });
        }




        /// <summary>
        /// RootAdminEmail may be null or empty because its Lazy is built with acceptnull; the two
        /// license properties throw instead.
        /// </summary>
        public virtual string RootAdminEmail => _lazyValues[CONFIG_MANAGEMENT_ROOT_ADMIN].Value as string;
        public virtual string LicenseAccount => _lazyValues[CONFIG_MANAGEMENT_LICENSE_ACCOUNT].Value as string;
        public virtual string LicenseKey => _lazyValues[CONFIG_MANAGEMENT_LICENSE_KEY].Value as string;

        public virtual string ContainerName 
        {
            get
            {
                // Read on every access with no default, so a missing or empty setting reaches the
                // check and throws ArgumentNullException after tracing.
                var result = GetValue(CONFIG_BLOB_CONTAINERNAME);
                if (string.IsNullOrEmpty(result))
                {
                    Trace.TraceError("No Default value for the setting {0}, please create a new deployment with this setting specified.",
                                                CONFIG_BLOB_CONTAINERNAME);
                    throw new ArgumentNullException(CONFIG_BLOB_CONTAINERNAME);
                }
                return result;
            }
        }

        /// <summary>
        /// A missing display name falls back to ContainerName, which throws when the container name
        /// is missing too.
        /// </summary>
        public virtual string DisplayName => GetValue(CONFIG_DISPLAYNAME) ?? ContainerName ?? "Unspecified display name";

        public virtual bool UseEncryption => GetBoolValue(CONFIG_BLOB_CONNECTIONSTRINGENCRYPTED, false);

        public virtual string StorageConnectionString
        {
            get
            {
                var setting = GetValue(CONFIG_BLOB_CONNECTIONSTRING);
                if(string.IsNullOrEmpty(setting))
                {
                    Trace.TraceError("No Default value for the setting {0}, please create a new deployment with this setting specified.",
                                                CONFIG_BLOB_CONNECTIONSTRING);
                    throw new ArgumentNullException(CONFIG_BLOB_CONNECTIONSTRING);
                }

                // The emptiness check runs on the stored text, before decryption.
                if (UseEncryption)
                {
                    setting = CertificateHelper.Decrypt(setting);
                }
                return setting;
            }
        }

        public virtual bool SmtpServerInstall => GetBoolValue(CONFIG_SMTPSERVER_INSTALL, false);

        /// <summary>
        /// Example: with no setting, GetIntValue formats 60, parses it back and returns 60.
        /// </summary>
        public virtual int IisAppPoolIdleTimeoutMinutes => GetIntValue(CONFIG_IIS_APPPOOLTIMEOUT, 60);
        public virtual bool IisDeleteDefaultSites => GetBoolValue(CONFIG_IIS_DELETEDEFAULTSITES, true);

        /// <summary>
        /// Read once per instance; 5000 when the setting is missing.
        /// </summary>
        public virtual int WebRoleManagerSleepTimeInMilliseconds => (int)_lazyValues[WEBROLE_MANAGER_SLEEP_TIMER].Value;

        public virtual bool WebRoleManagerRollingUpdate => GetBoolValue(WEBROLE_MANAGER_ROLLING_UPDATE, false);
        public virtual int WebRoleManagerRollingUpdateIntervalInSeconds => GetIntValue(WEBROLE_MANAGER_ROLLING_UPDATE_INTERVAL_IN_SECONDS, 60);

        public virtual string DiagnosticConnectionString {
            get
            {
                var setting = GetValue(CONFIG_MANAGEMENT_DIAGNOSTICS_CONNECTIONSTRING);

                // Only the WebRole diagnostics string is decrypted; the fallback platform
                // diagnostics setting is returned as read.
                if (this.UseEncryption && setting != null)
                {
                    setting = CertificateHelper.Decrypt(setting);
                }

                return setting ?? GetValue(MICROSOFT_DIAGNOSTICS_CONNECTIONSTRING);

            }
        }

        public virtual bool UseDiagnostics
        {
            get
            {
                string setting;
                // Asks the provider directly, so no default or warning applies. Returns true when
                // either diagnostics setting is found, checking the WebRole one first.
                return _settingsProvider.TryGetSetting(CONFIG_MANAGEMENT_DIAGNOSTICS_CONNECTIONSTRING, out setting) ||
                       _settingsProvider.TryGetSetting(MICROSOFT_DIAGNOSTICS_CONNECTIONSTRING, out setting);
            }
        }

        public virtual bool DefaultDiagnosticsEnabled
        {
            get
            {
                string setting;
                return _settingsProvider.TryGetSetting(MICROSOFT_DIAGNOSTICS_CONNECTIONSTRING, out setting);
            }
        }

        public virtual TimeSpan WebsiteStatusFilesTouchRateInMinutes => (TimeSpan) _lazyValues[CONFIG_WEBSITE_STATUSFILES_TOUCHRATE_INMINUTES].Value;

        /// <summary>
        /// Read once per instance; 50 when the setting is missing.
        /// </summary>
        public int ConcurrentFilesDownload => (int)_lazyValues[CONFIG_CONCURRENT_DOWNSYNC_FILES].Value;

        /// <summary>
        /// Defaults to true, so IIS management stays on unless the setting says False.
        /// </summary>
        public virtual bool ManageIisConfiguration => GetBoolValue(CONFIG_IIS_MANAGEIISCONFIGURATION, true);

        private string GetValue(string settingName, string defaultValue = null)
        {
            return GetValue(settingName, () => defaultValue);
        }

        /// <summary>
        /// The default factory runs only when the provider reports the setting as not found, so a
        /// value that is found but empty is returned as is.
        /// </summary>
        private string GetValue(string settingName, Func<string> defaultValue)
        {
            string setting;

            // Try from provider
            if (_settingsProvider.TryGetSetting(settingName, out setting))
            {
                return setting;
            }

            // Fallback to default
            setting = defaultValue();
            // Warns only when a non-null default is used; Add, under the lock, decides who traces.
            if (setting != null)
            {
                var success = false;
                lock (_missingSettings)
                {
                    success = _missingSettings.Add(settingName);
                }
                if (success)
                {
                    Trace.TraceWarning("Failed to retrieve setting '{0}' from configuration, it do not exist. Defaulting to : '{1}'", settingName, setting);
                }
            }

            return setting;
        }

        private bool GetBoolValue(string settingName, bool defaultValue)
        {
            // The default travels as text: false becomes "False", which bool.Parse accepts, so a
            // missing setting yields the default and traces "False". An empty value found by the
            // provider also yields the default; any other text must parse as a bool, or this
            // throws FormatException.
            var setting = GetValue(settingName, defaultValue.ToString());

            return string.IsNullOrEmpty(setting) ? defaultValue : bool.Parse(setting);
        }

        private int GetIntValue(string settingName, int defaultValue)
        {
            // The default is passed as a method group, so it is formatted only when the setting is
            // missing. int.Parse throws on non-numeric text; an empty value falls back to the default.
            var setting = GetValue(settingName, defaultValue.ToString);

            return string.IsNullOrEmpty(setting) ? defaultValue : int.Parse(setting);
        }

    }
}
