/*
 * Runs the calls in a fixed order and prints each result: four text queries on the console object,
 * the scanner's admin id and one document download, an ItemAdding event built by hand, then one
 * event-log entry. Of the return values, only the download's bool is printed.
 */
using System;
using System.Text;
using AlmeZo.PortalProtect.hookWCUtility;
using AlmeZo.PortalProtect.utilCFUI;
using AlmeZo.PortalProtect.utilSharePointCSharp;
using AlmeZo.PortalProtect.Utilities;
using Microsoft.SharePoint;

// Calls the libraries on the sample farm, as the product's native console and scanner do, and plays
// SharePoint's part for one item being added to a list.
class FarmExample
{
    static void Main()
    {
        CUtilSPCF console = new CUtilSPCF();
        string text;
        console.GetAllLocalFarmApp("", out text);
        Console.WriteLine("GetAllLocalFarmApp: " + text);
        console.GetSubWebsByWebUrl("http://spwfe01", out text);
        Console.WriteLine("GetSubWebsByWebUrl: " + text);
        console.SearchSiteUser("{afb9aaf2-84ef-46e6-bcad-e4d661e532e2}", "j", out text);
        Console.WriteLine("SearchSiteUser: " + text);
        console.GetServerList(out text);
        Console.WriteLine("GetServerList: " + text);

        CUtilSPCSharp scanner = new CUtilSPCSharp();
        int id;
        // The bool result is dropped, so id prints whatever the call left in it; the same variable
        // then takes the file length below.
        scanner.SPGetSiteAdminUserID(out id);
        Console.WriteLine("SPGetSiteAdminUserID: " + id);
        byte[] content;
        bool done = scanner.SPDownloadOneDocumentByWebWithSystem("{afb9aaf2-84ef-46e6-bcad-e4d661e532e2}", "{76e6b119-77f1-4114-aced-4d45486073ce}",
            "{87441dfc-77c3-435b-92bc-fd9cd00ef69d}", out id, out content);
        // Null content prints as empty text; other bytes are decoded as UTF-8, so binary content
        // shows garbled.
        Console.WriteLine("SPDownloadOneDocumentByWebWithSystem: " + done + ", " + id + " bytes: " + (content == null ? "" : Encoding.UTF8.GetString(content)));

        SPItemEventProperties item = new SPItemEventProperties();
        item.SiteId = new Guid("{afb9aaf2-84ef-46e6-bcad-e4d661e532e2}");
        item.WebUrl = "http://spwfe01";
        item.ListId = new Guid("{b8a82499-6e1b-426a-9e29-4a6a66838316}");
        item.ListTitle = "Announcements";
        item.ListItem = new SPListItem("1_.000");
        item.CurrentUserId = 7;
        item.UserLoginName = @"CONTOSO\jsmith";
        item.AfterProperties["Title"] = "Weekly news";
        item.AfterProperties["Body"] = "The canteen opens on Monday.";
        // ItemAdding returns nothing, so the outcome is read back from item; a receiver that sets
        // neither leaves Status at Continue, the enum's first value, and ErrorMessage null, which
        // prints empty.
        new PPItemEventReceiver().ItemAdding(item);
        Console.WriteLine("PPItemEventReceiver.ItemAdding: Status " + item.Status + ", ErrorMessage " + item.ErrorMessage);

        using (utilEventLog eventLog = new utilEventLog("PortalProtect"))
        {
            eventLog.WriteEventLog(utilEventLog.EVTID_TRANSPORT_HOOK_DISABLED, "PortalProtect");
        }
    }
}
