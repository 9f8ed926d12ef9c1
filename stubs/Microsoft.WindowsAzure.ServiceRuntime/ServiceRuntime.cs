// Stand-in for the cloud fabric's Microsoft.WindowsAzure.ServiceRuntime assembly (not on NuGet).
// Only the members the role uses; the role's code runs against it outside the cloud.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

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

    public static class RoleEnvironment
    {
        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;

        public static event EventHandler<RoleInstanceStatusCheckEventArgs> StatusCheck;

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            throw new RoleEnvironmentException("Unknown setting: " + configurationSettingName);
        }

        public static RoleInstance CurrentRoleInstance { get; private set; }

        public static IDictionary<string, Role> Roles { get; private set; } = new Dictionary<string, Role>();

        public static string DeploymentId { get; private set; }

        public static LocalResource GetLocalResource(string localResourceName)
        {
            throw new RoleEnvironmentException("Unknown local resource: " + localResourceName);
        }
    }
}
