/*
 * Exercises CUtilSPCF and WCEventUtility against a fresh farm copy per test instance. The areas
 * covered are adding and removing the version 2.5 item receivers across content lists, the
 * location tree as <nodes> XML, id lists and search routes, account search and lookup, and checks
 * that read the farm file. Most lookups answer through out or ref parameters.
 * ResolvesUsersAndFiles checks that the bool methods leave those parameters alone when they return
 * false.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AlmeZo.PortalProtect.hookWCUtility;
using AlmeZo.PortalProtect.utilCFUI;
using Microsoft.SharePoint;
using Xunit;

public class UtilCFUITests
{
    /// <summary>
    /// HookWCUtilityTests also uses RootSite to build its items.
    /// </summary>
    internal const string RootSite = "{afb9aaf2-84ef-46e6-bcad-e4d661e532e2}", ProjectsSite = "{6eb3f983-e16d-4c88-ba41-2e66f5180546}";
    internal const string RootWeb = "{76e6b119-77f1-4114-aced-4d45486073ce}", HrWeb = "{b4b4289c-5d7c-4ad3-a3e9-eb93d4c41f0b}",
        BenefitsWeb = "{2e5dfe97-492b-46b8-b616-25a7615f0f71}", NewsWeb = "{837f7c3e-49fb-49c7-97dd-7ff12d596f4e}";
    /// <summary>
    /// FarmNode is the id that stands for the farm at the top of the tree and at the end of every
    /// search route.
    /// </summary>
    const string ContentApp = "{d08a4b79-a316-47c5-b415-2bc6e41879a1}", FarmNode = "{9780C7CE-010F-45a7-AF03-44CB9327EFB4}";

    readonly CUtilSPCF util = new CUtilSPCF();
    readonly string farm = Farm.Fresh();

    /// <summary>
    /// Builds one node exactly as the utility serializes it, with no whitespace, so whole strings
    /// can be compared.
    /// </summary>
    static string Node(string id, string type, string guid, string text, string display, string store)
    {
        return "<node id=\"" + id + "\"><type>" + type + "</type><guid>" + guid + "</guid><text>" + text + "</text><display>" + display + "</display><store>" + store + "</store></node>";
    }

    static string[] Hooks(string farm, string list)
    {
        return Farm.Receivers(farm, list).Where(r => r.EndsWith("2.5.0.0")).ToArray();
    }

    [Fact]
    public void ApplyEventHandlersAddsThenRemovesTheHookOnEveryContentList()
    {
        // Content lists across both site collections and their sub-webs; Tasks is not among them.
        string[] lists = { "Shared Documents", "Links", "Pictures", "Announcements", "HR Documents", "Benefit Forms", "Project Tasks", "Alpha Documents" };
        Assert.True(util.ApplyEventHandlers(true));
        // Applying twice must not duplicate: each list still has exactly one ItemAdding and one
        // ItemUpdating 2.5 receiver.
        Assert.True(util.ApplyEventHandlers(true));
        foreach (string list in lists)
        {
            Assert.Equal(new[] { "ItemAdding Version=2.5.0.0", "ItemUpdating Version=2.5.0.0" }, Hooks(farm, list).OrderBy(r => r).ToArray());
        }
        // Shared Documents ends with three receivers: its own 1.0 receiver plus the two hooks.
        Assert.Equal(3, Farm.Receivers(farm, "Shared Documents").Length);
        Assert.Empty(Hooks(farm, "Tasks"));

        // Removal takes out only the 2.5 hooks, so the 2.0 and 1.0 receivers stay.
        Assert.True(util.ApplyEventHandlers(false));
        Assert.All(lists, list => Assert.Empty(Hooks(farm, list)));
        Assert.Equal(new[] { "ItemAdding Version=2.0.0.0", "ItemUpdating Version=2.0.0.0" }, Farm.Receivers(farm, "Links"));
        Assert.Equal(new[] { "ItemAdded Version=1.0.0.0" }, Farm.Receivers(farm, "Shared Documents"));
    }

    [Fact]
    public void ProcessWebEventHandlerTouchesOnlyThatWebsLists()
    {
        using (SPSite site = new SPSite(new Guid(RootSite)))
        {
            // The call gets the hr web itself. HR Documents gets both hooks while Benefit Forms
            // gets none.
            WCEventUtility.ProcessWebEventHandler(site.OpenWeb(new Guid(HrWeb)), true);
        }
        Assert.Equal(2, Hooks(farm, "HR Documents").Length);
        Assert.Empty(Hooks(farm, "Benefit Forms"));
    }

    [Fact]
    public void LocationTreeAsXml()
    {
        string xml;
        // The store value is the node id, a part in braces or a second id, and the location-type
        // digit that GetDisplayName also takes: 0 farm, 1 web application, 2 site, 3 web, 4 a
        // web's own content.
        util.GetAllFarmNodes("spapp01", "", out xml);
        Assert.Equal("<nodes>" + Node(FarmNode, "Farm", "root", "root", "root", FarmNode + "{root}0") + "</nodes>", xml);

        util.GetAllLocalFarmApp("", out xml);
        Assert.Equal("<nodes>"
            + Node("{960e9ab4-a4db-4e88-ac2b-45c35d5d8ba0}", "WebApp", "http://spapp01:2013/", "SharePoint Central Administration v4", "SharePoint Central Administration v4", "{960e9ab4-a4db-4e88-ac2b-45c35d5d8ba0}{http://spapp01:2013/}1")
            + Node(ContentApp, "WebApp", "http://spwfe01/", "SharePoint - 80", "SharePoint - 80", ContentApp + "{http://spwfe01/}1") + "</nodes>", xml);

        util.GetAllSiteByWebAppUrl("http://spwfe01/", out xml);
        // For sites the store repeats the site id twice before the digit 2.
        Assert.Equal("<nodes>" + Node(RootSite, "Site", "http://spwfe01", "http://spwfe01", "http://spwfe01", RootSite + RootSite + "2")
            + Node(ProjectsSite, "Site", "http://spwfe01/sites/projects", "http://spwfe01/sites/projects", "http://spwfe01/sites/projects", ProjectsSite + ProjectsSite + "2") + "</nodes>", xml);

        util.GetRootWebBySiteUrl("http://spwfe01", out xml);
        // The hr web has sub-webs, so it is a Web node with 3. The root web's own content is a
        // separate EndWeb node with text Default and digit 4. The news web, which has no sub-webs,
        // is an EndWeb node that keeps digit 3.
        Assert.Equal("<nodes>" + Node(RootWeb, "EndWeb", "http://spwfe01", "Default", "http://spwfe01(Default)", RootSite + RootWeb + "4")
            + Node(HrWeb, "Web", "http://spwfe01/hr", "hr", "http://spwfe01/hr", RootSite + HrWeb + "3")
            + Node(NewsWeb, "EndWeb", "http://spwfe01/news", "news", "http://spwfe01/news", RootSite + NewsWeb + "3") + "</nodes>", xml);

        util.GetSubWebsByWebUrl("http://spwfe01/hr", out xml);
        // The hr web's own-content node gets the id HrWeb + "_EndWeb", so it differs from the Web
        // node's id.
        Assert.Equal("<nodes>" + Node(HrWeb + "_EndWeb", "EndWeb", "http://spwfe01/hr", "Default", "http://spwfe01/hr(Default)", RootSite + HrWeb + "4")
            + Node(BenefitsWeb, "EndWeb", "http://spwfe01/hr/benefits", "benefits", "http://spwfe01/hr/benefits", RootSite + BenefitsWeb + "3") + "</nodes>", xml);

        // URLs outside the farm give an empty <nodes></nodes>, not an error.
        util.GetSubWebsByWebUrl("http://elsewhere/x", out xml);
        Assert.Equal("<nodes></nodes>", xml);
        util.GetAllSiteByWebAppUrl("http://elsewhere/", out xml);
        Assert.Equal("<nodes></nodes>", xml);
    }

    [Fact]
    public void DisplayNameByLocationType()
    {
        // Columns are id, second id or URL, location type and expected name. A site id with type
        // 1, or type 7, gives the empty string, and type 4 appends "(default)" here in lower case.
        string[,] cases = {
            { "", "", "0", "SPFARM01" },
            { ContentApp, "http://spwfe01/", "1", "SharePoint - 80" },
            { RootSite, "http://spwfe01/", "1", "" },
            { ProjectsSite, "", "2", "http://spwfe01/sites/projects" },
            { RootSite, HrWeb, "3", "http://spwfe01/hr" },
            { RootSite, HrWeb, "4", "http://spwfe01/hr(default)" },
            { RootSite, HrWeb, "7", "" } };
        for (int i = 0; i < cases.GetLength(0); i++)
        {
            string name;
            util.GetDisplayName(cases[i, 0], cases[i, 1], int.Parse(cases[i, 2]), out name);
            Assert.Equal(cases[i, 3], name);
        }
    }

    [Fact]
    public void IdListsOfSitesWebsAndRoutes()
    {
        string guids;
        util.GetSiteIdsByWebAppUrl("http://spwfe01/", out guids);
        // Each id is followed by a comma, the last one included.
        Assert.Equal(RootSite + "," + ProjectsSite + ",", guids);
        util.GetWebIdsBySiteId(RootSite, out guids);
        // Web ids cover the whole site collection, sub-webs included, starting with the root web.
        Assert.Equal(RootWeb + "," + HrWeb + "," + BenefitsWeb + "," + NewsWeb + ",", guids);
        util.GetSearchRouteByUrl("http://spwfe01/hr/benefits", out guids);
        // The route climbs from the deepest web through its parents, the site, the web application
        // and the farm, with no trailing comma.
        Assert.Equal(BenefitsWeb + "," + HrWeb + "," + RootWeb + "," + RootSite + "," + ContentApp + "," + FarmNode, guids);
        util.GetSearchRouteByUrl("http://elsewhere/", out guids);
        Assert.Equal("", guids);

        StringBuilder parents = new StringBuilder();
        // Parent ids start with the web itself and end with the root web, each followed by a
        // semicolon; the site id is not included.
        Assert.True(util.GetParentWebGUIDs(RootSite, BenefitsWeb, ref parents));
        Assert.Equal(BenefitsWeb + ";" + HrWeb + ";" + RootWeb + ";", parents.ToString());
    }

    [Fact]
    public void SearchesAndNamesAccounts()
    {
        string result;
        // Each match is display name, id and a third number separated by tabs and ended by a
        // semicolon. The domain-qualified query below shows that the login name is searched and
        // that case is ignored.
        util.SearchSiteUser(RootSite, "ad", out result);
        Assert.Equal("Ann Davis\t8\t2;", result);
        util.SearchSiteUser(RootSite, "contoso\\SAL", out result);
        Assert.Equal("Sales Team\t9\t4;", result);
        util.SearchSiteUser(RootSite, "john", out result);
        Assert.Equal("John Smith\t7\t2;", result);
        util.SearchSiteGroup(RootSite, "portal m", out result);
        Assert.Equal("Portal Members\t4\t3;", result);

        util.GetSiteUserName(RootSite, "7", out result);
        Assert.Equal("John Smith", result);
        // Unknown ids and ids that are not numbers give the empty string rather than an exception.
        util.GetSiteUserName(RootSite, "70", out result);
        Assert.Equal("", result);
        util.GetSiteGroupName(RootSite, "5", out result);
        Assert.Equal("Portal Visitors", result);
        util.GetSiteGroupName(RootSite, "five", out result);
        Assert.Equal("", result);
    }

    [Fact]
    public void ResolvesUsersAndFiles()
    {
        string login = "", web = "", url = "";
        StringBuilder groups = new StringBuilder();
        // The groups come back as ids, each followed by a semicolon.
        Assert.True(util.GetLoginName_WebGUID_Url_UserGroups(ProjectsSite, 7, "/hr/HR Documents/benefits.txt", ref login, ref web, ref url, ref groups));
        Assert.Equal(new[] { "CONTOSO\\jsmith", HrWeb, "http://spwfe01/hr/HR Documents/benefits.txt", "12;" }, new[] { login, web, url, groups.ToString() });

        login = web = url = "";
        Assert.True(util.GetLoginName_WebGUID_AbsoluteURL(RootSite, 8, "/sites/projects/alpha", ref login, ref web, ref url));
        Assert.Equal(new[] { "CONTOSO\\adavis", "{17e0c0af-3659-4b2f-9198-057acebf892b}", "http://spwfe01/sites/projects/alpha" }, new[] { login, web, url });

        login = url = "";
        Assert.True(util.GetUserLoginNameAndFileAbsURL(RootSite, 9, "/a.txt", ref login, ref url));
        Assert.Equal("CONTOSO\\sales http://spwfe01/a.txt", login + " " + url);

        // groups is cleared before it is written, so only this user's groups 4 and 5 remain, not
        // the earlier 12.
        Assert.True(util.GetSPGroups(RootSite, 9, ref groups));
        Assert.Equal("4;5;", groups.ToString());
        Assert.True(util.GetUserLoginName(RootSite, 1073741823, ref login));
        Assert.Equal("SHAREPOINT\\system", login);
        Assert.True(util.GetSPSiteServerURL(ProjectsSite, ref url));
        Assert.Equal("http://spwfe01", url);
        Assert.True(util.GetADGroupNamesOfSPGroup(RootSite, 4, ref groups));
        // Member names are each followed by a tab.
        Assert.Equal("CONTOSO\\sales\t", groups.ToString());

        // Every failure below must return false and leave each ref argument unchanged, including
        // groups from the call above. The failures cover unknown user or group ids, an empty GUID
        // and text that is not a GUID.
        login = web = url = "kept";
        Assert.False(util.GetLoginName_WebGUID_Url_UserGroups(RootSite, 99, "/a.txt", ref login, ref web, ref url, ref groups));
        Assert.False(util.GetLoginName_WebGUID_AbsoluteURL(Guid.Empty.ToString("B"), 7, "/a.txt", ref login, ref web, ref url));
        Assert.False(util.GetUserLoginNameAndFileAbsURL(RootSite, 99, "/a.txt", ref login, ref url));
        Assert.False(util.GetSPGroups(RootSite, 99, ref groups));
        Assert.False(util.GetUserLoginName("not a guid", 7, ref login));
        Assert.False(util.GetSPSiteServerURL(Guid.Empty.ToString(), ref url));
        Assert.False(util.GetADGroupNamesOfSPGroup(RootSite, 99, ref groups));
        Assert.Equal("kept kept kept CONTOSO\\sales\t", string.Join(" ", login, web, url, groups));
    }

    [Fact]
    public void ServerListLeavesOutInvalidServers()
    {
        string servers;
        util.GetServerList(out servers);
        // Only the one valid server is listed, followed by "|".
        Assert.Equal("spapp01|", servers);
    }

    [Fact]
    public void DatabasePrivilegeChecksReadTheFarm()
    {
        // Both checks read the farm file that SPFARM names. A valid file gives true, while text
        // that is not XML or a path that does not exist gives false.
        Assert.True(util.CheckDomainUserDatabasePrivilegeForManualScan());
        Assert.True(util.CheckDomainUserDatabasePrivilegeForWCHook());
        File.WriteAllText(farm, "not xml");
        Assert.False(util.CheckDomainUserDatabasePrivilegeForManualScan());
        Environment.SetEnvironmentVariable("SPFARM", farm + ".missing");
        Assert.False(util.CheckDomainUserDatabasePrivilegeForWCHook());
    }
}
