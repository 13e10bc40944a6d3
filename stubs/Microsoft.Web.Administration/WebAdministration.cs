// A small working replacement of IIS's configuration API (Microsoft.Web.Administration), which is
// neither on this machine nor served by a registry. It edits an applicationHost.config XML file named
// by the environment variable APPHOST_CONFIG (default applicationHost.config in the working
// directory; a missing file reads as an empty configuration), with only what ppiis calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        private readonly XmlDocument doc = new XmlDocument();
        private readonly string path;

        public ServerManager()
        {
            path = Environment.GetEnvironmentVariable("APPHOST_CONFIG");
            if (string.IsNullOrEmpty(path))
            {
                path = "applicationHost.config";
            }
            if (File.Exists(path))
            {
                doc.Load(path);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("configuration"));
            }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(ConfigurationElement.Child(doc.DocumentElement, "system.applicationHost/sites")); }
        }

        public Configuration GetApplicationHostConfiguration() { return new Configuration(doc.DocumentElement); }

        public void CommitChanges() { doc.Save(path); }
    }

    public class Configuration
    {
        private readonly XmlElement root;

        internal Configuration(XmlElement root) { this.root = root; }

        public ConfigurationSection GetSection(string sectionPath) { return new ConfigurationSection(ConfigurationElement.Child(root, sectionPath)); }

        /// <summary>A location's sections live under &lt;location path="locationPath"&gt;.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XmlElement location = Locations(locationPath).FirstOrDefault();
            if (location == null)
            {
                location = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement("location"));
                location.SetAttribute("path", locationPath);
            }
            return new ConfigurationSection(ConfigurationElement.Child(location, sectionPath));
        }

        public void RemoveLocationPath(string locationPath)
        {
            foreach (XmlElement location in Locations(locationPath).ToList())
            {
                root.RemoveChild(location);
            }
        }

        private IEnumerable<XmlElement> Locations(string locationPath)
        {
            return root.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "location" && e.GetAttribute("path") == locationPath);
        }
    }

    public class ConfigurationElement
    {
        internal readonly XmlElement Element;

        internal ConfigurationElement(XmlElement element) { Element = element; }

        /// <summary>An absent attribute reads as "".</summary>
        public object this[string attributeName]
        {
            // The getter always returns the attribute as a string, where IIS's
            // ConfigurationElement returns the schema's type, such as bool or long, and its
            // default when the attribute is absent, so a cast to a non-string type throws here.
            get { return Element.GetAttribute(attributeName); }
            set { SetAttributeValue(attributeName, value); }
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            string text = value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
            Element.SetAttribute(attributeName, text);
        }

        public ConfigurationElement GetChildElement(string elementName) { return new ConfigurationElement(Child(Element, elementName)); }

        public ConfigurationElementCollection GetCollection() { return new ConfigurationElementCollection(Element); }

        public ConfigurationElementCollection GetCollection(string collectionName) { return new ConfigurationElementCollection(Child(Element, collectionName)); }

        /// <summary>The element at the slash-separated path below parent, created where missing.</summary>
        internal static XmlElement Child(XmlElement parent, string path)
        {
            foreach (string name in path.Split('/'))
            {
                XmlElement next = parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == name);
                parent = next ?? (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            }
            return parent;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement element) : base(element) { }
    }

    /// <summary>The child elements named addElementName of one configuration element.</summary>
    public class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        private readonly string addElementName;
        private readonly Func<XmlElement, T> wrap;

        internal ConfigurationElementCollectionBase(XmlElement element, string addElementName, Func<XmlElement, T> wrap) : base(element)
        {
            this.addElementName = addElementName;
            this.wrap = wrap;
        }

        public T CreateElement() { return CreateElement(addElementName); }

        public T CreateElement(string elementTypeName) { return wrap(Element.OwnerDocument.CreateElement(elementTypeName)); }

        /// <summary>
        /// No key check: a second element with the same key is appended, where IIS refuses a
        /// duplicate collection entry.
        /// </summary>
        public T Add(T element)
        {
            Element.AppendChild(element.Element);
            return element;
        }

        public void Remove(T element) { Element.RemoveChild(element.Element); }

        public void Clear()
        {
            foreach (XmlElement child in Element.ChildNodes.OfType<XmlElement>().ToList())
            {
                Element.RemoveChild(child);
            }
            Element.AppendChild(Element.OwnerDocument.CreateElement("clear"));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == addElementName).Select(wrap).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XmlElement element) : base(element, "add", e => new ConfigurationElement(e)) { }
    }

    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XmlElement sites) : base(sites, "site", e => new Site(e)) { }

        /// <summary>The site of that name, or null.</summary>
        public new Site this[string name] { get { return this.FirstOrDefault(s => s.Element.GetAttribute("name") == name); } }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XmlElement element) : base(element) { }

        public long Id
        {
            get { return long.Parse(Element.GetAttribute("id"), CultureInfo.InvariantCulture); }
            set { SetAttributeValue("id", value); }
        }

        public bool ServerAutoStart
        {
            set { SetAttributeValue("serverAutoStart", value); }
        }

        public ConfigurationElementCollectionBase<Application> Applications
        {
            get { return new ConfigurationElementCollectionBase<Application>(Element, "application", e => new Application(e)); }
        }

        public ConfigurationElementCollectionBase<Binding> Bindings
        {
            get { return new ConfigurationElementCollectionBase<Binding>(Child(Element, "bindings"), "binding", e => new Binding(e)); }
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XmlElement element) : base(element) { }

        public ConfigurationElementCollectionBase<VirtualDirectory> VirtualDirectories
        {
            get { return new ConfigurationElementCollectionBase<VirtualDirectory>(Element, "virtualDirectory", e => new VirtualDirectory(e)); }
        }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XmlElement element) : base(element) { }
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XmlElement element) : base(element) { }

        /// <summary>Kept in the file as hex, the way IIS keeps it.</summary>
        public byte[] CertificateHash
        {
            set { SetAttributeValue("certificateHash", BitConverter.ToString(value).Replace("-", "")); }
        }

        public string CertificateStoreName
        {
            set { SetAttributeValue("certificateStoreName", value); }
        }
    }
}
