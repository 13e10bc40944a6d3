/*
 * Runs the two console programs end to end through Exe.Run, which starts each under Mono with
 * standard output redirected and extra environment variables given as name, value pairs. It then
 * checks their exit codes, printed text and the files they edit. GacAssemblyDeployTests covers
 * usage errors and a global assembly cache install and uninstall round trip, checked with gacutil.
 * It also covers removing event receivers of one version from a farm copy made by Farm.Fresh.
 * PpiisTests writes a throwaway IIS application host config, hands its path to ppiis through
 * APPHOST_CONFIG and reads the result back with XPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Xml;
using Xunit;

/// <summary>
/// Switches are a slash and one letter: /I and /u take an assembly path, and /R and /r take a
/// version, so both cases of R are accepted.
/// </summary>
public class GacAssemblyDeployTests
{
    [Fact]
    public void WrongArgumentCountOrUnknownSwitchPrintsUsage()
    {
        // The cases are no arguments, one argument too many, a dash instead of a slash, and an
        // unknown letter. Each must print the usage text first; the exit code is not checked.
        foreach (string arguments in new[] { "", "/I a b", "-i a.dll", "/X 2.5" })
        {
            string output;
            Exe.Run("GacAssemblyDeploy.exe", arguments, out output);
            Assert.StartsWith("The usage of GacAssemblyDeploy is as follows:", output);
        }
    }

    [Fact]
    public void InstallsIntoTheGacAndRemovesAgain()
    {
        // A new directory named by a GUID keeps the saved assembly file apart from any other run.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        // A unique assembly name means gacutil -l lists only this test's copy, so the item counts
        // below can only be 0 or 1.
        AssemblyName name = new AssemblyName("GacDeployProbe" + Guid.NewGuid().ToString("N"));
        // The global assembly cache accepts only strong-named assemblies, so the name is signed
        // with a new 1024-bit RSA key pair exported with its private key.
        name.KeyPair = new StrongNameKeyPair(new RSACryptoServiceProvider(1024).ExportCspBlob(true));
        // Save access together with the directory is what lets builder.Save below write the file
        // into dir.
        AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
        // The module is stored under the same file name that Save is given, so the whole assembly
        // ends up in the one dll at path.
        builder.DefineDynamicModule(name.Name, name.Name + ".dll");
        builder.Save(name.Name + ".dll");
        string path = Path.Combine(dir, name.Name + ".dll");

        string output;
        // The path is quoted because the temp directory may contain spaces. The exit code is
        // ignored and only the cache listing is checked.
        Exe.Run("GacAssemblyDeploy.exe", "/I \"" + path + "\"", out output);
        Assert.Contains("Number of items = 1", Gacutil(name.Name));
        // Uninstalling takes the same file path, not the assembly name.
        Exe.Run("GacAssemblyDeploy.exe", "/u \"" + path + "\"", out output);
        Assert.Contains("Number of items = 0", Gacutil(name.Name));
    }

    /// <summary>
    /// Asks the gacutil tool on the test machine for entries matching the name. Its summary line
    /// "Number of items = N" is what the test compares.
    /// </summary>
    static string Gacutil(string name)
    {
        ProcessStartInfo start = new ProcessStartInfo("gacutil", "-l " + name) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process gacutil = Process.Start(start))
        {
            return gacutil.StandardOutput.ReadToEnd();
        }
    }

    [Fact]
    public void RemovesOneVersionsReceiversFromEveryList()
    {
        // Farm.Fresh copies the sample farm.xml into a temp file, so the edits made here never
        // reach the sample itself.
        string farm = Farm.Fresh();
        // The text before any change is kept to show that a version with no receivers leaves the
        // file exactly as it was.
        string output, unchanged = File.ReadAllText(farm);
        // With no receivers of version 3.0 the program exits with 1. SPFARM is also passed
        // directly to the child process.
        Assert.Equal(1, Exe.Run("GacAssemblyDeploy.exe", "/R 3.0", out output, "SPFARM", farm));
        Assert.Equal(unchanged, File.ReadAllText(farm));

        Exe.Run("GacAssemblyDeploy.exe", "/R 2.5", out output, "SPFARM", farm);

        // The output starts with the full assembly display name, then one line per affected list.
        // Empty entries are dropped, so a trailing newline adds nothing.
        Assert.Equal(new[] {
            "AlmeZo.PortalProtect.hookWCUtility, Version=2.5.0.0, Culture=neutral, PublicKeyToken=3d25d8fff8a3665b",
            "Remove AlmeZo.PortalProtect.hookWCUtility event receiver for SharePoint list:Shared Documents",
            "Remove AlmeZo.PortalProtect.hookWCUtility event receiver for SharePoint list:Announcements",
            "Remove AlmeZo.PortalProtect.hookWCUtility event receiver for SharePoint list:Project Tasks" },
            output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        // What remains shows that removal filters by version: the 1.0 and 2.0 receivers on the
        // same lists survive the 2.5 removal.
        Assert.Equal(new[] { "ItemAdded Version=1.0.0.0" }, Farm.Receivers(farm, "Shared Documents"));
        Assert.Equal(new[] { "ItemAdding Version=2.0.0.0" }, Farm.Receivers(farm, "Announcements"));
        Assert.Equal(new[] { "ItemAdding Version=2.0.0.0", "ItemUpdating Version=2.0.0.0" }, Farm.Receivers(farm, "Tasks"));

        // Lower-case /r does the same for version 2.0, after which Tasks and Links hold no
        // receivers at all.
        Exe.Run("GacAssemblyDeploy.exe", "/r 2.0", out output, "SPFARM", farm);
        Assert.StartsWith("AlmeZo.PortalProtect.hookWCUtility, Version=2.0.0.0,", output);
        Assert.Contains("SharePoint list:Tasks", output);
        Assert.Empty(Farm.Receivers(farm, "Tasks"));
        Assert.Empty(Farm.Receivers(farm, "Links"));
        // Shared Documents keeps its 1.0 receiver through both runs.
        Assert.Equal(new[] { "ItemAdded Version=1.0.0.0" }, Farm.Receivers(farm, "Shared Documents"));
    }
}

/// <summary>
/// Each test gets its own copy of Other, which holds foreign sites with ids 1, 3 and 4 and one
/// foreign asp.dll restriction. The assertions check that ppiis adds its entries next to these and
/// leaves them untouched.
/// </summary>
public class PpiisTests
{
    /// <summary>
    /// The value the binding's certificateHash must carry, 40 hexadecimal characters; the
    /// four-character 0A1B used below is rejected.
    /// </summary>
    const string Hash = "0A1B2C3D4E5F60718293A4B5C6D7E8F901234567";
    const string Other = "<configuration><system.applicationHost><sites>"
        + "<site name='Default Web Site' id='1'/><site name='Intranet' id='3'/><site name='Extranet' id='4'/></sites></system.applicationHost>"
        + "<system.webServer><security><isapiCgiRestriction><add path='asp.dll' groupId='ASP'/></isapiCgiRestriction></security></system.webServer></configuration>";

    static string Config(string xml)
    {
        string path = Path.Combine(Path.GetTempPath(), "apphost-" + Guid.NewGuid().ToString("N") + ".config");
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>
    /// Returns only the exit code; the output is discarded.
    /// </summary>
    static int Ppiis(string config, string arguments)
    {
        string output;
        return Exe.Run("ppiis.exe", arguments, out output, "APPHOST_CONFIG", config);
    }

    [Fact]
    public void InstallAddsTheSiteWithItsSections()
    {
        string config = Config(Other);
        // The first argument becomes the report-spapp01 directory name, and the quoted C:\PP is
        // the base of every physical path. The port and the hash follow.
        Assert.Equal(0, Ppiis(config, "install spapp01 'C:\\PP' 8443 " + Hash));

        XmlDocument doc = Farm.Load(config);
        XmlElement site = (XmlElement)doc.SelectSingleNode("//site[@name='PortalProtect Web Site']");
        // The new site takes id 5, one past the highest existing id 4, not the free id 2.
        Assert.Equal("5", site.GetAttribute("id"));
        Assert.Equal("true", site.GetAttribute("serverAutoStart"));
        Assert.Equal("W3C", site.SelectSingleNode("logFile/@logFormat").Value);
        // Each entry is application path, virtual directory path and physical path. The site root
        // and /PortalProtect both map to C:\PP\web, and the report directory under /PortalProtect
        // maps to C:\PP\data\report.
        Assert.Equal(new[] { "/ / C:\\PP\\web", "/PortalProtect / C:\\PP\\web", "/PortalProtect /report-spapp01 C:\\PP\\data\\report" },
            site.SelectNodes("application/virtualDirectory").Cast<XmlElement>()
                .Select(vd => string.Join(" ", ((XmlElement)vd.ParentNode).GetAttribute("path"), vd.GetAttribute("path"), vd.GetAttribute("physicalPath"))).ToArray());
        XmlElement binding = (XmlElement)site.SelectSingleNode("bindings/binding");
        // The binding is https on every address at port 8443, with the certificate looked up in
        // the MY store.
        Assert.Equal("https :8443: " + Hash + " MY", string.Join(" ", binding.GetAttribute("protocol"), binding.GetAttribute("bindingInformation"),
            binding.GetAttribute("certificateHash"), binding.GetAttribute("certificateStoreName")));
        // The two executables are appended after the existing asp.dll entry, which stays first.
        Assert.Equal(new[] { "asp.dll", "C:\\PP\\web\\cgiDispatcher.exe", "C:\\PP\\web\\cgiCmdNotify.exe" },
            doc.SelectNodes("//isapiCgiRestriction/add/@path").Cast<XmlNode>().Select(a => a.Value).ToArray());

        // Per-application settings live in location elements keyed by "site name/application
        // path", not inside the site element.
        XmlNode app = doc.SelectSingleNode("//location[@path='PortalProtect Web Site/PortalProtect']/system.webServer");
        Assert.Equal("login.htm", app.SelectSingleNode("defaultDocument/files/add/@value").Value);
        Assert.Equal("Read, Execute", app.SelectSingleNode("handlers/@accessPolicy").Value);
        // Nine staticContent children are required; the test fixes their count, not their content.
        Assert.Equal(9, app.SelectNodes("staticContent/*").Count);
        Assert.Equal("true", app.SelectSingleNode("security/authentication/anonymousAuthentication/@enabled").Value);
        XmlNode report = doc.SelectSingleNode("//location[@path='PortalProtect Web Site/PortalProtect/report-spapp01']/system.webServer");
        Assert.Equal("Read", report.SelectSingleNode("handlers/@accessPolicy").Value);

        // A repeated install still exits with 0 and must not duplicate anything: one site and
        // three restriction entries remain.
        Assert.Equal(0, Ppiis(config, "install spapp01 'C:\\PP' 8443 " + Hash));
        Assert.Equal(1, Farm.Load(config).SelectNodes("//site[@name='PortalProtect Web Site']").Count);
        Assert.Equal(3, Farm.Load(config).SelectNodes("//isapiCgiRestriction/add").Count);
    }

    [Fact]
    public void InstallWithBadArgumentsFailsAndChangesNothing()
    {
        string config = Config(Other);
        Assert.Equal(0, Ppiis(config, "install spapp01 'C:\\PP' 8443 " + Hash));
        string installed = File.ReadAllText(config);
        // The cases are a missing hash, a port that is not a number, and a hash that is too short.
        // Each must exit with 255 and leave the installed file byte for byte the same.
        foreach (string arguments in new[] { "install spapp01 'C:\\PP' 8443", "install spapp01 'C:\\PP' port " + Hash, "install spapp01 'C:\\PP' 8443 0A1B" })
        {
            Assert.Equal(255, Ppiis(config, arguments));
            Assert.Equal(installed, File.ReadAllText(config));
        }
    }

    [Fact]
    public void UninstallRemovesOnlyThisProduct()
    {
        string config = Config(Other);
        Ppiis(config, "install spapp01 'C:\\PP' 8443 " + Hash);
        // Uninstall takes no arguments. Afterwards only the three original sites, in their order,
        // and asp.dll may remain.
        Assert.Equal(0, Ppiis(config, "uninstall"));

        XmlDocument doc = Farm.Load(config);
        Assert.Equal(new[] { "Default Web Site", "Intranet", "Extranet" },
            doc.SelectNodes("//site/@name").Cast<XmlNode>().Select(a => a.Value).ToArray());
        Assert.Equal(new[] { "asp.dll" }, doc.SelectNodes("//isapiCgiRestriction/add/@path").Cast<XmlNode>().Select(a => a.Value).ToArray());
    }

    [Fact]
    public void SingleSignOnAddsAndRemovesTheAutoApplication()
    {
        string config = Config(Other);
        // Before install there is no product site, so enableSSO exits with 0 yet leaves the file
        // text exactly as written.
        Assert.Equal(0, Ppiis(config, "enableSSO 'C:\\PP' spapp01"));
        Assert.Equal(Other, File.ReadAllText(config));

        Ppiis(config, "install spapp01 'C:\\PP' 8443 " + Hash);
        Assert.Equal(0, Ppiis(config, "enableSSO 'C:\\PP' spapp01"));
        XmlDocument doc = Farm.Load(config);
        // SSO adds an /auto application whose report directory points at the same physical folder
        // as the main one.
        Assert.Equal("C:\\PP\\data\\report", doc.SelectSingleNode("//application[@path='/auto']/virtualDirectory[@path='/report-spapp01']/@physicalPath").Value);
        // It also switches the main application's default document from login.htm to bilogin.htm;
        // disableSSO restores login.htm.
        Assert.Equal("bilogin.htm", doc.SelectSingleNode("//location[@path='PortalProtect Web Site/PortalProtect']//files/add/@value").Value);
        XmlNode auto = doc.SelectSingleNode("//location[@path='PortalProtect Web Site/auto']/system.webServer");
        Assert.Equal("autologin.htm", auto.SelectSingleNode("defaultDocument/files/add/@value").Value);
        Assert.Equal("true", auto.SelectSingleNode("security/authentication/windowsAuthentication/@enabled").Value);
        Assert.Equal("Read", doc.SelectSingleNode("//location[@path='PortalProtect Web Site/auto/report-spapp01']//handlers/@accessPolicy").Value);

        // Disabling removes the /auto application and every location under it, which is matched by
        // path prefix.
        Assert.Equal(0, Ppiis(config, "disableSSO 'C:\\PP' spapp01"));
        doc = Farm.Load(config);
        Assert.Null(doc.SelectSingleNode("//application[@path='/auto']"));
        Assert.Null(doc.SelectSingleNode("//location[starts-with(@path, 'PortalProtect Web Site/auto')]"));
        Assert.Equal("login.htm", doc.SelectSingleNode("//location[@path='PortalProtect Web Site/PortalProtect']//files/add/@value").Value);
    }
}
