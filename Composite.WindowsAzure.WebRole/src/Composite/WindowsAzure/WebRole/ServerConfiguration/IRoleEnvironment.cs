/*
 * Abstracts the role runtime: instance identity and rank, instance count, change events, site
 * paths and active-plugin lookup.
 */
namespace Composite.WindowsAzure.Webrole.ServerConfiguration
{
    using System;

    using Microsoft.WindowsAzure.ServiceRuntime;

    using Composite.WindowsAzure.WebRole.Plugins;

    public interface IRoleEnvironment
    {
        /// <summary>
        /// C1ConsolePlugin enables console access only on the instance where this is true.
        /// </summary>
        bool IsThisTheLowestInstance { get; }

        int NumberOfInstances { get; }

        event EventHandler<RoleEnvironmentChangedEventArgs> Changed;

        event EventHandler<RoleInstanceStatusCheckEventArgs> StatusCheck;

        T GetActivePlugin<T>() where T : IWebRolePlugin;

        string RoleInstanceId { get; }
        string RoleInstanceName { get; }
        string DeploymentId { get; }
        
        string WebsitesPath { get; }
        string RootPath { get; }
    }
}
