/*
 * Keeps the C1 Console enabled on a single role instance for each composite-c1 website that writes
 * back to the store. On each periodic check it gathers added sites, plus updated sites whose
 * write-back flag, website type or file-touched trigger state changed. Sites that write back are
 * recorded in _scaledOut, and each gathered site gets the enabled attribute of its console access
 * file rewritten. Because the lowest instance can change when the role environment changes, the
 * Changed handler reapplies the setting for every site in _scaledOut.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Composite.WindowsAzure.WebRole.Plugins
{
    using Composite.WindowsAzure.Configuration;
    using Composite.WindowsAzure.ServerConfiguration;
    using Composite.WindowsAzure.Webrole.ServerConfiguration;
    using Composite.WindowsAzure.WebRole.Websites;

    using Microsoft.WindowsAzure.ServiceRuntime;

    public class C1ConsolePlugin : IWebRolePlugin
    {
        private readonly IDirectoryManager _dirManager;
        private readonly IRoleEnvironment _roleEnvironment;
        private readonly IIisManager _iisConfigurator;

        /// <summary>
        /// Relative to each site's folder under WwwDirectory.
        /// </summary>
        static readonly string ACCESSFILE = @"App_Data\Composite\Configuration\" + "C1ConsoleAccess.xml";
        private readonly List<string> _scaledOut = new List<string>();

        public C1ConsolePlugin(IDirectoryManager dirManager, IRoleEnvironment environment, IIisManager iisManager)
        {
            this._dirManager = dirManager;
            _roleEnvironment = environment;
            _iisConfigurator = iisManager;

            _roleEnvironment.Changed += RoleEnvironment_Changed;
        }

        private void RoleEnvironment_Changed(object sender, RoleEnvironmentChangedEventArgs e)
        {
            foreach ( var name in _scaledOut )
            {
                this.SetConsoleAccessForSite(name, true);
            }
        }

        public void SetConsoleAccessForSite(string name, bool writeBack)
        {
            try
            {
                var path = Path.Combine(_dirManager.WwwDirectory.FullName, name, ACCESSFILE);

                var setting = XDocument.Load(path);
                var isActive = (bool)setting.Root.Attribute("enabled");

                // True only when writeBack is true and this is the lowest instance; for example,
                // writeBack true on a non-lowest instance writes false. A missing file or
                // attribute throws into the outer catch and is logged.
                var value = writeBack && _roleEnvironment.IsThisTheLowestInstance;
                // The file is saved and the site restarted only when the value changes, so
                // repeated calls leave unchanged sites alone.
                if (value != isActive)
                {
                    setting.Root.Attribute("enabled").SetValue(value);
                    setting.Save(path);

                    Trace.TraceInformation("Access for site '{0}' C1 Console has been set : '{1}' on RoleInstance '{2}'", name, value,_roleEnvironment.RoleInstanceId);

                    // A failed restart is logged, but the saved file is kept.
                    try
                    {
                        _iisConfigurator.RestartSite(name);
                    }
                    catch
                    {
                        Trace.TraceWarning("C1ConsolePlugin: failed to restart website '{0}'", name);
                    }

                }
            }
            catch
            {
                Trace.TraceWarning("C1ConsolePlugin : Cloud not load the file '{0}' for site '{1}' on RoleInstance '{2}', are you running a 3.2 site?", ACCESSFILE,name,_roleEnvironment.RoleInstanceId);
            }
        }

        public Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args)
        {
            if ( args.Changed == false )
            {
                return Task.FromResult<object>(null);
            }

            // Both projections have the same anonymous type, so Union drops entries equal in name,
            // write-back and type.
            foreach ( var site in args.Added.Select(s => new { s.Name, WriteBack = s.WriteBackToStore, Type = s.WebsiteType })
                .Union(args.Updated.Where(c => c.WriteBackToStore.IsChanged || c.Triggers.Keys.OfType<WebsiteFileTouchedTrigger>().Any(t => t.State.IsChanged) || c.WebsiteType.IsChanged).Select(c => new { Name = c.WebsiteName, WriteBack = c.WriteBackToStore.New, Type = c.WebsiteType.New }))
                .Where(c => c.Type.Equals("composite-c1")))
            {

                // scaling
                if ( site.WriteBack)
                {
                    // Guarded so a site is listed once and the Changed handler processes it once.
                    if (_scaledOut.Contains(site.Name) == false)
                    {
                        _scaledOut.Add(site.Name);
                    }
                }
                else
                {
                    _scaledOut.RemoveAll(s => s == site.Name);
                }

                SetConsoleAccessForSite(site.Name, site.WriteBack);
            }

            return Task.FromResult<object>(null);
        }

        public int Priority
        {
            get { return WebrolePluginPriority.LOW; }
        }

        public Task InitializePluginAsync()
        {
            return Task.FromResult<object>(null);
        }

        public void Dispose()
        {
        }
    }
}
