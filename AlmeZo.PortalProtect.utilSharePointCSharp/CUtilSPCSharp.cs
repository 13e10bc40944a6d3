/*
 * Exposes SharePoint file operations to COM callers: finding the system account's user ID,
 * downloading a file's bytes, replacing a file's content, and sending a file to the recycle bin.
 * Each of the three file operations runs inside RunWithElevatedPrivileges, reads the system
 * account token from a short-lived SPSite, and then reopens the site with that token, so the work
 * is done as the system account. Download and replace find the file by site, web and file GUID
 * strings, while recycle finds it by URL. Failures are logged through utilDebug and reported as a
 * false return rather than thrown, and the download makes a second attempt after a failure. The
 * only state the methods share is the skip setting read from the registry on the first download
 * and kept for the life of the instance.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using AlmeZo.PortalProtect.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace AlmeZo.PortalProtect.utilSharePointCSharp
{
    /// <summary>
    /// The fixed Guid and ComVisible attributes give COM clients a stable class identity for
    /// creating this object through IUtilSharePointCSharp.
    /// </summary>
    [Guid("ad9b7383-a5e6-4058-bd84-20cfe366af25")]
    [ComVisible(true)]
    public class CUtilSPCSharp : IUtilSharePointCSharp
    {
        private const string FIELD_TOKEN_STR = "\t";
        private const string LINE_TOKEN_STR = "\r";

        /// <summary>
        /// Holds the SkipScanSPSystemAccount registry value; it is only meaningful once
        /// b_initForSkipkey is true.
        /// </summary>
        private int s_iSkipScanSPSystemAccount;
        /// <summary>
        /// Set to true before the registry is read, so each instance reads the key at most once.
        /// </summary>
        private bool b_initForSkipkey = false;

        /// <summary>
        /// The out parameter is marshalled as a 4-byte integer for COM callers; it stays -1 unless
        /// a site collection is found.
        /// </summary>
        public bool SPGetSiteAdminUserID([MarshalAs(UnmanagedType.I4)]out Int32 AdminID)
        {
            AdminID = -1;

            try
            {
                SPFarm Farm = SPFarm.Local;
                // The empty name asks the farm's services for the default content web service,
                // whose WebApplications are walked below.
                SPWebService ContentService = Farm.Services.GetValue<SPWebService>("");

                foreach (SPWebApplication webApplication in ContentService.WebApplications)
                {
                    foreach (SPSite webSite in webApplication.Sites)      // site
                    {
                        // Reopening the site with its system account token makes CurrentUser on
                        // the root web the system account, so the ID returned is that account's
                        // ID.
                        using (SPSite tempSite = new SPSite(webSite.ID, webSite.SystemAccount.UserToken))
                        {
                            using (SPWeb rootWeb = tempSite.OpenWeb())
                            {
                                Console.WriteLine("Currently logged in as: " + rootWeb.CurrentUser + ",ID:" + rootWeb.CurrentUser.ID.ToString() + "");
                                AdminID = rootWeb.CurrentUser.ID;
                                // Only the enumerated site is disposed here; the reopened copy and
                                // its web are released by the using blocks. The method returns
                                // after the first site collection it finds.
                                webSite.Dispose();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "CUtilSPCSharp::GetSiteAdminUserID");
                return false;
            }
            // This is reached with AdminID still -1 when the farm has no site collections, and it
            // still reports success.
            return true;
        }

        //Interface declaration
        public bool SPDownloadOneDocumentByWebWithSystem(string siteGuidStr,//in
															 string webGuidStr, //in
															 string fileGuidStr,//in
															 out Int32 fileLength, //out
															  out byte[] content)//out
        {
            utilDebug.LogMsg("==> SPDownloadOneDocumentByWebWithSystem", "utilSharePointCSharp.cs");
            bool bRetry = false;
            int try_cnt = 0;
            int len = 0;
            byte[] fileContent = null;

            // The loop allows at most two attempts, with try_cnt 0 and then 1. A failed attempt
            // sleeps for three seconds and retries, and a completed attempt sets bRetry, which
            // becomes the return value.
            while (!bRetry && try_cnt <= 1)
            {
                Console.WriteLine("DL-%d: {0}/{1}/{2}", try_cnt, siteGuidStr, webGuidStr, fileGuidStr);
                // This is assigned inside the elevated delegate and then used there to reopen the
                // site under the system account.
                SPUserToken systemAccountUserToken = null;

                try
                {
                    // An invalid GUID string throws here and is handled like any other failure, so
                    // it is retried once as well.
                    Guid siteGuid = new Guid(siteGuidStr);
                    Guid webGuid = new Guid(webGuidStr);
                    Guid fileGuid = new Guid(fileGuidStr);

                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite TempSite = new SPSite(siteGuid))
                        {
                            // This first site is opened only to obtain the system account token
                            // and is disposed at once.
                            systemAccountUserToken = TempSite.SystemAccount.UserToken;
                        }
                        using (SPSite tempSite = new SPSite(siteGuid, systemAccountUserToken))
                        {
                            using (SPWeb tempWeb = tempSite.OpenWeb(webGuid))
                            {
                                SPFile targetFile = tempWeb.GetFile(fileGuid);
                                bool bByPassSPSystemDoc = false;
                                utilDebug.LogMsg("file name: " + targetFile.Name.ToString(), "utilSharePointCSharp.cs");

                                //20090212 add for [TT-334875]Excluded from scanning - Scanning system files
                                {
                                    //read key first time
                                    if (!b_initForSkipkey)
                                    {
                                        b_initForSkipkey = true;
                                        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
                                        using (Microsoft.Win32.RegistryKey PPkey = key.OpenSubKey(@"SOFTWARE\AlmeZo\PortalProtect\CurrentVersion", false))
                                        {
                                            // The default of 1 applies when the key or the value
                                            // is missing; 1 means skip files last modified by the
                                            // system account.
                                            s_iSkipScanSPSystemAccount = PPkey == null ? 1 : Convert.ToInt32(PPkey.GetValue("SkipScanSPSystemAccount", 1));
                                        }
                                    }
                                    utilDebug.LogMsg("[TT-334875]s_iSkipScanSPSystemAccount=" + s_iSkipScanSPSystemAccount, "utilSharePointCSharp.cs");

                                    // With the default value of 1, files last modified by the
                                    // system account are not downloaded.
                                    if (s_iSkipScanSPSystemAccount == 1)
                                    {
                                        try
                                        {
                                            // The comparison ignores case, so any casing of
                                            // SHAREPOINT\system matches. If reading ModifiedBy
                                            // throws, the error is only logged and the file is not
                                            // bypassed.
                                            if (String.Compare((targetFile.ModifiedBy).ToString(), "SHAREPOINT\\system", true) == 0)
                                                bByPassSPSystemDoc = true;
                                            utilDebug.LogMsg("[TT-334875]file ModifiedBy:" + (targetFile.ModifiedBy).ToString(), "utilSharePointCSharp.cs");
                                        }

                                        catch (Exception e)
                                        {
                                            utilDebug.LogException(e, "[TT-334875]Get modified by error");
                                            System.Console.WriteLine(e.Message + " CUtilSPCSharp::SPDownloadOneDocumentByWebWithSystem");
                                        }
                                    }
                                }

                                if (bByPassSPSystemDoc)
                                {
                                    utilDebug.LogMsg("Bypass the SystemAccount Files", "utilSharePointCSharp.cs");
                                }
                                else
                                {
                                    // Only files with no checkout are read. A checked-out or
                                    // bypassed file leaves len at 0 and fileContent null, and the
                                    // method still returns true.
                                    if (targetFile.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                                    {
                                        fileContent = targetFile.OpenBinary();

                                        len = fileContent.Length;
                                        utilDebug.LogMsg("OpenBinary len: " + len.ToString(), "utilSharePointCSharp.cs");
                                        System.Console.WriteLine("return file: {0},{1})", targetFile.Url, len);
                                    }
                                    else
                                    {
                                        utilDebug.LogMsg("file CheckOutType: " + targetFile.CheckOutStatus, "utilSharePointCSharp.cs");
                                        utilDebug.LogMsg("Bypass the SPCheckOut Files", "utilSharePointCSharp.cs");
                                    }//else
                                }
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    // Any failure in the attempt ends up here, including GUID parsing, opening the
                    // site or web, and reading the file.
                    utilDebug.LogException(e, "utilSharePointCSharp.cs");
                    System.Console.WriteLine(e.Message + " CUtilSPCSharp::SPDownloadOneDocumentByWebWithSystem");
                    bRetry = false;
                    try_cnt++;
                    Thread.Sleep(3000);
                    continue;
                }
                bRetry = true;
                break;
            }
            // The out values are set on every path. After two failed attempts they are 0 and null,
            // and the method returns false.
            fileLength = len;
            content = fileContent;
            utilDebug.LogMsg("<== SPDownloadOneDocumentByWebWithSystem", "utilSharePointCSharp.cs");
            return bRetry;

        }

        //Interface declaration
        public bool SPRecycleFileBySystemWithGUID(
                                string siteUrl,//in
                                string fileUrl,//in
                                out byte[] delTransacitonStr)//out
        {

            Console.WriteLine("Recycle: {0}/{1}", siteUrl, fileUrl);
            utilDebug.LogFuncCallIn("SPRecycleFileBySystemWithGUID", "utilSharePointCSharp.cs");

            // The site URL and file URL are joined with one slash, so "S" and "Docs/a.doc" give
            // "S/Docs/a.doc". Both the site and the file are then resolved from this combined URL.
            String url = siteUrl + "/" + fileUrl;
            utilDebug.LogMsg("url:" + url, "utilSharePointCSharp.cs");
            // Captured by the delegate and copied to the out parameter only after the elevated
            // block finishes without an exception.
            byte[] delTransStr = null;
            SPUserToken systemAccountUserToken = null;

            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite TempSite = new SPSite(url))
                    {
                        systemAccountUserToken = TempSite.SystemAccount.UserToken;
                    }
                    // The site is reopened under the system account token, so the recycle is done
                    // as that account.
                    using (SPSite tempSite = new SPSite(url, systemAccountUserToken))
                    {
                        using (SPWeb tempWeb = tempSite.OpenWeb())
                        {
                            SPFile targetFile = tempWeb.GetFile(url);
                            // The file is updated before it goes to the recycle bin; once
                            // there, it can no longer be updated.
                            targetFile.Update();
                            Guid delTrans = targetFile.Recycle();
                            // The recycle-bin item's Guid is returned as its 16-byte array form,
                            // because the out parameter is a byte array.
                            delTransStr = delTrans.ToByteArray();
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + " CUtilSPCSharp::SPRecycleFileBySystemWithGUID");
                utilDebug.LogException(e, "utilSharePointCSharp.cs");
                // The out parameter is null whenever the method returns false.
                delTransacitonStr = null;
                return false;

            }
            delTransacitonStr = delTransStr;
            utilDebug.LogFuncCallOut("SPRecycleFileBySystemWithGUID", "utilSharePointCSharp.cs");
            return true;
        }

        //Interface declaration

        public bool SPUpdateOneDocumentWithSystem(string siteGuidStr,//in
                                                    string webGuidStr,//in
                                                    string fileGuidStr,//in
                                                    Int32 fileLength, //in
                                                    byte[] content)//in
        {
            
            // The GUIDs identify the file the same way as in
            // SPSDownloadOneDocumentByWebWithSystem, so a caller can pass back the same three
            // strings it used to download the file.
            utilDebug.LogMsg("SPUpdateOneDocumentWithSystem", "utilSharePointCSharp.cs");
            Console.WriteLine("Replace: {0}/{1}/{2}", siteGuidStr, webGuidStr, fileGuidStr);
            SPUserToken systemAccountUserToken = null;
            
            try
            {
                Guid siteGuid = new Guid(siteGuidStr);
                Guid webGuid = new Guid(webGuidStr);
                Guid fileGuid = new Guid(fileGuidStr);
                
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // As in the other file operations, this site is opened only to read the system
                    // account token.
                    using (SPSite TempSite = new SPSite(siteGuid))
                    {
                        systemAccountUserToken = TempSite.SystemAccount.UserToken;
                    }
                    using (SPSite tempSite = new SPSite(siteGuid, systemAccountUserToken))
                    {
                        using (SPWeb tempWeb = tempSite.OpenWeb(webGuid))
                        {
                            SPFile targetFile = tempWeb.GetFile(fileGuid);
                            utilDebug.LogMsg("update file name:" + targetFile.Name.ToString(), "utilSharePointCSharp.cs");
                            utilDebug.LogMsg("update CheckOutStatus:" + targetFile.CheckOutStatus, "utilSharePointCSharp.cs");
                            // The file is checked out before saving and checked in afterwards, so
                            // the cleaned content is stored as a new version with the comment
                            // below. A file that someone else has already checked out makes
                            // CheckOut throw and the method returns false; a failed save or
                            // check-in undoes the checkout before the method returns false.
                            targetFile.CheckOut();
                            try
                            {
                                // content is saved as it is given; fileLength is not used to trim
                                // it and appears only in the console message.
                                targetFile.SaveBinary(content);
                                targetFile.CheckIn("Cleanable Virus");
                            }
                            catch
                            {
                                targetFile.UndoCheckOut();
                                throw;
                            }
                            // Update is called only after a successful check-in; the failure path
                            // rethrows before reaching it.
                            targetFile.Update();
                            System.Console.WriteLine("Update file: {0},{1})", targetFile.Url, fileLength);
                            // The web and the site are closed explicitly before their using blocks
                            // dispose of them.
                            tempWeb.Close();
                        }
                        tempSite.Close();
                    }
                });
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, " CUtilSPCSharp::SPUpdateOneDocumentByWebWithSystem");
                System.Console.WriteLine(e.Message + " CUtilSPCSharp::SPUpdateOneDocumentByWebWithSystem");
                // Any exception is turned into false, including one rethrown after UndoCheckOut or
                // one from an invalid GUID string.
                return false;
            }
            return true;
        }
    }
}
