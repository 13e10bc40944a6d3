// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll). SharePoint is a host
// program and is not rebuilt here: this file holds only the types and members that this product
// calls, written from those calls. The farm is one XML file, the stand-in's content database, named
// by the environment variable SPFARM (default farm.xml in the working directory); a missing file or
// one that is not XML makes every entry point throw. Every change a caller makes is written back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Only two of SharePoint's server roles exist here, so a Role attribute naming any other, such
    /// as WebFrontEnd, makes SPServer.Role throw ArgumentException from Enum.Parse.
    /// </summary>
    public enum SPServerRole { Invalid, Application }

    public class SPFarm
    {
        private readonly SPFarmFile file = new SPFarmFile();

        public static SPFarm Local { get { return new SPFarm(); } }

        public string Name { get { return file.Doc.DocumentElement.GetAttribute("Name"); } }

        public List<SPServer> Servers { get { return file.Select("Server").Select(e => new SPServer(e)).ToList(); } }

        /// <summary>
        /// Holds only the one web service, whose Name stays "", so GetValue finds it only with ""
        /// and gives null for any other name; SharePoint's farm lists all of its services.
        /// </summary>
        public SPServiceCollection Services { get { return new SPServiceCollection(new SPWebService(file)); } }
    }

    public class SPServer
    {
        private readonly XmlElement element;

        internal SPServer(XmlElement element) { this.element = element; }

        public string Address { get { return element.GetAttribute("Address"); } }

        public SPServerRole Role { get { return (SPServerRole)Enum.Parse(typeof(SPServerRole), element.GetAttribute("Role")); } }
    }

    public class SPService
    {
        internal string Name = "";
    }

    public class SPServiceCollection
    {
        private readonly List<SPService> services;

        internal SPServiceCollection(params SPService[] services) { this.services = services.ToList(); }

        public T GetValue<T>(string name) where T : SPService
        {
            return services.OfType<T>().FirstOrDefault(s => s.Name == name);
        }
    }

    /// <summary>The content service: its web applications are all but central administration.</summary>
    public class SPWebService : SPService
    {
        private readonly SPFarmFile file;

        internal SPWebService(SPFarmFile file) { this.file = file; }

        public List<SPWebApplication> WebApplications
        {
            get { return file.Select("WebApplication[not(@CentralAdministration='true')]").Select(e => new SPWebApplication(file, e)).ToList(); }
        }
    }

    public class SPWebApplication
    {
        internal readonly SPFarmFile File;
        internal readonly XmlElement Element;

        internal SPWebApplication(SPFarmFile file, XmlElement element)
        {
            File = file;
            Element = element;
        }

        public Guid Id { get { return SPFarmFile.Id(Element); } }

        public string DisplayName { get { return Element.GetAttribute("DisplayName"); } }

        public string DefaultServerComment { get { return Element.GetAttribute("DefaultServerComment"); } }

        /// <summary>
        /// Only the web application's one Url attribute comes back, whereas SharePoint lists every
        /// alternate access mapping.
        /// </summary>
        public List<SPAlternateUrl> AlternateUrls { get { return new List<SPAlternateUrl> { new SPAlternateUrl(new Uri(Element.GetAttribute("Url"))) }; } }

        public List<SPSite> Sites { get { return SPFarmFile.Elements(Element, "Site").Select(e => new SPSite(File, e)).ToList(); } }

        /// <summary>The web application served at the scheme, host and port of requestUri, or null.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            SPFarmFile file = new SPFarmFile();
            XmlElement found = file.Select("WebApplication").FirstOrDefault(e => Uri.Compare(new Uri(e.GetAttribute("Url")), requestUri,
                UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
            return found == null ? null : new SPWebApplication(file, found);
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        private SPAdministrationWebApplication(SPFarmFile file, XmlElement element) : base(file, element) { }

        public static SPAdministrationWebApplication Local
        {
            get
            {
                SPFarmFile file = new SPFarmFile();
                XmlElement found = file.Select("WebApplication[@CentralAdministration='true']").FirstOrDefault();
                return found == null ? null : new SPAdministrationWebApplication(file, found);
            }
        }
    }

    public class SPAlternateUrl
    {
        internal SPAlternateUrl(Uri uri) { Uri = uri; }

        public Uri Uri { get; private set; }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>One loaded copy of the farm file; the objects opened from it share it.</summary>
    internal sealed class SPFarmFile
    {
        internal readonly XmlDocument Doc = new XmlDocument();
        private readonly string path;

        /// <summary>
        /// Each instance loads the file when made, and Save writes this copy's whole document, so
        /// objects opened through separate instances, such as two SPSite objects, do not see each
        /// other's edits, and a save from one drops changes another saved after it loaded; in
        /// SharePoint all objects write to one content database.
        /// </summary>
        internal SPFarmFile()
        {
            path = Environment.GetEnvironmentVariable("SPFARM");
            if (string.IsNullOrEmpty(path))
            {
                path = "farm.xml";
            }
            Doc.Load(path);
        }

        internal void Save() { Doc.Save(path); }

        internal IEnumerable<XmlElement> Select(string xpath) { return Elements(Doc.DocumentElement, xpath); }

        internal static IEnumerable<XmlElement> Elements(XmlNode node, string xpath) { return node.SelectNodes(xpath).Cast<XmlElement>(); }

        internal static Guid Id(XmlElement element) { return new Guid(element.GetAttribute("Id")); }

        /// <summary>True when url is prefix itself or lies below it.</summary>
        internal static bool IsUnder(string url, string prefix)
        {
            url = url.TrimEnd('/');
            prefix = prefix.TrimEnd('/');
            return url.Equals(prefix, StringComparison.OrdinalIgnoreCase) || url.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs secureCode directly under the caller's identity, where SharePoint runs it as the
        /// application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }

    public sealed class SPUserToken
    {
        internal readonly int UserId;

        internal SPUserToken(int userId) { UserId = userId; }
    }

    public class SPBaseCollection<T> : IEnumerable<T> where T : class
    {
        protected readonly List<T> Items;

        internal SPBaseCollection(IEnumerable<T> items) { Items = items.ToList(); }

        public int Count { get { return Items.Count; } }

        public T this[int index] { get { return Items[index]; } }

        /// <summary>The first item that matches; none throws.</summary>
        protected T Find(Func<T, bool> match, string missing)
        {
            T item = Items.FirstOrDefault(match);
            if (item == null)
            {
                throw new ArgumentException(missing);
            }
            return item;
        }

        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPSite : IDisposable
    {
        internal readonly SPFarmFile File;
        internal readonly XmlElement Element;
        private readonly string requestUrl;
        /// <summary>
        /// The token only decides CurrentUser; no permission is checked for that user, whereas
        /// SharePoint opens the site with that user's rights.
        /// </summary>
        private readonly SPUserToken userToken;

        public SPSite(Guid id) : this(id, null) { }

        public SPSite(Guid id, SPUserToken userToken)
        {
            File = new SPFarmFile();
            Element = File.Select("WebApplication/Site").FirstOrDefault(e => SPFarmFile.Id(e) == id);
            if (Element == null)
            {
                throw new FileNotFoundException("The site with the id " + id.ToString("B") + " could not be found.");
            }
            this.userToken = userToken;
        }

        public SPSite(string requestUrl) : this(requestUrl, null) { }

        /// <summary>Opens the site collection whose URL is the longest prefix of requestUrl.</summary>
        public SPSite(string requestUrl, SPUserToken userToken)
        {
            File = new SPFarmFile();
            Element = File.Select("WebApplication/Site").Where(e => SPFarmFile.IsUnder(requestUrl, e.GetAttribute("Url")))
                .OrderByDescending(e => e.GetAttribute("Url").Length).FirstOrDefault();
            if (Element == null)
            {
                throw new FileNotFoundException("The site " + requestUrl + " could not be found.");
            }
            this.requestUrl = requestUrl;
            this.userToken = userToken;
        }

        internal SPSite(SPFarmFile file, XmlElement element)
        {
            File = file;
            Element = element;
        }

        public Guid ID { get { return SPFarmFile.Id(Element); } }

        public string Url { get { return Element.GetAttribute("Url"); } }

        public SPWebApplication WebApplication { get { return new SPWebApplication(File, (XmlElement)Element.ParentNode); } }

        public SPUser SystemAccount
        {
            // First throws InvalidOperationException when no user in the farm file has this login,
            // whereas SharePoint's site always has a system account.
            get { return Users.First(u => string.Equals(u.LoginName, @"SHAREPOINT\system", StringComparison.OrdinalIgnoreCase)); }
        }

        internal SPUser CurrentUser { get { return userToken == null ? null : Users.GetByID(userToken.UserId); } }

        internal SPUserCollection Users { get { return new SPUserCollection(SPFarmFile.Elements(Element, "User").Select(e => new SPUser(this, e))); } }

        internal SPGroupCollection Groups { get { return new SPGroupCollection(SPFarmFile.Elements(Element, "Group").Select(e => new SPGroup(this, e))); } }

        /// <summary>Every web of the collection, the root web first, nested webs included.</summary>
        public SPWebCollection AllWebs { get { return new SPWebCollection(SPFarmFile.Elements(Element, ".//Web").Select(e => new SPWeb(this, e))); } }

        /// <summary>The deepest web holding the URL the site was opened with; the root web when opened by id.</summary>
        public SPWeb OpenWeb()
        {
            if (requestUrl == null)
            {
                return AllWebs[0];
            }
            return AllWebs.Where(w => SPFarmFile.IsUnder(requestUrl, w.Url)).OrderByDescending(w => w.Url.Length).First();
        }

        public SPWeb OpenWeb(Guid gWebId) { return AllWebs[gWebId]; }

        /// <summary>
        /// Close and Dispose release nothing here; SharePoint's free the unmanaged resources behind
        /// the site.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }

    public class SPWebCollection : SPBaseCollection<SPWeb>
    {
        internal SPWebCollection(IEnumerable<SPWeb> webs) : base(webs) { }

        public SPWeb this[Guid id] { get { return Find(w => w.ID == id, "There is no web with the id " + id.ToString("B")); } }
    }

    public class SPWeb : IDisposable
    {
        internal readonly SPSite Site;
        internal readonly XmlElement Element;

        internal SPWeb(SPSite site, XmlElement element)
        {
            Site = site;
            Element = element;
        }

        public Guid ID { get { return SPFarmFile.Id(Element); } }

        public string Name { get { return Element.GetAttribute("Name"); } }

        public string Url { get { return IsRootWeb ? Site.Url : ParentWeb.Url + "/" + Name; } }

        public SPWebCollection Webs { get { return new SPWebCollection(SPFarmFile.Elements(Element, "Web").Select(e => new SPWeb(Site, e))); } }

        public SPWeb ParentWeb { get { return IsRootWeb ? null : new SPWeb(Site, (XmlElement)Element.ParentNode); } }

        public bool IsRootWeb { get { return Element.ParentNode.Name != "Web"; } }

        public SPUser CurrentUser { get { return Site.CurrentUser; } }

        public SPListCollection Lists { get { return new SPListCollection(SPFarmFile.Elements(Element, "List").Select(e => new SPList(this, e))); } }

        /// <summary>The root folder of each list.</summary>
        public List<SPFolder> Folders { get { return SPFarmFile.Elements(Element, "List").Select(e => new SPFolder()).ToList(); } }

        public SPUserCollection SiteUsers { get { return Site.Users; } }

        public SPGroupCollection SiteGroups { get { return Site.Groups; } }

        public SPFile GetFile(Guid uniqueId) { return FindFile(e => SPFarmFile.Id(e) == uniqueId, uniqueId.ToString("B")); }

        /// <summary>strUrl is the file's absolute URL.</summary>
        public SPFile GetFile(string strUrl)
        {
            return FindFile(e => string.Equals(Url + "/" + e.GetAttribute("Url"), strUrl, StringComparison.OrdinalIgnoreCase), strUrl);
        }

        private SPFile FindFile(Func<XmlElement, bool> match, string name)
        {
            XmlElement found = SPFarmFile.Elements(Element, "List/File").FirstOrDefault(match);
            if (found == null)
            {
                throw new FileNotFoundException("The file " + name + " does not exist.");
            }
            return new SPFile(this, found);
        }

        /// <summary>
        /// Nothing is released here either, unlike SharePoint's SPWeb.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }

    /// <summary>
    /// No members here, unlike SharePoint's folder with its name, URL, files and subfolders;
    /// SPWeb.Folders only gives one empty object per list.
    /// </summary>
    public class SPFolder
    {
    }

    public class SPUser
    {
        private readonly SPSite site;
        private readonly XmlElement element;

        internal SPUser(SPSite site, XmlElement element)
        {
            this.site = site;
            this.element = element;
        }

        public int ID { get { return int.Parse(element.GetAttribute("Id")); } }

        public string LoginName { get { return element.GetAttribute("Login"); } }

        public string Name { get { return element.GetAttribute("Name"); } }

        public bool IsDomainGroup { get { return element.GetAttribute("DomainGroup") == "true"; } }

        internal bool IsInGroup(int groupId) { return element.GetAttribute("Groups").Split(' ').Contains(groupId.ToString()); }

        public SPGroupCollection Groups { get { return new SPGroupCollection(site.Groups.Where(g => IsInGroup(g.ID))); } }

        public SPUserToken UserToken { get { return new SPUserToken(ID); } }

        public override string ToString() { return LoginName; }
    }

    public class SPUserCollection : SPBaseCollection<SPUser>
    {
        internal SPUserCollection(IEnumerable<SPUser> users) : base(users) { }

        public SPUser GetByID(int id) { return Find(u => u.ID == id, "User cannot be found: " + id); }
    }

    public class SPGroup
    {
        private readonly SPSite site;
        private readonly XmlElement element;

        internal SPGroup(SPSite site, XmlElement element)
        {
            this.site = site;
            this.element = element;
        }

        public int ID { get { return int.Parse(element.GetAttribute("Id")); } }

        public string Name { get { return element.GetAttribute("Name"); } }

        public SPUserCollection Users { get { return new SPUserCollection(site.Users.Where(u => u.IsInGroup(ID))); } }
    }

    public class SPGroupCollection : SPBaseCollection<SPGroup>
    {
        internal SPGroupCollection(IEnumerable<SPGroup> groups) : base(groups) { }

        public SPGroup GetByID(int id) { return Find(g => g.ID == id, "Group cannot be found: " + id); }
    }

    /// <summary>
    /// These members count 0 to 3 here, while SharePoint gives them 100, 101, 103 and 109, so
    /// casting the same integer gives different members in the two.
    /// </summary>
    public enum SPListTemplateType { GenericList, DocumentLibrary, Links, PictureLibrary }

    public class SPList
    {
        private readonly SPWeb web;
        private readonly XmlElement element;

        internal SPList(SPWeb web, XmlElement element)
        {
            this.web = web;
            this.element = element;
        }

        public Guid ID { get { return SPFarmFile.Id(element); } }

        public string Title { get { return element.GetAttribute("Title"); } }

        public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), element.GetAttribute("Template")); } }

        public SPFieldCollection Fields { get { return new SPFieldCollection(element); } }

        public SPEventReceiverDefinitionCollection EventReceivers { get { return new SPEventReceiverDefinitionCollection(web.Site.File, element); } }

        public void Update() { web.Site.File.Save(); }
    }

    public class SPListCollection : SPBaseCollection<SPList>
    {
        internal SPListCollection(IEnumerable<SPList> lists) : base(lists) { }

        public SPList this[Guid uniqueID] { get { return Find(l => l.ID == uniqueID, "List does not exist: " + uniqueID.ToString("B")); } }
    }

    public enum SPFieldType { Text, Note, URL, Number, DateTime }

    public class SPField
    {
        private readonly XmlElement element;

        internal SPField(XmlElement element) { this.element = element; }

        public SPFieldType Type { get { return (SPFieldType)Enum.Parse(typeof(SPFieldType), element.GetAttribute("Type")); } }
    }

    public class SPFieldCollection
    {
        private readonly XmlElement list;

        internal SPFieldCollection(XmlElement list) { this.list = list; }

        private XmlElement Find(string name) { return SPFarmFile.Elements(list, "Field").FirstOrDefault(e => e.GetAttribute("Name") == name); }

        public bool ContainsField(string fieldName) { return Find(fieldName) != null; }

        public SPField GetFieldByInternalName(string strName)
        {
            XmlElement field = Find(strName);
            if (field == null)
            {
                throw new ArgumentException("Field does not exist: " + strName);
            }
            return new SPField(field);
        }
    }

    public enum SPEventReceiverType { ItemAdding, ItemUpdating, ItemAdded }

    /// <summary>Live: it reads the list's receivers again on every call.</summary>
    public class SPEventReceiverDefinitionCollection
    {
        private readonly SPFarmFile file;
        private readonly XmlElement list;

        internal SPEventReceiverDefinitionCollection(SPFarmFile file, XmlElement list)
        {
            this.file = file;
            this.list = list;
        }

        private List<XmlElement> Receivers { get { return SPFarmFile.Elements(list, "Receiver").ToList(); } }

        public int Count { get { return Receivers.Count; } }

        public SPEventReceiverDefinition this[int index] { get { return new SPEventReceiverDefinition(file, Receivers[index]); } }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            XmlElement receiver = list.OwnerDocument.CreateElement("Receiver");
            receiver.SetAttribute("Type", receiverType.ToString());
            receiver.SetAttribute("Assembly", assembly);
            receiver.SetAttribute("Class", className);
            list.AppendChild(receiver);
            file.Save();
        }
    }

    public class SPEventReceiverDefinition
    {
        private readonly SPFarmFile file;
        private readonly XmlElement element;

        internal SPEventReceiverDefinition(SPFarmFile file, XmlElement element)
        {
            this.file = file;
            this.element = element;
        }

        public SPEventReceiverType Type { get { return (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), element.GetAttribute("Type")); } }

        public string Assembly { get { return element.GetAttribute("Assembly"); } }

        public string Class { get { return element.GetAttribute("Class"); } }

        public void Delete()
        {
            element.ParentNode.RemoveChild(element);
            file.Save();
        }
    }

    /// <summary>A file of a list; its content is kept in base64.</summary>
    public class SPFile
    {
        public enum SPCheckOutStatus { None, LongTerm }

        private readonly SPWeb web;
        private readonly XmlElement element;

        internal SPFile(SPWeb web, XmlElement element)
        {
            this.web = web;
            this.element = element;
        }

        public string Url { get { return element.GetAttribute("Url"); } }

        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }

        public SPUser ModifiedBy { get { return web.SiteUsers.GetByID(int.Parse(element.GetAttribute("ModifiedBy"))); } }

        public SPCheckOutStatus CheckOutStatus
        {
            get { return element.HasAttribute("CheckOut") ? (SPCheckOutStatus)Enum.Parse(typeof(SPCheckOutStatus), element.GetAttribute("CheckOut")) : SPCheckOutStatus.None; }
        }

        public byte[] OpenBinary() { return Convert.FromBase64String(element.InnerText); }

        public void SaveBinary(byte[] file)
        {
            element.InnerText = Convert.ToBase64String(file);
            if (web.CurrentUser != null)
            {
                element.SetAttribute("ModifiedBy", web.CurrentUser.ID.ToString());
            }
            Update();
        }

        public void CheckOut()
        {
            if (CheckOutStatus != SPCheckOutStatus.None)
            {
                throw new InvalidOperationException("The file " + Url + " is checked out.");
            }
            element.SetAttribute("CheckOut", SPCheckOutStatus.LongTerm.ToString());
            Update();
        }

        public void CheckIn(string checkInComment)
        {
            element.RemoveAttribute("CheckOut");
            element.SetAttribute("CheckInComment", checkInComment);
            Update();
        }

        /// <summary>Drops the checkout mark without checking the file in.</summary>
        public void UndoCheckOut()
        {
            element.RemoveAttribute("CheckOut");
            Update();
        }

        /// <summary>A file moved to the recycle bin can no longer be updated.</summary>
        public void Update()
        {
            if (element.HasAttribute("RecycleBinItemId"))
            {
                throw new FileNotFoundException("The file " + Url + " is in the recycle bin.");
            }
            web.Site.File.Save();
        }

        /// <summary>Moves the file into its site's recycle bin and returns the bin item's id.</summary>
        public Guid Recycle()
        {
            Guid itemId = Guid.NewGuid();
            XmlElement bin = (XmlElement)web.Site.Element.SelectSingleNode("RecycleBin")
                ?? (XmlElement)web.Site.Element.AppendChild(element.OwnerDocument.CreateElement("RecycleBin"));
            element.SetAttribute("RecycleBinItemId", itemId.ToString("B"));
            bin.AppendChild(element);
            web.Site.File.Save();
            return itemId;
        }
    }

    public enum SPEventReceiverStatus { Continue, CancelWithError }

    public class SPListItem
    {
        /// <summary>
        /// Public here so a caller can build an item by hand; SharePoint gives list items no public
        /// constructor.
        /// </summary>
        public SPListItem(string name) { Name = name; }

        public string Name { get; private set; }
    }

    /// <summary>Field values of an item being added or updated, in the order they were set.</summary>
    public class SPItemEventDataCollection : IEnumerable
    {
        private readonly List<DictionaryEntry> entries = new List<DictionaryEntry>();

        public object this[string key]
        {
            get { return entries.Where(e => (string)e.Key == key).Select(e => e.Value).FirstOrDefault(); }
            set
            {
                entries.RemoveAll(e => (string)e.Key == key);
                entries.Add(new DictionaryEntry(key, value));
            }
        }

        public IEnumerator GetEnumerator() { return entries.GetEnumerator(); }
    }

    /// <summary>Filled in by whoever plays SharePoint's part.</summary>
    public class SPItemEventProperties
    {
        public SPItemEventProperties() { AfterProperties = new SPItemEventDataCollection(); }

        public Guid SiteId { get; set; }
        public string WebUrl { get; set; }
        public Guid ListId { get; set; }
        public string ListTitle { get; set; }
        public SPListItem ListItem { get; set; }
        public int CurrentUserId { get; set; }
        public string UserLoginName { get; set; }
        public SPItemEventDataCollection AfterProperties { get; private set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ErrorMessage { get; set; }

        public SPWeb OpenWeb() { return new SPSite(WebUrl).OpenWeb(); }
    }

    public class SPListEventProperties
    {
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }

        public virtual void ItemUpdating(SPItemEventProperties properties) { }
    }

    public class SPListEventReceiver
    {
        public virtual void FieldAdding(SPListEventProperties properties) { }

        public virtual void FieldUpdating(SPListEventProperties properties) { }
    }
}
