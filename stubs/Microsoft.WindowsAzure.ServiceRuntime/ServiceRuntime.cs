// Stand-in for the cloud fabric's Microsoft.WindowsAzure.ServiceRuntime assembly (not on NuGet).
// Only the members the role uses; the role's code runs against it outside the cloud. RoleEnvironment
// does a plain fabric's part: the role, its settings and instance count come from a
// ServiceConfiguration file, the rest from environment variables (see RoleEnvironment).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart() { return true; }

        public virtual void Run() { }

        public virtual void OnStop() { }
    }

    public class RoleEnvironmentException : Exception
    {
        public RoleEnvironmentException(string message) : base(message) { }
    }

    public class RoleEnvironmentChangedEventArgs : EventArgs { }

    public class RoleInstanceStatusCheckEventArgs : EventArgs
    {
        public bool IsBusy { get; private set; }

        public void SetBusy() { IsBusy = true; }
    }

    public class Role
    {
        public string Name { get; internal set; }

        public ReadOnlyCollection<RoleInstance> Instances { get; internal set; }
    }

    public class RoleInstance
    {
        public string Id { get; internal set; }

        public Role Role { get; internal set; }
    }

    public class LocalResource
    {
        public string RootPath { get; internal set; }
    }

    /// <summary>
    /// Read on first use: ROLE_CONFIGURATION (the ServiceConfiguration file; its first Role is this
    /// role), ROLE_INSTANCE (this instance's number n, id "Role_IN_n", default 0), ROLE_DEPLOYMENT_ID
    /// (default "LocalDeployment") and ROLE_LOCAL_RESOURCES (the folder that holds one folder per local
    /// resource, default the temp folder's role-resources/&lt;instance id&gt;). Every few seconds
    /// StatusCheck is raised and the answer written to the console; Changed is raised first when the
    /// file has been saved since it was read.
    /// </summary>
    public static class RoleEnvironment
    {
        private static readonly TimeSpan StatusCheckPeriod = TimeSpan.FromSeconds(5);

        private static readonly Timer _statusCheckTimer;

        private static string _configurationFile;
        private static DateTime _configurationWriteTime;
        private static Dictionary<string, string> _settings;
        private static string _localResourcesPath;

        static RoleEnvironment()
        {
            Load();
            _statusCheckTimer = new Timer(_ => CheckStatus(), null, StatusCheckPeriod, StatusCheckPeriod);
        }

        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;

        public static event EventHandler<RoleInstanceStatusCheckEventArgs> StatusCheck;

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            string value;
            if (!_settings.TryGetValue(configurationSettingName, out value))
            {
                throw new RoleEnvironmentException("Unknown setting: " + configurationSettingName);
            }
            return value;
        }

        public static RoleInstance CurrentRoleInstance { get; private set; }

        public static IDictionary<string, Role> Roles { get; private set; }

        public static string DeploymentId { get; private set; }

        public static LocalResource GetLocalResource(string localResourceName)
        {
            return new LocalResource { RootPath = Directory.CreateDirectory(Path.Combine(_localResourcesPath, localResourceName)).FullName };
        }

        /// <summary>
        /// Reads the file and the environment variables again and drops the handlers (for tests).
        /// </summary>
        internal static void Reset()
        {
            Changed = null;
            StatusCheck = null;
            Load();
        }

        private static void Load()
        {
            _configurationFile = Environment.GetEnvironmentVariable("ROLE_CONFIGURATION");
            _configurationWriteTime = File.GetLastWriteTimeUtc(_configurationFile);
            var root = XDocument.Load(_configurationFile).Root;
            var ns = root.Name.Namespace;
            var roleElement = root.Element(ns + "Role");

            _settings = roleElement.Element(ns + "ConfigurationSettings").Elements(ns + "Setting")
                .ToDictionary(s => (string)s.Attribute("name"), s => (string)s.Attribute("value"));

            var role = new Role { Name = (string)roleElement.Attribute("name") };
            role.Instances = Enumerable.Range(0, (int)roleElement.Element(ns + "Instances").Attribute("count"))
                .Select(n => new RoleInstance { Id = role.Name + "_IN_" + n, Role = role })
                .ToList().AsReadOnly();
            Roles = new Dictionary<string, Role> { { role.Name, role } };
            CurrentRoleInstance = new RoleInstance { Id = role.Name + "_IN_" + (Environment.GetEnvironmentVariable("ROLE_INSTANCE") ?? "0"), Role = role };

            DeploymentId = Environment.GetEnvironmentVariable("ROLE_DEPLOYMENT_ID") ?? "LocalDeployment";
            _localResourcesPath = Environment.GetEnvironmentVariable("ROLE_LOCAL_RESOURCES")
                ?? Path.Combine(Path.GetTempPath(), "role-resources", CurrentRoleInstance.Id);
        }

        private static void CheckStatus()
        {
            if (File.GetLastWriteTimeUtc(_configurationFile) != _configurationWriteTime)
            {
                Load();
                Console.WriteLine("Changed: {0} read again", _configurationFile);
                Changed?.Invoke(null, new RoleEnvironmentChangedEventArgs());
            }

            var args = new RoleInstanceStatusCheckEventArgs();
            StatusCheck?.Invoke(null, args);
            Console.WriteLine("Status check: {0} is {1}", CurrentRoleInstance.Id, args.IsBusy ? "busy" : "ready");
        }
    }
}
