/*
 * Four calls, each returning a bool: one gives an Int32 id, two read or write a document's length
 * and bytes named by site, web and file GUID strings, and one gives bytes for a site and file URL.
 */
using System;

namespace AlmeZo.PortalProtect.utilSharePointCSharp
{
    /// <summary>
    /// The calls that the native scanner makes on CUtilSPCSharp.
    /// </summary>
    public interface IUtilSharePointCSharp
    {
        bool SPGetSiteAdminUserID(out Int32 AdminID);

        bool SPDownloadOneDocumentByWebWithSystem(string siteGuidStr, string webGuidStr, string fileGuidStr, out Int32 fileLength, out byte[] content);

        bool SPRecycleFileBySystemWithGUID(string siteUrl, string fileUrl, out byte[] delTransacitonStr);

        bool SPUpdateOneDocumentWithSystem(string siteGuidStr, string webGuidStr, string fileGuidStr, Int32 fileLength, byte[] content);
    }
}
