/*
 * Exposes SharePoint lookups to COM callers. Each public method opens a site collection, a web
 * application or the local farm under elevated privileges, and reads users, groups, webs or
 * servers. It hands the result back as a bool status or as ref and out strings. Results are
 * flattened into delimited strings, or into small XML node lists built by GetClientNode, so a
 * caller has to split them using the separator constants declared at the top. No state is kept
 * between calls, and SharePoint objects are opened inside each call rather than cached. Most
 * methods catch failures and log them through utilDebug, so the caller sees false or an empty
 * result instead of an exception.
 */
using System;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using AlmeZo.PortalProtect.Utilities;
using AlmeZo.PortalProtect.hookWCUtility;

namespace AlmeZo.PortalProtect.utilCFUI
{
    /// <summary>
    /// ComVisible with a fixed Guid gives COM clients a stable class identity. The public methods
    /// accordingly take and return only strings, ints, bools and StringBuilders.
    /// </summary>
    [ComVisible(true), Guid("5D1A2ECB-9741-44ff-83C0-5B759C8F45FF")]
    public class CUtilSPCF : IDealWithEventHandlers
    {
        /// <summary>
        /// Group IDs and web GUIDs are each followed by ';', the last one included, so splitting
        /// "5;12;" yields a trailing empty entry.
        /// </summary>
        private const string SEP_SPGROUP_ID = ";";
        private const string SEP_SPWEB_GUID = ";";

        /// <summary>
        /// Follows every AD group login name returned by GetADGroupNamesOfSPGroup, the last one
        /// included.
        /// </summary>
        private const string SEP_SPGROUP_NAME = "\t";

        /// <summary>
        /// Search results use two levels: a tab separates name, ID and type digit inside one entry,
        /// and ';' ends each entry, e.g. "Site Owners\t3\t3;".
        /// </summary>
        private const string SEP_STR_ACCOUNT_INFO = "\t";
        private const string SEP_STR_ACCOUNTS = ";";

        /// <summary>
        /// Location kinds, used as switch cases in GetDisplayName. Each is one digit, and it forms
        /// the final character of every tree node's store string.
        /// </summary>
        private const int SPLOCATION_TYPE_FARM = 0;
        private const int SPLOCATION_TYPE_WEBAPPLICATION = 1;
        private const int SPLOCATION_TYPE_SITE = 2;
        private const int SPLOCATION_TYPE_WEB = 3;
        private const int SPLOCATION_TYPE_WEB_END = 4;

        /// <summary>
        /// Resolves, in one elevated pass, the login name of user iUserID, the absolute URL of
        /// fileURL, the GUID of the web holding that file, and the user's SharePoint group IDs. A
        /// bad siteGUID, a missing user or an unreachable URL throws. That failure is logged, false
        /// is returned, and every ref argument is left as the caller passed it.
        /// </summary>
        public bool GetLoginName_WebGUID_Url_UserGroups(string siteGUID, int iUserID, string fileURL, ref string userLoginName, ref string webGUID, ref string absoluteURL, ref StringBuilder userGroups)
        {
            try
            {
                // Init
                string tempUserLoginName = string.Empty;
                // Locals stand in for the ref parameters because C# forbids using ref parameters
                // inside an anonymous method. They are copied out only after the delegate
                // finishes, so a failure never leaves partial results in the caller's variables.
                string tempWebGUID = string.Empty;
                string tempAbsoluteURL = string.Empty;
                StringBuilder tempUserGroups = new StringBuilder();

                // RunWithElevatedPrivileges runs the delegate under the application pool identity.
                // The SPSite is created inside the delegate so that it carries the elevated
                // rights; objects opened before elevation keep the caller's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        // OpenWeb() on a site opened by GUID returns its root web. That web's
                        // SiteUsers covers the whole site collection.
                        using (SPWeb web = site.OpenWeb())
                        {
                            // File Absolute Path
                            string siteURL = web.Url;
                            string filePath;
                            int pos = siteURL.IndexOf('/');
                            int posEnd = siteURL.IndexOf('/', pos + 1);
                            int posRoot = siteURL.IndexOf('/', posEnd + 1);
                            if (posRoot == -1)
                            {
                                filePath = siteURL;
                            }
                            else
                            {
                                filePath = siteURL.Substring(0, posRoot);
                            }

                            // fileURL is appended with nothing in between, so it must be
                            // server-relative with its own leading slash, e.g.
                            // "/sites/a/Docs/x.docx", for the result to be a valid URL.
                            tempAbsoluteURL = filePath + fileURL;
                          
                            // File WebGUID
                            using (SPSite subSite = new SPSite(tempAbsoluteURL))
                            {
                                // An SPSite built from a full URL opens, through OpenWeb(), the
                                // most specific web under that URL. This yields the web that
                                // contains the file rather than the root web.
                                using (SPWeb subWeb = subSite.OpenWeb())
                                {
                                    // The "B" format writes the GUID in braces with lowercase hex
                                    // digits.
                                    tempWebGUID = subWeb.ID.ToString("B");
                                }
                            }

                            // User LoginName
                            SPUser user = web.SiteUsers.GetByID(iUserID);
                            // The GetByID lookup above throws for an unknown ID, which reaches the
                            // outer catch and makes the method return false.
                            tempUserLoginName = user.LoginName;

                            // User Group
                            foreach (SPGroup spGroup in user.Groups)
                            {
                                // Only group IDs are written, each followed by SEP_SPGROUP_ID. A
                                // user in no groups gives an empty builder and still counts as
                                // success.
                                tempUserGroups.Append(spGroup.ID.ToString());
                                tempUserGroups.Append(SEP_SPGROUP_ID);
                            }
                        }
                    }
                });

                // Assign variables
                userLoginName = tempUserLoginName;
                webGUID = tempWebGUID;
                absoluteURL = tempAbsoluteURL;
                // The caller's reference now points at a new builder; the one passed in is neither
                // read nor changed.
                userGroups = tempUserGroups;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetLoginName_WebGUID_Url_UserGroups");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same group lookup as GetLoginName_WebGUID_Url_UserGroups without the URL work. Returns
        /// the IDs of the SharePoint groups that user iUserID belongs to, each ';'-terminated, e.g.
        /// "5;12;".
        /// </summary>
        public bool GetSPGroups(string siteGUID, int iUserID, ref StringBuilder userGroups)
        {
            try
            {
                // Init
                StringBuilder tempUserGroups = new StringBuilder();

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // User Group
                            SPUser user = web.SiteUsers.GetByID(iUserID);
                            foreach (SPGroup spGroup in user.Groups)
                            {
                                tempUserGroups.Append(spGroup.ID.ToString());
                                tempUserGroups.Append(SEP_SPGROUP_ID);
                            }
                        }
                    }
                });

                // Assign variables
                userGroups = tempUserGroups;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetSPGroups");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns only the login name of user iUserID from the site collection's user list. On
        /// failure, userLoginName keeps the value that was passed in.
        /// </summary>
        public bool GetUserLoginName(string siteGUID, int iUserID, ref string userLoginName)
        {
            try
            {
                string tempUserLoginName = string.Empty;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // User LoginName
                            SPUser user = web.SiteUsers.GetByID(iUserID);
                            tempUserLoginName = user.LoginName;
                        }
                    }
                });
                userLoginName = tempUserLoginName;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetUserLoginName");
                return false;
            }

            return true;
        }

        public bool GetSPSiteServerURL(string siteGUID, ref string siteServerURL)
        {
            try
            {
                string tempSiteServerURL = string.Empty;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            string siteURL = web.Url;
                            int pos = siteURL.IndexOf('/');
                            int posEnd = siteURL.IndexOf('/', pos + 1);
                            int posRoot = siteURL.IndexOf('/', posEnd + 1);
                            if (posRoot == -1)
                            {
                                tempSiteServerURL = siteURL;
                                // This return leaves only the anonymous method, not
                                // GetSPSiteServerURL, so the assignment after the delegate still
                                // runs.
                                return;
                            }
                            else
                            {
                                tempSiteServerURL = siteURL.Substring(0, posRoot);
                                return;
                            }
                        }
                    }
                });
                siteServerURL = tempSiteServerURL;
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Combines GetUserLoginName with the absolute-URL building of
        /// GetLoginName_WebGUID_Url_UserGroups. It skips the extra site open used to find the
        /// file's web, so no web GUID is produced.
        /// </summary>
        public bool GetUserLoginNameAndFileAbsURL(string siteGUID, int iUserID, string fileURL, ref string userLoginName, ref string absoluteURL)
        {
            try
            {
                string tempUserLoginName = string.Empty;
                string tempAbsoluteURL = string.Empty;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // File Absolute Path
                            string siteURL = web.Url;
                            string filePath;
                            int pos = siteURL.IndexOf('/');
                            int posEnd = siteURL.IndexOf('/', pos + 1);
                            int posRoot = siteURL.IndexOf('/', posEnd + 1);
                            if (posRoot == -1)
                            {
                                filePath = siteURL;
                            }
                            else
                            {
                                filePath = siteURL.Substring(0, posRoot);
                            }

                            tempAbsoluteURL = filePath + fileURL;

                            // User LoginName
                            SPUser user = web.SiteUsers.GetByID(iUserID);
                            tempUserLoginName = user.LoginName;
                        }
                    }
                });

                // Assign variables
                userLoginName = tempUserLoginName;
                absoluteURL = tempAbsoluteURL;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetLoginNameAndFileAbsoluteURL");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as GetLoginName_WebGUID_Url_UserGroups without the group list. The second SPSite,
        /// opened on the absolute URL, is what supplies webGUID.
        /// </summary>
        public bool GetLoginName_WebGUID_AbsoluteURL(string siteGUID, int iUserID, string fileURL, ref string userLoginName, ref string webGUID, ref string absoluteURL)
        {
            try
            {
                // Init
                string tempUserLoginName = string.Empty;
                string tempWebGUID = string.Empty;
                string tempAbsoluteURL = string.Empty;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // File Absolute Path
                            string siteURL = web.Url;
                            string filePath;
                            int pos = siteURL.IndexOf('/');
                            int posEnd = siteURL.IndexOf('/', pos + 1);
                            int posRoot = siteURL.IndexOf('/', posEnd + 1);
                            if (posRoot == -1)
                            {
                                filePath = siteURL;
                            }
                            else
                            {
                                filePath = siteURL.Substring(0, posRoot);
                            }

                            tempAbsoluteURL = filePath + fileURL;
                          
                            // File WebGUID
                            using (SPSite subSite = new SPSite(tempAbsoluteURL))
                            {
                                using (SPWeb subWeb = subSite.OpenWeb())
                                {
                                    tempWebGUID = subWeb.ID.ToString("B");
                                }
                            }

                            // User LoginName
                            SPUser user = web.SiteUsers.GetByID(iUserID);
                            tempUserLoginName = user.LoginName;
                        }
                    }
                });

                // Assign variables
                userLoginName = tempUserLoginName;
                webGUID = tempWebGUID;
                absoluteURL = tempAbsoluteURL;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "GetLoginName_WebGUID_AbsoluteURL");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks from web webGUID, looked up within site collection siteGUID, up through each
        /// parent to the root web. Every GUID is written in "B" format followed by ';', so the list
        /// runs child first, e.g. "{child};{parent};{root};".
        /// </summary>
        public bool GetParentWebGUIDs(string siteGUID, string webGUID, ref StringBuilder parentWebGUIDs)
        {
            try
            {
                // Init
                StringBuilder tempParentWebGUIDs = new StringBuilder();

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        // Get the first web by webGUID
                        SPWeb subWeb = site.AllWebs[new Guid(webGUID)];

                        // loop until the last web("/"), which has no ParentWeb
                        do
                        {
                            tempParentWebGUIDs.Append(subWeb.ID.ToString("B"));
                            tempParentWebGUIDs.Append(SEP_SPWEB_GUID);

                            // Saves the current web before stepping to ParentWeb so it can be
                            // disposed once its parent is in hand. The loop ends after the root
                            // web, whose ParentWeb is null, has been written.
                            SPWeb temp = subWeb;
                            subWeb = subWeb.ParentWeb;
                            temp.Dispose();
                        } while (subWeb != null);
                    }
                });

                // Assign variables
                parentWebGUIDs = tempParentWebGUIDs;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetParentWebs");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists the AD groups that are direct members of SharePoint group iSPGroupID. Only entries
        /// flagged IsDomainGroup are kept, and each login name is followed by a tab.
        /// </summary>
        public bool GetADGroupNamesOfSPGroup(string siteGUID, int iSPGroupID, ref StringBuilder ADGroupsNames)
        {
            try
            {
                // Init
                StringBuilder tempADGroupsNames = new StringBuilder();

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteGUID)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // Get Group by iSPGroupID
                            SPGroup spGroup = web.SiteGroups.GetByID(iSPGroupID);

                            // Get all ADGroups by Group
                            foreach (SPUser user in spGroup.Users)
                            {
                                // Individual users are skipped here. Domain groups are not
                                // expanded; only their own login names are written.
                                if (user.IsDomainGroup == true)
                                {
                                    tempADGroupsNames.Append(user.LoginName);
                                    tempADGroupsNames.Append(SEP_SPGROUP_NAME);
                                }
                            }
                        }
                    }
                });

                // Assign variables
                ADGroupsNames = tempADGroupsNames;

            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetADGroupNamesOfSPGroup");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the display name, not the login name, of a site user. userId arrives as a string
        /// and goes through Int32.Parse. A non-numeric value, like an unknown user, is logged and
        /// yields an empty name rather than an exception.
        /// </summary>
        public void GetSiteUserName(string siteId, string userId, out string name)
        {
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteId)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPUser user = web.SiteUsers.GetByID(Int32.Parse(userId));
                            temp = user.Name;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::searchSiteUser");
            }

            // The out parameter is assigned after the catch so that the empty default reaches the
            // caller on every failure path.
            name = temp;
        }

        /// <summary>
        /// Group counterpart of GetSiteUserName. It parses groupId, looks the ID up among the site
        /// collection's groups and returns the group's name, or an empty string if parsing or
        /// lookup fails.
        /// </summary>
        public void GetSiteGroupName(string siteId, string groupId, out string name)
        {
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteId)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPGroup group = web.SiteGroups.GetByID(Int32.Parse(groupId));
                            temp = group.Name;
                        }
                    }
                });
            }

            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::searchSiteUser");
            }

            name = temp;
        }

        /// <summary>
        /// Case-insensitive prefix search over all site users. An entry matches when keyword starts
        /// the account name after the domain, the full login name, or the display name, so an empty
        /// keyword matches everyone. Each match becomes name, tab, ID, tab, type digit, then ';'. A
        /// null keyword throws, is logged, and gives an empty result.
        /// </summary>
        public void SearchSiteUser(string siteId, string keyword, out string searchResult)
        {
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteId)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            foreach (SPUser user in web.SiteUsers)
                            {
                                String accountnoDomain = "";
                                // Splits "DOMAIN\account" at the first backslash so that a keyword
                                // can match the account part alone. Login names without a
                                // backslash leave accountnoDomain empty and rely on the other two
                                // tests.
                                int intIndex = user.LoginName.IndexOf("\\");
                                if (-1 != intIndex)
                                {
                                    int totalLength = user.LoginName.Length;
                                    // Length minus index minus one is the count of characters
                                    // after the backslash. For "DOM\abc", intIndex=3 and the
                                    // length is 7, so Substring(4, 3) gives "abc".
                                    accountnoDomain = user.LoginName.Substring(intIndex + 1, totalLength - intIndex - 1);
                                }
                                // The intIndex test keeps the domain-less name out of play when
                                // there was no backslash.
                                if ((-1 != intIndex && accountnoDomain.ToUpper().StartsWith(keyword.ToUpper())) || user.LoginName.ToUpper().StartsWith(keyword.ToUpper()) || user.Name.ToUpper().StartsWith(keyword.ToUpper()))
                                {
                                    String displayName = user.Name;
                                    String id = user.ID.ToString();
                                    String store = "";
                                    // The trailing digit marks the kind of entry: 4 for a domain
                                    // group and 2 for any other user. SearchSiteGroup uses 3 for
                                    // SharePoint groups.
                                    if (true == user.IsDomainGroup)
                                    {
                                        store = String.Format("{0}{2}{1}{2}4", displayName, id, SEP_STR_ACCOUNT_INFO);
                                    }
                                    else
                                    {
                                        store = String.Format("{0}{2}{1}{2}2", displayName, id, SEP_STR_ACCOUNT_INFO);
                                    }
                                    // With the separators above, a user named "Site Admin" with ID
                                    // 7 adds "Site Admin\t7\t2;".
                                    temp += store;
                                    temp += SEP_STR_ACCOUNTS;
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::searchSiteUser");
                // Any failure discards the matches gathered so far, so a partial list is never
                // returned.
                temp = "";
            }
            searchResult = temp;
        }

        /// <summary>
        /// Case-insensitive prefix search over the site collection's SharePoint groups, by group
        /// name only. Each match is written as name, tab, ID, tab, "3", then ';'.
        /// </summary>
        public void SearchSiteGroup(string siteId, string keyword, out string searchResult)
        {
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteId)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            foreach (SPGroup group in web.SiteGroups)
                            {
                                if (group.Name.ToUpper().StartsWith(keyword.ToUpper()))
                                {
                                    String displayName = group.Name;
                                    String id = group.ID.ToString();
                                    String store = String.Format("{0}{2}{1}{2}3", displayName, id, SEP_STR_ACCOUNT_INFO);
                                    temp += store;
                                    temp += SEP_STR_ACCOUNTS;
                                }
                            }
                        }
                    }
                });
            }

            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::SearchSiteGroup");
                temp = "";
            }
            searchResult = temp;
        }

        /// <summary>
        /// Builds a comma-separated route from the web at url up to the farm. The route holds the
        /// web's GUID, then each parent web's GUID up to the root web, then the site collection ID
        /// and the web application ID. It ends with a fixed GUID that GetAllFarmNodes also uses as
        /// the farm node ID. On any failure, guids is empty.
        /// </summary>
        public void GetSearchRouteByUrl(string url, out string guids)
        {
            String temp = "";

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The try sits inside the delegate here, so errors are caught while still elevated
                // and only temp is reset. guids is set either way.
                try
                {
                    using (SPSite site = new SPSite(url))
                    {
                        // OpenWeb() on a URL-built site gives the most specific web at url, which
                        // is where the route starts.
                        SPWeb web = site.OpenWeb();
                        temp = temp + web.ID.ToString("B") + ",";
                        while (!web.IsRootWeb)
                        {
                            // Keeps the old web so it can be disposed after its parent is
                            // obtained. IsRootWeb ends the climb, and the root web itself is
                            // disposed after the loop.
                            SPWeb oldWeb = web;
                            web = oldWeb.ParentWeb;
                            oldWeb.Dispose();

                            temp = temp + web.ID.ToString("B") + ",";
                        }
                        web.Dispose();
                        temp = temp + site.ID.ToString("B") + ",";
                        SPWebApplication webapp = site.WebApplication;
                        temp = temp + webapp.Id.ToString("B") + ",";
                    }
                    // Added after the using block with no trailing comma, so the list ends here.
                    // For a root web the loop never runs, and the route reads
                    // "{root},{site},{webapp},{fixed}".
                    temp += "{9780C7CE-010F-45a7-AF03-44CB9327EFB4}";
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex, "CUtilSPCF::GetSearchRouteByUrl");
                    temp = "";
                }
            });
            guids = temp;
        }

        /// <summary>
        /// Lists the address of each farm server whose role is not Invalid, each followed by '|',
        /// e.g. "app1|web1|".
        /// </summary>
        public void GetServerList(out string serverList)
        {
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPFarm farm = SPFarm.Local;
                    temp = "";
                    foreach (SPServer server in farm.Servers)
                    {
                        if (server.Role != Microsoft.SharePoint.Administration.SPServerRole.Invalid)
                        {
                            temp = temp + server.Address + "|";
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetServerList");
                temp = "";
            }
            serverList = temp;
        }

        /// <summary>
        /// Turns a location kind and its identifiers into readable text: the farm name, a web
        /// application's display name, a site collection URL, or a web URL. secondGuid is used only
        /// for the web application and web kinds, and for web applications it holds a URL, not a
        /// GUID. Any other type value leaves the name empty.
        /// </summary>
        public void GetDisplayName(string firstGuid, string secondGuid, int type, out string displayName)
        {
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    switch (type)
                    {
                        case SPLOCATION_TYPE_FARM:
                            SPFarm spFarmLocal = SPFarm.Local;
                            temp = spFarmLocal.Name;
                            break;
                        case SPLOCATION_TYPE_WEBAPPLICATION:
                            // Lookup resolves the application from its URL. The name is returned
                            // only when firstGuid equals the application ID exactly as
                            // ToString("B") writes it, in braces with lowercase hex, because the
                            // string comparison is case-sensitive. A mismatch leaves an empty
                            // name.
                            SPWebApplication webApp = SPWebApplication.Lookup(new Uri(secondGuid));
                            if (firstGuid == webApp.Id.ToString("B"))
                            {
                                temp = webApp.DisplayName;
                            }
                            break;
                        case SPLOCATION_TYPE_SITE:
                            // This site collection is not in a using block, so it is disposed
                            // explicitly right after its URL is read.
                            SPSite spSiteTemp = new SPSite(new Guid(firstGuid));
                            temp = spSiteTemp.Url.ToString();
                            spSiteTemp.Dispose();
                            break;
                        case SPLOCATION_TYPE_WEB:
                            using (SPSite spSiteTemp3 = new SPSite(new Guid(firstGuid)))
                            {
                                // OpenWeb(Guid) opens the web with that ID inside site collection
                                // firstGuid. The WEB_END kind below repeats the lookup and appends
                                // "(default)" to the URL.
                                SPWeb spWeb3 = spSiteTemp3.OpenWeb(new Guid(secondGuid));
                                temp = spWeb3.Url.ToString();
                                spWeb3.Dispose();
                            }
                            break;
                        case SPLOCATION_TYPE_WEB_END:
                            using (SPSite spSiteTemp4 = new SPSite(new Guid(firstGuid)))
                            {
                                SPWeb spWeb4 = spSiteTemp4.OpenWeb(new Guid(secondGuid));
                                temp = spWeb4.Url.ToString() + "(default)";
                                spWeb4.Dispose();
                            }
                            break;
                        default:
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetDisplayName");
                temp = "";
            }
            displayName = temp;
        }

        /// <summary>
        /// Returns an XML list for one level of the web tree under webUrl. It starts with a
        /// "Default" node, typed EndWeb, for the web at webUrl itself. It then adds a node for each
        /// direct child web, typed EndWeb when that child has no children and Web otherwise. On
        /// failure only the empty "&lt;nodes&gt;&lt;/nodes&gt;" wrapper comes back.
        /// </summary>
        public void GetSubWebsByWebUrl(string webUrl, out string xml)
        {
            xml = "<nodes>";
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    String text, guid, url;
                    String type = "Web";
                    String store;
                    string name;
                    using (SPSite site = new SPSite(webUrl))
                    {
                        string siteid = site.ID.ToString("B");
                        using (SPWeb spWebDefault = site.OpenWeb())
                        {
                            text = "Default";
                            // The "_EndWeb" suffix gives the Default node an ID that differs from
                            // the plain GUID written for a child web.
                            guid = spWebDefault.ID.ToString("B") + "_EndWeb";
                            // store runs site ID, web ID and the location kind digit together,
                            // e.g. "{site}{web}4" here and "{site}{web}3" for the children.
                            store = siteid + spWebDefault.ID.ToString("B") + SPLOCATION_TYPE_WEB_END;
                            url = spWebDefault.Url.ToString();
                            type = "EndWeb";
                            name = spWebDefault.Url + "(Default)";
                            temp += GetClientNode(text, guid, url, type, name, store);

                            // Each web from this collection is disposed once its node is written.
                            foreach (SPWeb spWeb in spWebDefault.Webs)
                            {
                                text = spWeb.Name;
                                store = siteid + spWeb.ID.ToString("B") + SPLOCATION_TYPE_WEB;
                                url = spWeb.Url.ToString();
                                guid = spWeb.ID.ToString("B");
                                name = spWeb.Url;
                                // Reading spWeb.Webs here opens the child's own sub-web collection
                                // just to count it; zero children makes the node EndWeb.
                                if (spWeb.Webs.Count == 0)
                                {
                                    type = "EndWeb";
                                }
                                else
                                {
                                    type = "Web";
                                }
                                temp += GetClientNode(text, guid, url, type, name, store);
                                spWeb.Dispose();
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetSubWebsByWebUrl");
                temp = "";
            }
            // temp is appended only after the delegate finishes, and a failure empties it, so the
            // caller always gets the "<nodes>" wrapper around either all nodes or none.
            xml = xml + temp;
            xml = xml + "</nodes>";
        }

        /// <summary>
        /// Produces the same output as GetSubWebsByWebUrl for the web at url. The one difference is
        /// that the Default node's ID is the plain web GUID, without the "_EndWeb" suffix.
        /// </summary>
        public void GetRootWebBySiteUrl(string url, out string xml)
        {
            xml = "<nodes>";
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    String text, guid, url2;
                    String type = "Web";
                    String store;
                    string name;
                    using (SPSite site = new SPSite(url))
                    {
                        using (SPWeb spWeb = site.OpenWeb())
                        {
                            string siteid = site.ID.ToString("B");
                            guid = spWeb.ID.ToString("B");
                            store = siteid + spWeb.ID.ToString("B") + SPLOCATION_TYPE_WEB_END;
                            url2 = spWeb.Url.ToString();
                            name = spWeb.Url.ToString() + "(Default)";
                            type = "EndWeb";
                            text = "Default";
                            temp += GetClientNode(text, guid, url2, type, name, store);

                            foreach (SPWeb spSubWeb in spWeb.Webs)
                            {
                                text = spSubWeb.Name;
                                store = siteid + spSubWeb.ID.ToString("B") + SPLOCATION_TYPE_WEB;
                                url2 = spSubWeb.Url.ToString();
                                guid = spSubWeb.ID.ToString("B");
                                name = spSubWeb.Url;
                                if (spSubWeb.Webs.Count == 0)
                                {
                                    type = "EndWeb";
                                }
                                else
                                {
                                    type = "Web";
                                }
                                temp += GetClientNode(text, guid, url2, type, name, store);
                                // Each child from Webs is disposed once its node is written.
                                spSubWeb.Dispose();
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetRootWebBySiteUrl");
                temp = "";
            }
            xml = xml + temp;
            xml = xml + "</nodes>";
        }

        /// <summary>
        /// Lists the GUID of every web in site collection siteId, each followed by a comma. AllWebs
        /// spans all levels of the collection, not just one. Each web is disposed as soon as its ID
        /// is read.
        /// </summary>
        public void GetWebIdsBySiteId(string siteId, out string guids)
        {
            guids = "";
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(siteId)))
                    {
                        foreach (SPWeb web in site.AllWebs)
                        {
                            temp += web.ID.ToString("B");
                            temp += ",";
                            web.Dispose();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetWebIdsBySiteId");
                temp = "";
            }
            guids = temp;
        }

        /// <summary>
        /// Lists the ID of each site collection in the web application found at url, each followed
        /// by a comma. A url that is not a valid absolute URI makes the Uri constructor throw,
        /// which is logged and gives an empty string.
        /// </summary>
        public void GetSiteIdsByWebAppUrl(string url, out string guids)
        {
            guids = "";
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPWebApplication wa = SPWebApplication.Lookup(new Uri(url));
                    foreach (SPSite site in wa.Sites)
                    {
                        temp += site.ID.ToString("B");
                        temp += ",";
                        site.Dispose();
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetSiteIdsByWebAppUrl");
                temp = "";
            }
            guids = temp;
        }

        /// <summary>
        /// Builds one "Site" node per site collection in the web application at url. The text, the
        /// guid element and the display all carry the site URL. store repeats the site ID twice
        /// before the digit 2, e.g. "{id}{id}2".
        /// </summary>
        public void GetAllSiteByWebAppUrl(string url, out string xml)
        {
            xml = "<nodes>";
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    String text, guid, url2;
                    String type = "Site";
                    String store;
                    string name;
                    SPWebApplication wa = SPWebApplication.Lookup(new Uri(url));
                    foreach (SPSite site in wa.Sites)
                    {
                        text = site.Url.ToString();
                        guid = site.ID.ToString("B");
                        store = site.ID.ToString("B") + site.ID.ToString("B") + SPLOCATION_TYPE_SITE;
                        url2 = site.Url.ToString();
                        name = site.Url.ToString();
                        temp += GetClientNode(text, guid, url2, type, name, store);
                        site.Dispose();
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetAllSiteByWebAppUrl");
                temp = "";
            }
            xml = xml + temp;
            xml = xml + "</nodes>";
        }

        public void GetAllLocalFarmApp(string itemId, out string xml)
        {
            xml = "<nodes>";
            String temp = "";
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        String text, guid, url;
                        String type = "WebApp";
                        String store;
                        string name;
                        SPAdministrationWebApplication webApp = SPAdministrationWebApplication.Local;

                        text = webApp.DefaultServerComment;
                        guid = webApp.Id.ToString("B");
                        // AlternateUrls[0] is taken as the application's URL. Any exception, here
                        // or in the loop below, empties the whole list.
                        SPAlternateUrl cAUrl = webApp.AlternateUrls[0];
                        store = webApp.Id.ToString("B") + "{" + cAUrl.Uri.ToString() + "}" + SPLOCATION_TYPE_WEBAPPLICATION;
                        url = cAUrl.Uri.ToString();
                        name = webApp.DefaultServerComment;
                        temp += GetClientNode(text, guid, url, type, name, store);

                        // GetValue<SPWebService>("") fetches the web service registered under the
                        // empty default name.
                        foreach (SPWebApplication webApp2 in SPFarm.Local.Services.GetValue<SPWebService>("").WebApplications)
                        {
                            text = webApp2.DisplayName;
                            guid = webApp2.Id.ToString("B");
                            cAUrl = webApp2.AlternateUrls[0];
                            store = webApp2.Id.ToString("B") + "{" + cAUrl.Uri.ToString() + "}" + SPLOCATION_TYPE_WEBAPPLICATION;
                            url = cAUrl.Uri.ToString();
                            name = webApp2.DisplayName;
                            temp += GetClientNode(text, guid, url, type, name, store);
                        }
                    });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::GetAllLocalFarmApp");
                temp = "";
            }
            xml = xml + temp;
            xml = xml + "</nodes>";
        }

        /// <summary>
        /// Returns a fixed single root node of type Farm without calling SharePoint. Its store is
        /// the fixed GUID, then "{root}", then the digit 0.
        /// </summary>
        public void GetAllFarmNodes(string serverName, string itemId, out string xml)
        {
            xml = "<nodes>";
            String temp = "";
            temp += GetClientNode("root", "{9780C7CE-010F-45a7-AF03-44CB9327EFB4}", "root", "Farm", "root", "{9780C7CE-010F-45a7-AF03-44CB9327EFB4}" + "{root}" + SPLOCATION_TYPE_FARM);
            xml = xml + temp;
            xml = xml + "</nodes>";
        }

        /// <summary>
        /// Serializes one tree node. Each value passes through SecurityElement.Escape, which
        /// replaces &lt;, &gt;, &amp;, " and ' with entities, so names and URLs keep the XML well
        /// formed. Callers pass (text, guid, url, type, name, store), so the id attribute receives
        /// the GUID and the guid element receives the URL.
        /// </summary>
        private string GetClientNode(string nodeText, string nodeId, string nodeGuid, string nodeType, string nodeDisplay, string nodeStore)
        {
            return "<node id=\"" + SecurityElement.Escape(nodeId) + "\">" +
              "<type>" + SecurityElement.Escape(nodeType) + "</type>" +
              "<guid>" + SecurityElement.Escape(nodeGuid) + "</guid>" +
              "<text>" + SecurityElement.Escape(nodeText) + "</text>" +
              "<display>" + SecurityElement.Escape(nodeDisplay) + "</display>" +
              "<store>" + SecurityElement.Escape(nodeStore) + "</store>" +
              "</node>";
        }

        /// <summary>
        /// Hands every site collection of every web application in the farm's web service to
        /// WCEventUtility.ProcessSiteEventHandler, passing bIsAdding through. A failure on one site
        /// is logged, and the loop moves on to the next. False is returned only when something
        /// outside that per-site step fails, such as reaching the service or listing sites.
        /// </summary>
        public bool ApplyEventHandlers(bool bIsAdding)
        {
            utilDebug.LogFuncCallIn("CUtilSPCF::ApplyEventHandlers", "CUtilSPCF::ApplyEventHandlers");
            bool bReturn = true;
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPWebService service = SPFarm.Local.Services.GetValue<SPWebService>("");
                    // With no web service found, nothing is processed and the method still returns
                    // true.
                    if (service != null)
                    {
                        foreach (SPWebApplication webApp in service.WebApplications)
                        {
                            // Index loop over Sites. Each SPSite taken from the indexer is
                            // disposed by the using block after processing.
                            for (int i = 0; i < webApp.Sites.Count; i++)
                            {
                                using (SPSite site = webApp.Sites[i])
                                {
                                    try
                                    {
                                        WCEventUtility.ProcessSiteEventHandler(site, bIsAdding);
                                    }
                                    catch (Exception ex)
                                    {
                                        utilDebug.LogException(ex, "CUtilSPCF::ApplyEventHandlers");
                                        // continue runs while still inside the using, so the site
                                        // is disposed before the next index.
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilSPCF::ApplyEventHandlers");
                bReturn = false;
            }

            utilDebug.LogFuncCallOut("CUtilSPCF::ApplyEventHandlers", "CUtilSPCF::ApplyEventHandlers");
            return bReturn;
        }

        /// <summary>
        /// Checks that the elevated account can read content. It opens the first web application,
        /// first site collection and first web, starts enumerating that web's folders, then stops.
        /// Success gives true. A SqlException or any other exception is logged with its own message
        /// and gives false. A farm with no web applications returns true without any read.
        /// </summary>
        public bool CheckDomainUserDatabasePrivilegeForManualScan()
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPWebService service = SPFarm.Local.Services.GetValue<SPWebService>("");
                    foreach (SPWebApplication webApp in service.WebApplications)
                    {
                        foreach (SPSite site in webApp.Sites)
                        {
                            foreach (SPWeb web in site.AllWebs)
                            {
                                // Starting the enumeration is what forces the folder query; the
                                // loop breaks on its first item.
                                foreach (SPFolder folder in web.Folders)
                                {
                                    break;
                                }
                                // Each level breaks after disposing, so at most one web and one
                                // site collection are ever opened.
                                web.Dispose();
                                break;
                            }
                            site.Dispose();
                            break;
                        }
                        break;
                    }
                });
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                utilDebug.LogException(sqlEx, "CUtilCFUI::CheckDomainUserDatabasePrivilegeForManualScan, returns SqlException");
                return false;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilCFUI::CheckDomainUserDatabasePrivilegeForManualScan, returns System.Exception");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the same first-item read as CheckDomainUserDatabasePrivilegeForManualScan,
        /// differing only in its log messages, so both report the same outcome for a given account.
        /// </summary>
        public bool CheckDomainUserDatabasePrivilegeForWCHook()
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPWebService service = SPFarm.Local.Services.GetValue<SPWebService>("");
                    foreach (SPWebApplication webApp in service.WebApplications)
                    {
                        foreach (SPSite site in webApp.Sites)
                        {
                            foreach (SPWeb web in site.AllWebs)
                            {
                                foreach (SPFolder folder in web.Folders)
                                {
                                    break;
                                }
                                web.Dispose();
                                break;
                            }
                            site.Dispose();
                            break;
                        }
                        break;
                    }
                });
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                utilDebug.LogException(sqlEx, "CUtilCFUI::CheckDomainUserDatabasePrivilegeForWCHook, returns SqlException");
                return false;
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CUtilCFUI::CheckDomainUserDatabasePrivilegeForWCHook, returns System.Exception");
                return false;
            }

            return true;
        }
    }
}
