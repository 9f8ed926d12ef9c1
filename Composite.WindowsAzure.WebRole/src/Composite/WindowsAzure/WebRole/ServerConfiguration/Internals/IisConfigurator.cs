using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Composite.WindowsAzure.ServerConfiguration;
using Composite.WindowsAzure.WebRole.Websites;
using Microsoft.Web.Administration;

namespace Composite.WindowsAzure.WebRole.ServerConfiguration.Internals
{
    /// <summary>
    /// Drives the web server through its administration API; the HTTP server's SSL certificate
    /// bindings through netsh.
    /// </summary>
    internal class IisConfigurator : IIisManager
    {
        // Each commit writes the whole configuration, so calls from parallel site checks and from
        // every instance of this class take their turn.
        private static readonly object ServerManagerLock = new object();

        public void SetApplicationPoolIdleTimeout(TimeSpan idleTimeout)
        {
            // The lock is held from opening the configuration until it is disposed, so no other
            // caller commits in between.
            lock (ServerManagerLock)
            using (var serverManager = new ServerManager())
            {
                // The defaults carry the timeout to pools made later (one per site).
                serverManager.ApplicationPoolDefaults.ProcessModel.IdleTimeout = idleTimeout;
                foreach (var pool in serverManager.ApplicationPools)
                {
                    pool.ProcessModel.IdleTimeout = idleTimeout;
                }
                serverManager.CommitChanges();
            }

            Trace.TraceInformation("IisConfigurator: application pool idle timeout set to {0}", idleTimeout);
        }

        public void ClearAllSites()
        {
            lock (ServerManagerLock)
            using (var serverManager = new ServerManager())
            {
                var names = serverManager.Sites.Select(s => s.Name).ToList();
                // Only sites are removed. Their application pools remain, and CreateSite reuses a
                // pool of the same name.
                serverManager.Sites.Clear();
                serverManager.CommitChanges();

                Trace.TraceInformation("IisConfigurator: deleted sites: '{0}'", string.Join("', '", names));
            }
        }

        public void ClearSSLCertBindings()
        {
            var bindings = Regex.Matches(CommandLine.Run("netsh", "http show sslcert"), @"^\s*(IP|Hostname):port\s*:\s*(\S+)", RegexOptions.Multiline);
            foreach (Match binding in bindings)
            {
                var key = binding.Groups[1].Value == "IP" ? "ipport" : "hostnameport";
                // Each binding needs its own netsh call. A failure throws and leaves the remaining
                // bindings in place.
                CommandLine.Run("netsh", "http delete sslcert " + key + "=" + binding.Groups[2].Value);

                Trace.TraceInformation("IisConfigurator: deleted SSL certificate binding {0}", binding.Groups[2].Value);
            }
        }

        public void RestartSite(string name)
        {
            lock (ServerManagerLock)
            using (var serverManager = new ServerManager())
            {
                var site = GetSite(serverManager, name);
                // Stop and Start act on the running server, so no CommitChanges is needed.
                site.Stop();
                site.Start();
            }

            Trace.TraceInformation("IisConfigurator: restarted site '{0}'", name);
        }

        public void UpdateBindings(string name, IEnumerable<WebsiteBinding> bindings)
        {
            lock (ServerManagerLock)
            using (var serverManager = new ServerManager())
            {
                SetBindings(GetSite(serverManager, name), bindings);
                serverManager.CommitChanges();
            }

            Trace.TraceInformation("IisConfigurator: updated bindings of site '{0}'", name);
        }

        public void CreateSite(string name, string path, IEnumerable<WebsiteBinding> bindings, string username, string userPassword)
        {
            lock (ServerManagerLock)
            using (var serverManager = new ServerManager())
            {
                // Each site runs in its own pool, under the given account when it has a password;
                // a pool under an account with no password does not start.
                var pool = serverManager.ApplicationPools[name] ?? serverManager.ApplicationPools.Add(name);
                // Without a password, a reused pool keeps the identity it already has.
                if (!string.IsNullOrEmpty(userPassword))
                {
                    pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                    pool.ProcessModel.UserName = username;
                    pool.ProcessModel.Password = userPassword;
                }

                // A site kept from an earlier start of the role is made again.
                var existing = serverManager.Sites[name];
                if (existing != null)
                {
                    serverManager.Sites.Remove(existing);
                }

                // Add requires a port. SetBindings clears this port 80 binding and adds the given
                // ones instead.
                var site = serverManager.Sites.Add(name, path, 80);
                site.ApplicationDefaults.ApplicationPoolName = pool.Name;
                SetBindings(site, bindings);
                serverManager.CommitChanges();
            }

            Trace.TraceInformation("IisConfigurator: created site '{0}' at '{1}'", name, path);
        }

        public void DeleteSite(string name)
        {
            lock (ServerManagerLock)
            using (var serverManager = new ServerManager())
            {
                // GetSite throws before anything is removed, so an unknown name also leaves its
                // pool in place.
                serverManager.Sites.Remove(GetSite(serverManager, name));
                var pool = serverManager.ApplicationPools[name];
                if (pool != null)
                {
                    serverManager.ApplicationPools.Remove(pool);
                }
                serverManager.CommitChanges();
            }

            Trace.TraceInformation("IisConfigurator: deleted site '{0}'", name);
        }

        private static Site GetSite(ServerManager serverManager, string name)
        {
            var site = serverManager.Sites[name];
            if (site == null)
            {
                throw new InvalidOperationException("No web server site named '" + name + "'");
            }

            return site;
        }

        /// <summary>
        /// IIS binding information is *:port:hostname; a binding with a thumbprint is https with
        /// that certificate from the machine's personal store.
        /// </summary>
        private static void SetBindings(Site site, IEnumerable<WebsiteBinding> bindings)
        {
            // The given bindings replace all existing ones, so callers must pass the full set.
            site.Bindings.Clear();
            foreach (var binding in bindings)
            {
                var bindingInformation = "*:" + binding.Port + ":" + binding.Hostname;
                if (string.IsNullOrEmpty(binding.SslThumbprint))
                {
                    site.Bindings.Add(bindingInformation, "http");
                }
                else
                {
                    // Hex is turned into bytes two characters at a time, so "0A1B" gives {0x0A,
                    // 0x1B}. An odd trailing character is dropped, and a non-hex pair throws
                    // FormatException.
                    var hash = Enumerable.Range(0, binding.SslThumbprint.Length / 2)
                        .Select(i => Convert.ToByte(binding.SslThumbprint.Substring(i * 2, 2), 16)).ToArray();
                    // Sni lets several https hostnames share one IP address and port.
                    site.Bindings.Add(bindingInformation, hash, "My", binding.UseServerNameIndication ? SslFlags.Sni : SslFlags.None);
                }
            }
        }
    }
}
