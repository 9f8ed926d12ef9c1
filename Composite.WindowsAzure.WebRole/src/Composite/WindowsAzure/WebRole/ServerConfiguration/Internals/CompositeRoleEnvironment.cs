/*
 * Adapts the Azure service runtime's static RoleEnvironment to the IRoleEnvironment interface,
 * reading each value live from the current role instance on every access and keeping no state of
 * its own. Plugin lookup is passed on to the web role's global dependency resolver.
 */
using System;
using System.Linq;
using Composite.WindowsAzure.WebRole;
using Composite.WindowsAzure.WebRole.Plugins;
using Microsoft.WindowsAzure.ServiceRuntime;
using IRoleEnvironment = Composite.WindowsAzure.Webrole.ServerConfiguration.IRoleEnvironment;


namespace Composite.WindowsAzure.WebRole.ServerConfiguration.Internals
{
    internal class CompositeRoleEnvironment : IRoleEnvironment
    {
        public bool IsThisTheLowestInstance
        {
            get
            {
                // Takes the number after the last underscore of an instance Id, so an Id ending in
                // "_IN_2" gives 2. With sibling instances numbered 0, 1 and 2, only the instance
                // numbered 0 gets true. A non-numeric suffix makes int.Parse throw.
                var thisId = int.Parse(RoleEnvironment.CurrentRoleInstance.Id.Split('_').Last());
                // Compares only instances of this instance's own role.
                var lowestId =
                    RoleEnvironment.CurrentRoleInstance.Role.Instances
                        .Min(i => int.Parse(i.Id.Split('_').Last()));

                return thisId == lowestId;
            }
        }

        public event EventHandler<RoleEnvironmentChangedEventArgs> Changed
        {
            // Handlers are attached to the static runtime event, so they stay subscribed until
            // removed, whatever happens to this object.
            add { RoleEnvironment.Changed += value; }
            remove { RoleEnvironment.Changed -= value; }
        }

        public event EventHandler<RoleInstanceStatusCheckEventArgs> StatusCheck
        {
            add { RoleEnvironment.StatusCheck += value; }
            remove { RoleEnvironment.StatusCheck -= value; }
        }

        public int NumberOfInstances {
            get
            {
                // Counts the instances of this instance's own role only.
                return RoleEnvironment.CurrentRoleInstance.Role.Instances.Count;
            }
        }

        public T GetActivePlugin<T>() where T : IWebRolePlugin
        {
            return CompositeWebRole.DependencyResolver.GetPlugin<T>();
        }

        public string RoleInstanceId
        {
            get
            {
                return RoleEnvironment.CurrentRoleInstance.Id;
            }
        }
        public string RoleInstanceName
        {
            get
            {
                // Returns the role's name, which all instances of the role share, not the instance
                // Id.
                return RoleEnvironment.CurrentRoleInstance.Role.Name;
            }
        }
        public string DeploymentId
        {
            get
            {
                return RoleEnvironment.DeploymentId;
            }
        }
      
        public string WebsitesPath
        {
            get
            {
                return @"c:\www";
            }
        }
        public string RootPath
        {
            get
            {
                // Reads the local storage resource named "c1" from the role configuration on each
                // access.
                return RoleEnvironment.GetLocalResource("c1").RootPath;
            }
        }
    }
}
