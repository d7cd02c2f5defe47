// Stand-in for Microsoft.Web.Administration (IIS's configuration API), which no registry serves and which needs IIS.
// Only the members the installer's custom actions call, working on an applicationHost.config file: the one in
// System32\inetsrv\config, as IIS keeps it (on Mono the System folder is "", so inetsrv/config under the current
// folder). Passwords are kept in plain text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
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
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config"))
        {
        }

        public ServerManager(string applicationHostConfigurationPath)
        {
            path = applicationHostConfigurationPath;
            document = XDocument.Load(path);
            Sites = new SiteCollection(Section("sites"));
            ApplicationPools = new ApplicationPoolCollection(Section("applicationPools"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges() => document.Save(path);

        public void Dispose()
        {
        }

        private XElement Section(string name)
        {
            XElement host = Child(document.Root, "system.applicationHost");
            return Child(host, name);
        }

        /// <summary>
        /// Reading Bindings, ProcessModel or a section adds an empty element when it is missing,
        /// and CommitChanges then saves it. IIS's API reads absent elements from schema defaults
        /// without writing them.
        /// </summary>
        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    public sealed class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement sites;

        internal SiteCollection(XElement sites) => this.sites = sites;

        public int Count => sites.Elements("site").Count();

        /// <summary>Adds a site with its root application in physicalPath and one http binding on port.</summary>
        public Site Add(string name, string physicalPath, int port)
        {
            if (this.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A site named " + name + " already exists.", nameof(name));
            long id = sites.Elements("site").Select(s => (long?)s.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            var site = new XElement("site",
                new XAttribute("name", name),
                new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:" + port + ":"))));
            XElement last = sites.Elements("site").LastOrDefault();
            if (last != null)
                last.AddAfterSelf(site);
            else
                sites.AddFirst(site);
            return new Site(site);
        }

        public void Remove(Site element) => element.Element.Remove();

        public IEnumerator<Site> GetEnumerator() => sites.Elements("site").Select(e => new Site(e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Site
    {
        internal Site(XElement element) => Element = element;

        internal XElement Element { get; }

        public string Name => (string)Element.Attribute("name");

        public BindingCollection Bindings => new BindingCollection(ServerManager.Child(Element, "bindings"));
    }

    public sealed class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement bindings;

        internal BindingCollection(XElement bindings) => this.bindings = bindings;

        public int Count => bindings.Elements("binding").Count();

        /// <summary>Adds a binding; like IIS, it refuses a second one with the same protocol and information.</summary>
        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            if (this.Any(b => b.Protocol == bindingProtocol && b.BindingInformation == bindingInformation))
                throw new InvalidOperationException("Cannot add duplicate collection entry of type 'binding' with combined key attributes 'protocol, bindingInformation' respectively set to '" + bindingProtocol + ", " + bindingInformation + "'");
            var binding = new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation));
            bindings.Add(binding);
            return new Binding(binding);
        }

        /// <summary>Adds an https binding that uses the certificate with this hash from the named store.</summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            Binding binding = Add(bindingInformation, "https");
            if (certificateHash != null)
                binding.Element.SetAttributeValue("certificateHash", BitConverter.ToString(certificateHash).Replace("-", ""));
            binding.Element.SetAttributeValue("certificateStoreName", certificateStoreName);
            return binding;
        }

        public void RemoveAt(int index) => bindings.Elements("binding").ElementAt(index).Remove();

        public IEnumerator<Binding> GetEnumerator() => bindings.Elements("binding").Select(e => new Binding(e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Binding
    {
        internal Binding(XElement element) => Element = element;

        internal XElement Element { get; }

        public string Protocol => (string)Element.Attribute("protocol");

        public string BindingInformation => (string)Element.Attribute("bindingInformation");

        public byte[] CertificateHash
        {
            get
            {
                string hex = (string)Element.Attribute("certificateHash");
                if (string.IsNullOrEmpty(hex))
                    return null;
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public string CertificateStoreName => (string)Element.Attribute("certificateStoreName");
    }

    public sealed class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly XElement pools;

        internal ApplicationPoolCollection(XElement pools) => this.pools = pools;

        /// <summary>The pool with this name, or null.</summary>
        public ApplicationPool this[string name]
        {
            get
            {
                XElement pool = pools.Elements("add").FirstOrDefault(p => string.Equals((string)p.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                return pool == null ? null : new ApplicationPool(pool);
            }
        }

        public IEnumerator<ApplicationPool> GetEnumerator() => pools.Elements("add").Select(e => new ApplicationPool(e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ApplicationPool
    {
        private readonly XElement element;

        internal ApplicationPool(XElement element) => this.element = element;

        public string Name => (string)element.Attribute("name");

        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(ServerManager.Child(element, "processModel"));
    }

    public sealed class ApplicationPoolProcessModel
    {
        private readonly XElement element;

        internal ApplicationPoolProcessModel(XElement element) => this.element = element;

        public ProcessModelIdentityType IdentityType
        {
            // An absent identityType reads as ApplicationPoolIdentity. IIS would inherit it from
            // applicationPoolDefaults, which this stub never reads.
            get => (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), (string)element.Attribute("identityType") ?? "ApplicationPoolIdentity");
            set => element.SetAttributeValue("identityType", value.ToString());
        }

        public string UserName
        {
            get => (string)element.Attribute("userName") ?? "";
            set => element.SetAttributeValue("userName", value);
        }

        public string Password
        {
            get => (string)element.Attribute("password") ?? "";
            set => element.SetAttributeValue("password", value);
        }
    }
}
