/*
 * Configures an IIS web site through Microsoft.Web.Administration from the command line, and exits
 * with 0 on success or -1 on failure. Main picks one handler from the first argument. "install"
 * creates an HTTPS site with a root application, a /PortalProtect application, CGI restriction
 * entries and settings for each location. "uninstall" removes the site and those CGI entries.
 * "enableSSO" and "disableSSO" add or remove an /auto application and switch the default login
 * page. Each handler edits its own ServerManager and calls CommitChanges only after the try block
 * finishes, so a caught exception returns -1 before anything from that call is saved.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace ppiis
{
    class ppiis
    {
        /// <summary>
        /// Folder names relative to the product path. Other paths are built by concatenation, such
        /// as "C:\PP\" + "web".
        /// </summary>
        const string PATH_WEB = @"web";
        const string PATH_REPORT = @"data\report";
        const string DEFAULT_APPPOOL = @"DefaultAppPool";
        const string APP_PP = @"/PortalProtect";
        const string VD_REPORT = @"/report";
        const string APP_AUTO = @"/auto";
        const string SITE_NAME = @"PortalProtect Web Site";

        const string PRODUCT_SN = "PortalProtect";

        /// <summary>
        /// Argument layouts: "install serverName productPath port certHash", "enableSSO productPath
        /// serverName", "disableSSO productPath serverName" and "uninstall" with nothing more.
        /// Extra arguments are ignored, and an unknown verb exits with -1.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Environment.Exit(-1);
            }

            int ret = 0;

            if (args[0] == "install")
            {
                // The install verb needs args[1] through args[4]. Fewer would make installWebSite
                // index past the end of the array.
                if (args.Length < 5)
                {
                    Environment.Exit(-1);
                }

                ret = installWebSite(args);
            }
            else if (args[0] == "uninstall")
            {
                ret = uninstallWebSite(args);
            }
            else if (args[0] == "enableSSO")
            {
                if (args.Length < 3)
                {
                    Environment.Exit(-1);
                }

                ret = enableSSO(true, args[1], args[2]);
            }
            else if (args[0] == "disableSSO")
            {
                if (args.Length < 3)
                {
                    Environment.Exit(-1);
                }

                ret = enableSSO(false, args[1], args[2]);
            }
            else
            {
                Environment.Exit(-1);
            }

            Environment.Exit(ret);
        }

        /// <summary>
        /// With enable set to true, adds an /auto application that mirrors /PortalProtect, with
        /// Windows authentication on it and anonymous access on its report folder. With enable set
        /// to false, removes that application and its location settings and restores login.htm. A
        /// missing site returns 0 without committing anything.
        /// </summary>
        static int enableSSO(bool enable, string productPath, string serverName)
        {
            ServerManager m = new ServerManager();

            // Without the trailing backslash, "C:\PP" + "web" would give "C:\PPweb".
            if (productPath.EndsWith(@"\") == false)
            {
                productPath += @"\";
            }

            try
            {
                Site site = m.Sites[SITE_NAME];

                if (site == null)
                {
                    return 0;
                }

                if (enable)
                {
                    Application app = site.Applications.CreateElement();
                    app.SetAttributeValue(@"path", APP_AUTO);
                    app.SetAttributeValue(@"applicationPool",DEFAULT_APPPOOL);
                    site.Applications.Add(app);

                    VirtualDirectory vd = app.VirtualDirectories.CreateElement();
                    vd.SetAttributeValue(@"path", @"/");
                    vd.SetAttributeValue(@"physicalPath", productPath + PATH_WEB);

                    app.VirtualDirectories.Add(vd);

                    vd = app.VirtualDirectories.CreateElement();
                    // The report folder is exposed as "/report-" plus the server name, so
                    // serverName "SRV1" gives "/report-SRV1".
                    vd.SetAttributeValue(@"path", @"/report-" + serverName);
                    vd.SetAttributeValue(@"physicalPath", productPath + PATH_REPORT);

                    app.VirtualDirectories.Add(vd);
                }
                else
                {
                    // Only the first application whose path equals /auto is removed, and the loop
                    // stops right after the removal.
                    foreach (Application app in site.Applications)
                    {
                        if (app["path"].Equals(APP_AUTO))
                        {
                            site.Applications.Remove(app);
                            break;
                        }
                    }
                }

                // Sections are addressed by location path, which is the site name followed by the
                // application path, for example "PortalProtect Web Site/auto".
                Configuration config = m.GetApplicationHostConfiguration();
                string locationPath;

                if (enable)
                {
                    // Enabling also changes /PortalProtect's default document to bilogin.htm, and
                    // disabling sets it back to login.htm.
                    locationPath = SITE_NAME + APP_PP;

                    setDefaultDoc(config, locationPath, "bilogin.htm");

                    // From here on, locationPath refers to /auto, so the handler policy, static
                    // content and authentication below apply to /auto and not to /PortalProtect.
                    locationPath = SITE_NAME + APP_AUTO;

                    setDefaultDoc(config, locationPath, "autologin.htm");


                    ConfigurationElement handlersElement = config.GetSection(@"system.webServer/handlers", locationPath);
                    // "Read, Execute" lets the application run scripts and executables. The report
                    // folder below gets "Read" only, so it can serve files but not run them.
                    handlersElement[@"accessPolicy"] = @"Read, Execute";

                    SetStaticContents(config, locationPath);

                    // Passing true turns Windows authentication on and anonymous authentication
                    // off for /auto.
                    setSecurityAuth(config, locationPath, true);

                    locationPath = SITE_NAME + APP_AUTO + @"/report-" + serverName;

                    handlersElement = config.GetSection(@"system.webServer/handlers", locationPath);
                    handlersElement[@"accessPolicy"] = @"Read";

                    setSecurityAuth(config, locationPath, false);
                }
                else
                {
                    // These two paths match the ones written when the feature was enabled. The
                    // serverName therefore has to be the same one used for enableSSO, or the
                    // report location settings remain.
                    config.RemoveLocationPath(SITE_NAME + APP_AUTO);
                    config.RemoveLocationPath(SITE_NAME + APP_AUTO + @"/report-" + serverName);


                    locationPath = SITE_NAME + APP_PP;

                    setDefaultDoc(config, locationPath, "login.htm");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(@"enable sso failed. Reason: {0}", e.Message);
                return -1;
            }

            m.CommitChanges();

            return 0;
        }

        /// <summary>
        /// A missing site is not an error. The CGI cleanup still runs, and the call returns 0 if
        /// nothing throws.
        /// </summary>
        static int uninstallWebSite(string[] args)
        {
            ServerManager m = new ServerManager();

            try
            {
                Site s = m.Sites[SITE_NAME];

                if (s != null)
                {
                    m.Sites.Remove(s);
                }

                removeCGI(m.GetApplicationHostConfiguration());
            }
            catch (Exception e)
            {
                Console.WriteLine(@"delete site failed. Reason: {0}", e.Message);
                return -1;
            }

            m.CommitChanges();

            return 0;
        }

        static int installWebSite(string[] args)
        {
            // The binding takes the certificate's 20-byte SHA-1 thumbprint, which is why args[4]
            // must be exactly 40 hex characters.
            byte[] cert_hash = new byte[20];

            int port;
            string serverName = args[1];

            string productPath = args[2];

            if (productPath.EndsWith(@"\") == false)
            {
                productPath += @"\";
            }

            // The port only has to parse as an int. Its range is not checked here.
            if (int.TryParse(args[3],out port) == false)
            {
                return -1;
            }

            string strCert = args[4];

            if (strCert.Length != 40)
            {
                return -1;
            }

            // Each pair of hex characters becomes one byte, so "0A1B..." gives 0x0A, 0x1B and so
            // on. A non-hex character returns -1 like the other bad arguments.
            for (int i = 0; i < 20; i++)
            {
                string hex = "";

                hex += strCert[i * 2];
                hex += strCert[i * 2 + 1];

                try
                {
                    cert_hash[i] = Convert.ToByte(hex, 16);
                }
                catch (FormatException)
                {
                    return -1;
                }
            }

            // Any existing site with this name and this product's CGI restriction entries are
            // removed once the arguments have been checked, so a rerun does not add a second site
            // or duplicate CGI entries and bad arguments change nothing. The return value is
            // ignored, so a failed uninstall does not stop the install.
            uninstallWebSite(args);            

            // This ServerManager is created after uninstallWebSite has committed its own changes,
            // so it loads the configuration with the old site already gone.
            ServerManager m = new ServerManager();

            SiteCollection sites = m.Sites;

            // Picks the lowest free site ID, starting at 3. Each match restarts the scan, so the
            // order of the sites does not matter. For example, with existing IDs 1, 3 and 4, ID 3
            // is taken, then 4 is taken, and 5 is chosen.
            long siteID = 3;

            bool found;

            do
            {
                found = false;

                foreach (Site existSit in sites)
                {
                    if (existSit.Id == siteID)
                    {
                        siteID++;
                        found = true;
                        break;
                    }
                }

            } while (found);


            try
            {
                Site site = sites.CreateElement();

                site.Id = siteID;

                site.SetAttributeValue(@"name", SITE_NAME);
                

                site.ServerAutoStart = true;

                ConfigurationElement logFile = site.GetChildElement("logFile");

                logFile["logFormat"] = @"W3C";

                // The site is added to the collection before its applications and bindings. Later
                // changes to the site object are part of the same commit.
                sites.Add(site);

                // Both the root application and /PortalProtect point at the web folder. Only
                // /PortalProtect also gets the report virtual directory.
                Application app = site.Applications.CreateElement();
                app.SetAttributeValue(@"path", @"/");
                app.SetAttributeValue(@"applicationPool", DEFAULT_APPPOOL);

                site.Applications.Add(app);

                VirtualDirectory vd = app.VirtualDirectories.CreateElement();
                vd.SetAttributeValue(@"path", @"/");                
                vd.SetAttributeValue(@"physicalPath", productPath + PATH_WEB);

                app.VirtualDirectories.Add(vd);


                app = site.Applications.CreateElement();
                app.SetAttributeValue(@"path", APP_PP);
                app.SetAttributeValue(@"applicationPool", DEFAULT_APPPOOL);

                site.Applications.Add(app);

                vd = app.VirtualDirectories.CreateElement();
                vd.SetAttributeValue(@"path", @"/");
                vd.SetAttributeValue(@"physicalPath", productPath + PATH_WEB);

                app.VirtualDirectories.Add(vd);


                vd = app.VirtualDirectories.CreateElement();
                vd.SetAttributeValue(@"path", @"/report-" + serverName);
                vd.SetAttributeValue(@"physicalPath", productPath + PATH_REPORT);


                app.VirtualDirectories.Add(vd);



                Binding bind = site.Bindings.CreateElement();

                bind.SetAttributeValue(@"protocol", @"https");
                // The binding string ":{0}:" means every IP address, the given port and no host
                // header, so port 443 gives ":443:".
                bind.SetAttributeValue(@"bindingInformation", string.Format(@":{0}:", port));

                bind.CertificateHash = cert_hash;
                // "MY" is the Personal certificate store, where the certificate with the given
                // thumbprint has to be.
                bind.CertificateStoreName = "MY";
                site.Bindings.Add(bind);

                Configuration config = m.GetApplicationHostConfiguration();

                // Both entries carry the groupId that removeCGI searches for, which lets a later
                // uninstall or reinstall find and remove them.
                addCGI(config, productPath);


                string locationPath = SITE_NAME + APP_PP;

                setDefaultDoc(config, locationPath, "login.htm");
                
                ConfigurationElement handlersElement = config.GetSection(@"system.webServer/handlers", locationPath);
                handlersElement[@"accessPolicy"]= @"Read, Execute";

                SetStaticContents(config, locationPath);

                // On install, anonymous authentication is on and Windows authentication is off for
                // both /PortalProtect and its report folder. Only enableSSO switches /auto to
                // Windows authentication.
                setSecurityAuth(config, locationPath, false);


                locationPath = SITE_NAME + APP_PP + @"/report-" + serverName;

                handlersElement = config.GetSection(@"system.webServer/handlers", locationPath);
                handlersElement[@"accessPolicy"] = @"Read";

                setSecurityAuth(config, locationPath, false);
            }
            catch (Exception e)
            {
                Console.WriteLine(@"Create site failed. Reason: {0}", e.Message);
                return -1;
            }

            m.CommitChanges();

            return 0;
        }

        /// <summary>
        /// Removes every isapiCgiRestriction entry whose groupId equals PRODUCT_SN, whatever its
        /// path. Matches are collected first and removed in a second loop, so the collection is not
        /// changed while it is being enumerated.
        /// </summary>
        static void removeCGI(Configuration config)
        {
            ConfigurationElementCollection collectionElement = config.GetSection(@"system.webServer/security/isapiCgiRestriction").GetCollection();
            
            List<ConfigurationElement> delays = new List<ConfigurationElement>();
            
            foreach (ConfigurationElement elem in collectionElement)
            {
                if (elem["groupId"].Equals(PRODUCT_SN))
                {
                    delays.Add(elem);
                }
            }

            foreach (ConfigurationElement elem in delays)
            {
                collectionElement.Remove(elem);
            }
        }

        /// <summary>
        /// Adds two allowed CGI executables from the product's web folder. productPath must already
        /// end with a backslash, which installWebSite ensures before calling this.
        /// </summary>
        static void addCGI(Configuration config, string productPath)
        {
            ConfigurationElementCollection collectionElement = config.GetSection(@"system.webServer/security/isapiCgiRestriction").GetCollection();

            ConfigurationElement newObject = collectionElement.CreateElement();
            newObject["path"] = productPath + @"web\cgiDispatcher.exe";
            newObject["allowed"] = true;
            newObject["groupId"] = PRODUCT_SN;
            newObject["description"] = PRODUCT_SN;

            collectionElement.Add(newObject);

            newObject = collectionElement.CreateElement();
            newObject["path"] = productPath + @"web\cgiCmdNotify.exe";
            newObject["allowed"] = true;
            newObject["groupId"] = PRODUCT_SN;
            newObject["description"] = PRODUCT_SN;

            collectionElement.Add(newObject);
        }

        /// <summary>
        /// The two authentication modes are always set as opposites at the given location: true
        /// means Windows authentication only, and false means anonymous only.
        /// </summary>
        static void setSecurityAuth(Configuration config, string location, bool windowsAuth)
        {
            // windows auth
            ConfigurationElement pSection = config.GetSection(@"system.webServer/security/authentication/windowsAuthentication", location);
            pSection["enabled"] = windowsAuth;


            pSection = config.GetSection(@"system.webServer/security/authentication/anonymousAuthentication", location);
            pSection["enabled"] = !windowsAuth;
        }

        /// <summary>
        /// Clears the files list at this location before adding the document, so the given document
        /// becomes the only default document there. Calling this again replaces it rather than
        /// adding a second entry.
        /// </summary>
        static void setDefaultDoc(Configuration config, string location, string doc)
        {
            ConfigurationElement defaultDocument = config.GetSection(@"system.webServer/defaultDocument", location);

            ConfigurationElementCollection collectionElement = defaultDocument.GetCollection(@"files");

            

            collectionElement.Clear();

            ConfigurationElement newElement = collectionElement.CreateElement();

            newElement[@"value"] = doc;
            

            collectionElement.Add(newElement);
        }

        /// <summary>
        /// Each extension first gets a "remove" entry, which clears any inherited mapping for it.
        /// The mimeMap entries that follow then do not clash with an inherited entry for the same
        /// extension.
        /// </summary>
        static void SetStaticContents(Configuration config, string location)
        {
            ConfigurationElementCollection collectionElement = config.GetSection(@"system.webServer/staticContent", location).GetCollection();

            ConfigurationElement newElement = collectionElement.CreateElement(@"remove");
            newElement[@"fileExtension"] = @".htm";
            collectionElement.Add(newElement);

            newElement = collectionElement.CreateElement(@"remove");
            newElement[@"fileExtension"] = @".html";
            collectionElement.Add(newElement);

            newElement = collectionElement.CreateElement(@"remove");
            newElement[@"fileExtension"] = @".htc";
            collectionElement.Add(newElement);

            newElement = collectionElement.CreateElement(@"remove");
            newElement[@"fileExtension"] = @".ini";
            collectionElement.Add(newElement);

            //htm
            newElement = collectionElement.CreateElement(@"mimeMap");
            newElement[@"fileExtension"] = @".htm";
            newElement[@"mimeType"] = @"text/html";
            collectionElement.Add(newElement);

            //html
            newElement = collectionElement.CreateElement(@"mimeMap");
            newElement[@"fileExtension"] = @".html";
            newElement[@"mimeType"] = @"text/html";
            collectionElement.Add(newElement);

            //htc
            newElement = collectionElement.CreateElement(@"mimeMap");
            newElement[@"fileExtension"] = @".htc";
            newElement[@"mimeType"] = @"text/x-component";
            collectionElement.Add(newElement);

            //ini
            newElement = collectionElement.CreateElement(@"mimeMap");
            newElement[@"fileExtension"] = @".ini";
            newElement[@"mimeType"] = @"text/plain";
            collectionElement.Add(newElement);

            newElement = collectionElement.CreateElement(@"mimeMap");
            // The ".*" entry serves any extension without its own mapping as
            // application/octet-stream.
            newElement[@"fileExtension"] = @".*";
            newElement[@"mimeType"] = @"application/octet-stream";
            collectionElement.Add(newElement);
        }
    }
}
