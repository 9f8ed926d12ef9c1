// Stand-in for the IIS administration assembly Microsoft.Web.Administration (ships with IIS, not
// on NuGet). Only the members the role uses. The web server's configuration is a small XML file,
// IIS_STATE_FILE or <temp>/iis-standin/applicationHost.xml, which starts as a fresh IIS install
// (the Default Web Site in DefaultAppPool). CommitChanges writes the sites and application pools
// there and, as IIS does, an HTTP server SSL certificate binding for each https binding with a
// certificate hash (sslCertificates, which the netsh stand-in in stubs/tools lists and deletes).
// Site Start/Stop write the site's state at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    [Flags]
    public enum SslFlags
    {
        None = 0,
        Sni = 1
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    public sealed class ServerManager : IDisposable
    {
        private const string DefaultState =
            "<webServer>" +
            "<applicationPools><applicationPoolDefaults idleTimeout=\"00:20:00\" />" +
            "<add name=\"DefaultAppPool\" identityType=\"ApplicationPoolIdentity\" idleTimeout=\"00:20:00\" /></applicationPools>" +
            "<sites><site name=\"Default Web Site\" id=\"1\" physicalPath=\"%SystemDrive%\\inetpub\\wwwroot\" applicationPool=\"DefaultAppPool\" state=\"Started\">" +
            "<binding protocol=\"http\" bindingInformation=\"*:80:\" /></site></sites>" +
            "<sslCertificates /><features /></webServer>";

        public ServerManager()
        {
            var root = Load().Root;
            var pools = root.Element("applicationPools");
            ApplicationPoolDefaults = new ApplicationPoolDefaults();
            ApplicationPoolDefaults.ProcessModel.Read(pools.Element("applicationPoolDefaults"));
            ApplicationPools = new ApplicationPoolCollection(ApplicationPoolDefaults);
            foreach (var element in pools.Elements("add"))
            {
                var pool = new ApplicationPool((string)element.Attribute("name"));
                pool.ProcessModel.Read(element);
                ApplicationPools.Items.Add(pool);
            }

            Sites = new SiteCollection();
            foreach (var element in root.Element("sites").Elements("site"))
            {
                var site = new Site((string)element.Attribute("name"), (long)element.Attribute("id"), (string)element.Attribute("physicalPath"));
                site.ApplicationDefaults.ApplicationPoolName = (string)element.Attribute("applicationPool");
                site.State = (ObjectState)Enum.Parse(typeof(ObjectState), (string)element.Attribute("state"));
                foreach (var binding in element.Elements("binding"))
                {
                    site.Bindings.Items.Add(new Binding
                    {
                        Protocol = (string)binding.Attribute("protocol"),
                        BindingInformation = (string)binding.Attribute("bindingInformation"),
                        CertificateHash = binding.Attribute("certificateHash") == null ? null : FromHex((string)binding.Attribute("certificateHash")),
                        CertificateStoreName = (string)binding.Attribute("certificateStoreName"),
                        SslFlags = binding.Attribute("sslFlags") == null ? SslFlags.None : (SslFlags)Enum.Parse(typeof(SslFlags), (string)binding.Attribute("sslFlags"))
                    });
                }
                Sites.Items.Add(site);
            }
        }

        public SiteCollection Sites { get; private set; }

        public ApplicationPoolCollection ApplicationPools { get; private set; }

        public ApplicationPoolDefaults ApplicationPoolDefaults { get; private set; }

        public void CommitChanges()
        {
            var document = Load();
            var root = document.Root;
            root.Element("applicationPools").ReplaceWith(new XElement("applicationPools",
                ApplicationPoolDefaults.ProcessModel.Write(new XElement("applicationPoolDefaults")),
                ApplicationPools.Select(p => p.ProcessModel.Write(new XElement("add", new XAttribute("name", p.Name))))));
            root.Element("sites").ReplaceWith(new XElement("sites", Sites.Select(s =>
                new XElement("site",
                    new XAttribute("name", s.Name),
                    new XAttribute("id", s.Id),
                    new XAttribute("physicalPath", s.PhysicalPath),
                    new XAttribute("applicationPool", s.ApplicationDefaults.ApplicationPoolName ?? "DefaultAppPool"),
                    new XAttribute("state", s.State),
                    s.Bindings.Select(b => new XElement("binding",
                        new XAttribute("protocol", b.Protocol),
                        new XAttribute("bindingInformation", b.BindingInformation),
                        b.CertificateHash == null ? null : new XAttribute("certificateHash", ToHex(b.CertificateHash)),
                        b.CertificateStoreName == null ? null : new XAttribute("certificateStoreName", b.CertificateStoreName),
                        b.SslFlags == SslFlags.None ? null : new XAttribute("sslFlags", b.SslFlags)))))));

            // The HTTP server's own SSL bindings: kept when the site goes, as on Windows.
            var certificates = root.Element("sslCertificates");
            foreach (var binding in Sites.SelectMany(s => s.Bindings).Where(b => b.CertificateHash != null))
            {
                var parts = binding.BindingInformation.Split(':');
                var key = binding.SslFlags.HasFlag(SslFlags.Sni)
                    ? new XAttribute("hostnameport", parts[2] + ":" + parts[1])
                    : new XAttribute("ipport", "0.0.0.0:" + parts[1]);
                certificates.Elements("sslcert").Where(e => (string)e.Attribute(key.Name) == key.Value).Remove();
                certificates.Add(new XElement("sslcert", key,
                    new XAttribute("certhash", ToHex(binding.CertificateHash)),
                    new XAttribute("storename", binding.CertificateStoreName ?? "My")));
            }

            Save(document);
        }

        /// <summary>
        /// The stub holds nothing open between calls, so Dispose does nothing; the real
        /// ServerManager releases the configuration objects it holds.
        /// </summary>
        public void Dispose()
        {
        }

        internal static string StatePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("IIS_STATE_FILE")
                    ?? Path.Combine(Path.GetTempPath(), "iis-standin", "applicationHost.xml");
            }
        }

        internal static XDocument Load()
        {
            return File.Exists(StatePath) ? XDocument.Load(StatePath) : XDocument.Parse(DefaultState);
        }

        internal static void Save(XDocument document)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StatePath)));
            document.Save(StatePath);
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }

    public abstract class ConfigurationElementCollectionBase<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        public Site this[string name]
        {
            get { return Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Adds a site with the binding *:port: over http.</summary>
        public Site Add(string name, string physicalPath, int port)
        {
            if (this[name] != null)
            {
                throw new ArgumentException("Cannot add duplicate collection entry of type 'site' with unique key attribute 'name' set to '" + name + "'");
            }

            var site = new Site(name, Items.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1, physicalPath);
            site.Bindings.Add("*:" + port + ":", "http");
            Items.Add(site);

            return site;
        }

        public void Remove(Site element)
        {
            Items.Remove(element);
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public sealed class Site
    {
        internal Site(string name, long id, string physicalPath)
        {
            Name = name;
            Id = id;
            PhysicalPath = physicalPath;
            Bindings = new BindingCollection();
            ApplicationDefaults = new ApplicationDefaults();
            State = ObjectState.Started;
        }

        public string Name { get; private set; }

        public long Id { get; private set; }

        internal string PhysicalPath { get; private set; }

        public BindingCollection Bindings { get; private set; }

        public ApplicationDefaults ApplicationDefaults { get; private set; }

        public ObjectState State { get; internal set; }

        public ObjectState Start()
        {
            return SetState(ObjectState.Started);
        }

        public ObjectState Stop()
        {
            return SetState(ObjectState.Stopped);
        }

        private ObjectState SetState(ObjectState state)
        {
            var document = ServerManager.Load();
            var element = document.Root.Element("sites").Elements("site").FirstOrDefault(e => (string)e.Attribute("name") == Name);
            if (element == null)
            {
                // A site that was added but not yet committed is not in the file, so it can't be
                // started or stopped. IIS fails here with a COMException carrying the same
                // message, while this stub throws an InvalidOperationException.
                throw new InvalidOperationException("The object identifier does not represent a valid object. (site '" + Name + "')");
            }

            element.SetAttributeValue("state", state);
            ServerManager.Save(document);
            State = state;

            return state;
        }
    }

    public sealed class ApplicationDefaults
    {
        public string ApplicationPoolName { get; set; }
    }

    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            var binding = new Binding { BindingInformation = bindingInformation, Protocol = bindingProtocol };
            Items.Add(binding);

            return binding;
        }

        /// <summary>Adds an https binding with this certificate.</summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName, SslFlags sslFlags)
        {
            var binding = Add(bindingInformation, "https");
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateStoreName;
            binding.SslFlags = sslFlags;

            return binding;
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public sealed class Binding
    {
        public string Protocol { get; internal set; }

        public string BindingInformation { get; internal set; }

        public byte[] CertificateHash { get; internal set; }

        public string CertificateStoreName { get; internal set; }

        public SslFlags SslFlags { get; internal set; }
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        private readonly ApplicationPoolDefaults _defaults;

        internal ApplicationPoolCollection(ApplicationPoolDefaults defaults)
        {
            _defaults = defaults;
        }

        public ApplicationPool this[string name]
        {
            get { return Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Adds a pool that takes its process model from the defaults.</summary>
        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool(name);
            // The idle timeout is the only setting copied from the defaults, and the identity type
            // keeps the constructor's ApplicationPoolIdentity. IIS, in contrast, lets a new pool
            // inherit every applicationPoolDefaults setting. CommitChanges then writes
            // identityType on each pool, so later changes to the defaults don't reach existing
            // pools.
            pool.ProcessModel.IdleTimeout = _defaults.ProcessModel.IdleTimeout;
            Items.Add(pool);

            return pool;
        }

        public void Remove(ApplicationPool element)
        {
            Items.Remove(element);
        }
    }

    public sealed class ApplicationPool
    {
        internal ApplicationPool(string name)
        {
            Name = name;
            ProcessModel = new ApplicationPoolProcessModel();
        }

        public string Name { get; private set; }

        public ApplicationPoolProcessModel ProcessModel { get; private set; }
    }

    public sealed class ApplicationPoolDefaults
    {
        public ApplicationPoolDefaults()
        {
            ProcessModel = new ApplicationPoolProcessModel();
        }

        public ApplicationPoolProcessModel ProcessModel { get; private set; }
    }

    public sealed class ApplicationPoolProcessModel
    {
        public ApplicationPoolProcessModel()
        {
            IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
            IdleTimeout = TimeSpan.FromMinutes(20);
        }

        public ProcessModelIdentityType IdentityType { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public TimeSpan IdleTimeout { get; set; }

        internal void Read(XElement element)
        {
            if (element.Attribute("identityType") != null)
            {
                IdentityType = (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), (string)element.Attribute("identityType"));
            }
            UserName = (string)element.Attribute("userName");
            Password = (string)element.Attribute("password");
            IdleTimeout = TimeSpan.Parse((string)element.Attribute("idleTimeout"));
        }

        internal XElement Write(XElement element)
        {
            element.Add(new XAttribute("identityType", IdentityType),
                UserName == null ? null : new XAttribute("userName", UserName),
                Password == null ? null : new XAttribute("password", Password),
                new XAttribute("idleTimeout", IdleTimeout.ToString()));

            return element;
        }
    }
}
