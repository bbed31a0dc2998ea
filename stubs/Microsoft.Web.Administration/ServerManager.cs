// Stand-in for IIS (Microsoft.Web.Administration), which no registry serves and which needs IIS itself.
// It keeps IIS's state in one XML file in applicationHost.config's own layout, named by the environment
// variable APPHOST_CONFIG (when unset: applicationHost.config in the temp folder). Only the members that
// the project's programs call are here. CommitChanges writes the file; what isn't committed is not written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode { Integrated, Classic }

    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public class ServerManager : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("APPHOST_CONFIG") ?? Path.Combine(Path.GetTempPath(), "applicationHost.config");
        private readonly XDocument document;

        public ServerManager()
        {
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration",
                new XElement("system.applicationHost", new XElement("applicationPools"), new XElement("sites",
                    new XElement("site", new XAttribute("name", "Default Web Site"), new XAttribute("id", 1),
                        new XElement("application", new XAttribute("path", "/"),
                            new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", @"%SystemDrive%\inetpub\wwwroot"))))))));
        }

        private XElement Host
        {
            get { return document.Root.Element("system.applicationHost"); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(Host.Element("applicationPools")); }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(Host.Element("sites")); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(document.Root);
        }

        public void CommitChanges()
        {
            document.Save(path);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>An element of the file: its attributes are read and written by name.</summary>
    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        public object this[string attributeName]
        {
            // Gives the attribute's raw text, or null when it is unset, while the library returns
            // the value typed by IIS's schema, such as a bool or a TimeSpan, and the schema
            // default when unset.
            get { return (string)Element.Attribute(attributeName); }
            set { SetAttributeValue(attributeName, value); }
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName, value is bool ? value.ToString().ToLower() : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        internal ConfigurationElement Child(string name)
        {
            // Reading a child adds an empty element when it is absent, and CommitChanges then
            // writes that element, whereas in IIS a child that is only read leaves the file
            // unchanged.
            if (Element.Element(name) == null) Element.Add(new XElement(name));
            return new ConfigurationElement(Element.Element(name));
        }

        /// <summary>The child element named so whose attribute has the value given, wrapped; null when absent.</summary>
        internal static T Find<T>(XElement parent, string elementName, string attributeName, string value, Func<XElement, T> wrap) where T : class
        {
            var element = parent.Elements(elementName).FirstOrDefault(e => (string)e.Attribute(attributeName) == value);
            return element == null ? null : wrap(element);
        }

        internal T Get<T>(string attributeName, Func<string, T> parse)
        {
            var value = (string)Element.Attribute(attributeName);
            // An unset attribute gives default(T), such as false or TimeSpan.Zero, instead of
            // IIS's schema defaults, such as autoStart true or idleTimeout 20 minutes.
            return value == null ? default(T) : parse(value);
        }
    }

    public class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly XElement pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            this.pools = pools;
        }

        public ApplicationPool this[string name]
        {
            get { return ConfigurationElement.Find(pools, "add", "name", name, e => new ApplicationPool(e)); }
        }

        public ApplicationPool Add(string name)
        {
            // A second pool of the same name is added without any check, whereas IIS refuses
            // duplicate entries in a collection.
            var element = new XElement("add", new XAttribute("name", name));
            pools.Add(element);
            return new ApplicationPool(element);
        }

        public void Remove(ApplicationPool element)
        {
            if (element == null) throw new ArgumentNullException("element");
            element.Element.Remove();
        }

        public IEnumerator<ApplicationPool> GetEnumerator()
        {
            return pools.Elements("add").Select(e => new ApplicationPool(e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public string Name
        {
            get { return (string)this["name"]; }
        }

        public bool AutoStart
        {
            get { return Get("autoStart", bool.Parse); }
            set { SetAttributeValue("autoStart", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return Get("managedPipelineMode", v => (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), v)); }
            set { SetAttributeValue("managedPipelineMode", value); }
        }

        public string ManagedRuntimeVersion
        {
            get { return (string)this["managedRuntimeVersion"]; }
            set { SetAttributeValue("managedRuntimeVersion", value); }
        }

        public ProcessModel ProcessModel
        {
            get { return new ProcessModel(Child("processModel").Element); }
        }

        public Recycling Recycling
        {
            get { return new Recycling(Child("recycling").Element); }
        }
    }

    public class ProcessModel : ConfigurationElement
    {
        internal ProcessModel(XElement element) : base(element)
        {
        }

        public TimeSpan IdleTimeout
        {
            get { return Get("idleTimeout", TimeSpan.Parse); }
            set { SetAttributeValue("idleTimeout", value); }
        }

        public ProcessModelIdentityType IdentityType
        {
            get { return Get("identityType", v => (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), v)); }
            set { SetAttributeValue("identityType", value); }
        }

        public string UserName
        {
            get { return (string)this["userName"]; }
            set { SetAttributeValue("userName", value); }
        }

        public string Password
        {
            get { return (string)this["password"]; }
            // The password is kept as plain text in the file, while IIS keeps this attribute
            // encrypted in applicationHost.config.
            set { SetAttributeValue("password", value); }
        }
    }

    public class Recycling : ConfigurationElement
    {
        internal Recycling(XElement element) : base(element)
        {
        }

        public PeriodicRestart PeriodicRestart
        {
            get { return new PeriodicRestart(Child("periodicRestart").Element); }
        }
    }

    public class PeriodicRestart : ConfigurationElement
    {
        internal PeriodicRestart(XElement element) : base(element)
        {
        }

        public TimeSpan Time
        {
            get { return Get("time", TimeSpan.Parse); }
            set { SetAttributeValue("time", value); }
        }
    }

    public class SiteCollection
    {
        private readonly XElement sites;

        internal SiteCollection(XElement sites)
        {
            this.sites = sites;
        }

        public Site this[string name]
        {
            get { return ConfigurationElement.Find(sites, "site", "name", name, e => new Site(e)); }
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }
    }

    public class ApplicationCollection
    {
        private readonly XElement site;

        internal ApplicationCollection(XElement site)
        {
            this.site = site;
        }

        public Application this[string path]
        {
            get { return ConfigurationElement.Find(site, "application", "path", path, e => new Application(e)); }
        }

        public Application Add(string path, string physicalPath)
        {
            var element = new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
            site.Add(element);
            return new Application(element);
        }

        public void Remove(Application element)
        {
            if (element == null) throw new ArgumentNullException("element");
            element.Element.Remove();
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public string ApplicationPoolName
        {
            get { return (string)this["applicationPool"]; }
            set { SetAttributeValue("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(Element); }
        }
    }

    public class VirtualDirectoryCollection
    {
        private readonly XElement application;

        internal VirtualDirectoryCollection(XElement application)
        {
            this.application = application;
        }

        public VirtualDirectory this[string path]
        {
            get { return ConfigurationElement.Find(application, "virtualDirectory", "path", path, e => new VirtualDirectory(e)); }
        }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public string PhysicalPath
        {
            get { return (string)this["physicalPath"]; }
        }
    }

    public class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        /// <summary>The section at sectionPath inside the location element for locationPath, made when absent.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var location = ConfigurationElement.Find(root, "location", "path", locationPath, e => e);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }
            var section = new ConfigurationElement(location);
            // Any section path is accepted and its elements are made on the spot, whereas IIS
            // throws for a section its schema doesn't declare.
            foreach (var name in sectionPath.Split('/'))
            {
                section = section.Child(name);
            }
            return new ConfigurationSection(section.Element);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }
}
