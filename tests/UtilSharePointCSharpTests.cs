/*
 * Tests CUtilSPCSharp against a farm fixture from Farm.Fresh, read back as XML through Farm.Load.
 * Each test sets the SkipScanSPSystemAccount registry value with Util, then checks each call's
 * boolean result and the changes in the farm XML.
 */
using System;
using System.Text;
using System.Xml;
using AlmeZo.PortalProtect.utilSharePointCSharp;
using Microsoft.Win32;
using Xunit;

public class UtilSharePointCSharpTests
{
    const string Site = UtilCFUITests.RootSite, Web = UtilCFUITests.RootWeb;
    const string Report = "{87441dfc-77c3-435b-92bc-fd9cd00ef69d}", Setup = "{a7aee7fc-6f64-453b-9e5a-e44beba751c0}", Draft = "{b4565886-c449-41ac-85e3-5967160d7677}";

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own farm and edits never carry
    /// between tests.
    /// </summary>
    readonly string farm = Farm.Fresh();

    /// <summary>
    /// The registry value is written before the instance is built; the download test gets different
    /// results for 1 and 0.
    /// </summary>
    static CUtilSPCSharp Util(int skipScanSPSystemAccount)
    {
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlmeZo\PortalProtect\CurrentVersion").SetValue("SkipScanSPSystemAccount", skipScanSPSystemAccount);
        return new CUtilSPCSharp();
    }

    static string Download(CUtilSPCSharp util, string file)
    {
        int length;
        byte[] content;
        // The call should succeed even for a withheld file, which then comes back with null
        // content and length 0.
        Assert.True(util.SPDownloadOneDocumentByWebWithSystem(Site, Web, file, out length, out content));
        Assert.Equal(content == null ? 0 : content.Length, length);
        return content == null ? null : Encoding.UTF8.GetString(content);
    }

    [Fact]
    public void SiteAdminIsTheSystemAccount()
    {
        int id;
        Assert.True(Util(1).SPGetSiteAdminUserID(out id));
        Assert.Equal(1073741823, id);
    }

    [Fact]
    public void DownloadSkipsSystemAndCheckedOutFiles()
    {
        CUtilSPCSharp util = Util(1);
        Assert.Equal("Quarterly report: all figures on track.", Download(util, Report));
        // With the flag at 1, both the system account's file and the checked-out draft come back
        // empty.
        Assert.Null(Download(util, Setup));
        Assert.Null(Download(util, Draft));

        // With the flag at 0, the system account's file comes through, but a checked-out file is
        // still withheld.
        util = Util(0);
        Assert.Equal("Setup notes written by the system account.", Download(util, Setup));
        Assert.Null(Download(util, Draft));
    }

    [Fact]
    public void DownloadOfABadGuidFailsAfterItsRetry()
    {
        int length;
        byte[] content;
        Assert.False(Util(1).SPDownloadOneDocumentByWebWithSystem(Site, Web, "not a guid", out length, out content));
        Assert.Null(content);
    }

    [Fact]
    public void RecycleMovesTheFileToTheRecycleBin()
    {
        byte[] item;
        Assert.True(Util(1).SPRecycleFileBySystemWithGUID("http://spwfe01/hr", "HR Documents/benefits.txt", out item));
        XmlElement recycled = (XmlElement)Farm.Load(farm).SelectSingleNode("//Site/RecycleBin/File");
        Assert.Equal("HR Documents/benefits.txt", recycled.GetAttribute("Url"));
        // The returned bytes form the recycle bin item's GUID, stored in the XML in braced B
        // format.
        Assert.Equal(new Guid(item).ToString("B"), recycled.GetAttribute("RecycleBinItemId"));

        // Once the file is in the recycle bin, recycling the same URL again fails and returns no
        // item.
        Assert.False(Util(1).SPRecycleFileBySystemWithGUID("http://spwfe01/hr", "HR Documents/benefits.txt", out item));
        Assert.Null(item);
    }

    [Fact]
    public void UpdateReplacesContentUnlessCheckedOut()
    {
        byte[] clean = Encoding.UTF8.GetBytes("cleaned");
        // The update checks the file in with a fixed comment and clears CheckOut; content is
        // stored as base64 element text.
        Assert.True(Util(0).SPUpdateOneDocumentWithSystem(Site, Web, Report, clean.Length, clean));
        XmlElement file = (XmlElement)Farm.Load(farm).SelectSingleNode("//File[@Id='" + Report + "']");
        Assert.Equal("cleaned", Encoding.UTF8.GetString(Convert.FromBase64String(file.InnerText)));
        Assert.Equal("Cleanable Virus", file.GetAttribute("CheckInComment"));
        Assert.False(file.HasAttribute("CheckOut"));

        // A checked-out file is refused and its content is left as it was.
        Assert.False(Util(0).SPUpdateOneDocumentWithSystem(Site, Web, Draft, clean.Length, clean));
        file = (XmlElement)Farm.Load(farm).SelectSingleNode("//File[@Id='" + Draft + "']");
        Assert.Equal("Draft plan, still being edited.", Encoding.UTF8.GetString(Convert.FromBase64String(file.InnerText)));
    }
}
