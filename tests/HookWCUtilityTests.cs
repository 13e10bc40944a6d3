/*
 * Calls the item and list event receivers and PPRealTimeWCHook.CheckListItem in process, with
 * SPItemEventProperties built by Item. The scanner's trace goes to standard error from native
 * code, so Check captures it with Stderr.Capture and cuts out the text handed to the engine. Tests
 * compare that text, the returned bool, and the status and message left on the properties.
 */
using System;
using AlmeZo.PortalProtect.hookWCUtility;
using Microsoft.SharePoint;
using Xunit;

public class HookWCUtilityTests
{
    /// <summary>
    /// The EICAR antivirus test string: content whose scan fails in the violation test below.
    /// </summary>
    const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    const string Announcements = "{b8a82499-6e1b-426a-9e29-4a6a66838316}", Links = "{f0c49013-cc71-4188-ac83-2687b84b18f3}",
        Documents = "{cad43ee6-c91a-4762-8629-9fdd4924cdfd}";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from its own copy of
    /// farm.xml, which SPFARM then names.
    /// </summary>
    readonly string farm = Farm.Fresh();

    /// <summary>SharePoint's part: an item being added to a list of the root web.</summary>
    static SPItemEventProperties Item(string listId, string listTitle, params string[] fields)
    {
        // Every item is added by user 7 on the root site as item.txt. That file name is what the
        // error message falls back to when no title field is given.
        SPItemEventProperties properties = new SPItemEventProperties
        {
            SiteId = new Guid(UtilCFUITests.RootSite), WebUrl = "http://spwfe01", ListId = new Guid(listId), ListTitle = listTitle,
            ListItem = new SPListItem("item.txt"), CurrentUserId = 7, UserLoginName = "CONTOSO\\jsmith"
        };
        // Fields come as name, value pairs and go into AfterProperties, the values the item will
        // hold after the event.
        for (int i = 0; i < fields.Length; i += 2)
        {
            properties.AfterProperties[fields[i]] = fields[i + 1];
        }
        return properties;
    }

    /// <summary>Runs the check and returns the text it handed to the engine, as its trace shows it, or null.</summary>
    static string Check(SPItemEventProperties properties, string method, bool expected)
    {
        bool result = true;
        // Capture works on file descriptor 2 rather than on Console, because the trace is written
        // by native code.
        string log = Stderr.Capture(() => result = PPRealTimeWCHook.CheckListItem(properties, true, method));
        Assert.Equal(expected, result);
        // 36 is the marker's length: 28 characters of text, the byte-order mark and the 7 of
        // <html/>. The substring runs from there up to the newline before the next "[" trace line,
        // and null means nothing was handed to the engine.
        int start = log.IndexOf("The web content to scan is: \uFEFF<html/>");
        return start < 0 ? null : log.Substring(start + 36, log.IndexOf("\n[", start) - start - 36);
    }

    [Fact]
    public void ReceiversLetItemsThroughWhileTheScannerIsNotInitialized()
    {
        // This relies on no scanner having been set up in the process. Both receivers then leave
        // the status at Continue and set no message, even for an EICAR title.
        Assert.False(PPRealTimeWCHook.IsPPScannerInitialized());
        SPItemEventProperties properties = Item(Announcements, "Announcements", "Title", Eicar);
        new PPItemEventReceiver().ItemAdding(properties);
        new PPItemEventReceiver().ItemUpdating(properties);
        Assert.Equal(SPEventReceiverStatus.Continue, properties.Status);
        Assert.Null(properties.ErrorMessage);
    }

    [Fact]
    public void ScansOnlyTextNoteAndUrlFieldsDecoded()
    {
        // Title, Body (with its entity decoded) and vti_description are scanned, each ended by
        // CRLF. Priority, Expires and Unknown are left out, even though Priority holds EICAR, and
        // the check returns true.
        SPItemEventProperties properties = Item(Announcements, "Announcements", "Title", "Weekly news", "Body", "Fish &amp; chips",
            "Priority", Eicar, "Expires", "2026-12-31", "vti_description", "About the week", "Unknown", "dropped");
        Assert.Equal("Weekly news\r\nFish & chips\r\nAbout the week\r\n", Check(properties, "ItemAdding", true));
        Assert.Equal(SPEventReceiverStatus.Continue, properties.Status);

        // A URL value "address, description" is scanned as address and description joined by a
        // single space.
        Assert.Equal("http://contoso.com Contoso home\r\n", Check(Item(Links, "Links", "URL", "http://contoso.com, Contoso home"), "ItemAdding", true));
        // Pages is dropped while vti_title is scanned.
        Assert.Equal("Quarterly\r\nReport title\r\n", Check(Item(Documents, "Shared Documents", "Title", "Quarterly", "Pages", "12", "vti_title", "Report title"), "ItemAdding", true));
        // Under ItemUpdating on Shared Documents nothing reaches the engine and the result is
        // true, even with EICAR in Title.
        Assert.Null(Check(Item(Documents, "Shared Documents", "Title", Eicar), "ItemUpdating", true));
    }

    [Fact]
    public void ViolationCancelsWithTheEnginesMessage()
    {
        // The plus sign is written as a numeric entity, so finding the plain string below shows
        // the engine got decoded text.
        string encoded = Eicar.Replace("+", "&#43;");
        // Each case is two fields and then the expected message tail. That tail is the list title,
        // a backslash, and the given Title, vti_title or Subject, or item.txt when none of these
        // is given.
        string[][] cases = {
            new[] { "Body", encoded, "Title", "Weekly news", "Announcements\\Weekly news" },
            new[] { "Body", encoded, "vti_title", "Title from the form", "Announcements\\Title from the form" },
            new[] { "Body", encoded, "Subject", "About", "Announcements\\About" },
            new[] { "Body", encoded, "Priority", "1", "Announcements\\item.txt" } };
        foreach (string[] fields in cases)
        {
            SPItemEventProperties properties = Item(Announcements, "Announcements", fields[0], fields[1], fields[2], fields[3]);
            Assert.Contains(Eicar, Check(properties, "ItemAdding", false));
            Assert.Equal(SPEventReceiverStatus.CancelWithError, properties.Status);
            // Only the ending is fixed; whatever the engine puts before ": " is not checked.
            Assert.EndsWith(": " + fields[4], properties.ErrorMessage);
        }
    }

    [Fact]
    public void ListReceiverOnlyTracesFieldEvents()
    {
        string log = Stderr.Capture(() =>
        {
            new PPListEventReceiver().FieldAdding(new SPListEventProperties());
            new PPListEventReceiver().FieldUpdating(new SPListEventProperties());
        });
        foreach (string method in new[] { "FieldAdding", "FieldUpdating" })
        {
            // The four lines must be adjacent and in this order: the event, ProcessListEvent,
            // ProcessListEvent with the second code, then the event again.
            string trace = "[00000110] PPListEventReceiver::" + method + "(0): PPListEventReceiver::" + method + "\n"
                + "[00000110] PPListEventReceiver::ProcessListEvent(0): PPListEventReceiver::ProcessListEvent\n"
                + "[00000111] PPListEventReceiver::ProcessListEvent(0): PPListEventReceiver::ProcessListEvent\n"
                + "[00000111] PPListEventReceiver::" + method + "(0): PPListEventReceiver::" + method + "\n";
            Assert.Contains(trace, log);
        }
    }
}
