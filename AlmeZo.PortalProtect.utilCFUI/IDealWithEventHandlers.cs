/*
 * Declares a vtable-only COM interface with no state of its own: each member takes identifiers or
 * URLs as strings and returns its answers as wide-character strings or through caller-supplied
 * buffers, and most report success as a bool.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
namespace AlmeZo.PortalProtect.utilCFUI
{
    /// <summary>
    /// The Guid fixes the interface ID that clients request; without IDispatch, callers bind by
    /// vtable slot, so inserting, removing or reordering the members below breaks existing native
    /// callers unless the Guid changes too.
    /// </summary>
    [Guid("B1995C9D-9E9E-4f52-877F-F3735A1393A7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDealWithEventHandlers
    {
        /// <summary>
        /// Only this parameter is explicitly marshaled as a four-byte Win32 BOOL; the bool results
        /// elsewhere use the runtime's default for COM signatures, so a native implementer must
        /// match each convention separately.
        /// </summary>
        bool ApplyEventHandlers(
              [MarshalAs(UnmanagedType.Bool), In]bool bIsAdding);
        /// <summary>
        /// Each of these lookups returns its whole answer as one LPWStr out string; the marshaler
        /// copies it into a managed string and frees the native buffer with the COM task allocator,
        /// so the callee must allocate it that way.
        /// </summary>
        void GetSubWebsByWebUrl(
            [In][MarshalAs(UnmanagedType.LPWStr)]string webUrl,
            [MarshalAs(UnmanagedType.LPWStr)]out string xml);
        void GetRootWebBySiteUrl(
          [In][MarshalAs(UnmanagedType.LPWStr)]string webUrl,
          [MarshalAs(UnmanagedType.LPWStr)]out string xml);
        void GetAllSiteByWebAppUrl(
         [In][MarshalAs(UnmanagedType.LPWStr)]string webAppUrl,
         [MarshalAs(UnmanagedType.LPWStr)]out string xml);
        void GetAllLocalFarmApp(
            [In][MarshalAs(UnmanagedType.LPWStr)]string itemId,
            [MarshalAs(UnmanagedType.LPWStr)]out string xml);
        void GetAllFarmNodes(
           [In][MarshalAs(UnmanagedType.LPWStr)]string serverName,
           [In][MarshalAs(UnmanagedType.LPWStr)]string itemId,
           [MarshalAs(UnmanagedType.LPWStr)]out string xml);
        /// <summary>
        /// The interface places no range on type, so the valid values are whatever the implementing
        /// class accepts.
        /// </summary>
        void GetDisplayName(
             [In][MarshalAs(UnmanagedType.LPWStr)]string firstGuid,
             [In][MarshalAs(UnmanagedType.LPWStr)]string secondGuid,
             [In]int type,
             [MarshalAs(UnmanagedType.LPWStr)]out string displayName);
        void GetSiteIdsByWebAppUrl(
              [In][MarshalAs(UnmanagedType.LPWStr)]string url,
              [MarshalAs(UnmanagedType.LPWStr)]out string siteIds);
        void GetWebIdsBySiteId(
            [In][MarshalAs(UnmanagedType.LPWStr)]string url,
            [MarshalAs(UnmanagedType.LPWStr)]out string siteIds);
        void GetSearchRouteByUrl(
            [In][MarshalAs(UnmanagedType.LPWStr)]string url,
            [MarshalAs(UnmanagedType.LPWStr)]out string guids);
        void SearchSiteUser(
            [In][MarshalAs(UnmanagedType.LPWStr)]string siteGuid,
            [In][MarshalAs(UnmanagedType.LPWStr)]string keyword,
            [MarshalAs(UnmanagedType.LPWStr)]out string searchResult);
        void SearchSiteGroup(
            [In][MarshalAs(UnmanagedType.LPWStr)]string siteGuid,
            [In][MarshalAs(UnmanagedType.LPWStr)]string keyword,
            [MarshalAs(UnmanagedType.LPWStr)]out string searchResult);
        void GetSiteUserName(
            [In][MarshalAs(UnmanagedType.LPWStr)]string siteGuid,
            [In][MarshalAs(UnmanagedType.LPWStr)]string userId,
            [MarshalAs(UnmanagedType.LPWStr)]out string name);
        void GetSiteGroupName(
            [In][MarshalAs(UnmanagedType.LPWStr)]string siteGuid,
            [In][MarshalAs(UnmanagedType.LPWStr)]string groupId,
            [MarshalAs(UnmanagedType.LPWStr)]out string name);
        /// <summary>
        /// Takes no input, and the whole list comes back as one out string.
        /// </summary>
        void GetServerList(
            [MarshalAs(UnmanagedType.LPWStr)]out string serverList);
        /// <summary>
        /// The strings without MarshalAs use default COM string marshaling rather than LPWStr. C#
        /// requires each ref argument to be assigned before the call, and whatever the callee
        /// writes is copied back.
        /// </summary>
        bool GetLoginName_WebGUID_Url_UserGroups(
              [In]string siteGUID,
              [In]int iUserID,
              [In]string fileURL,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string userLoginName,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string webGUID,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string absoluteURL,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref StringBuilder userGroups);
        /// <summary>
        /// The StringBuilder is a caller-owned buffer that the callee writes into, so its capacity
        /// caps the length of the returned text.
        /// </summary>
        bool GetSPGroups(
              [In]string siteGUID,
              [In]int iUserID,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref StringBuilder userGroups);
        bool GetUserLoginName(
              [In]string siteGUID,
              [In]int iUserID,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string userLoginName);
        bool GetSPSiteServerURL(
             [In]string siteGUID,
             [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string siteServerURL);
        bool GetLoginName_WebGUID_AbsoluteURL(
              [In]string siteGUID,
              [In]int iUserID,
              [In]string fileURL,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string userLoginName,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string webGUID,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string absoluteURL);
        bool GetUserLoginNameAndFileAbsURL(
              [In]string siteGUID,
              [In]int iUserID,
              [In]string fileURL,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string userLoginName,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref string absoluteURL);
        bool GetParentWebGUIDs(
              [In]string siteGUID,
              [In]string webGUID,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref StringBuilder parentWebGUIDs);
        bool GetADGroupNamesOfSPGroup(
              [In]string siteGUID,
              [In]int iSPGroupID,
              [In, Out, MarshalAs(UnmanagedType.LPWStr)]ref StringBuilder ADGroupsNames);
        /// <summary>
        /// Both checks take no arguments and return only a bool, so the reason a check fails cannot
        /// be seen through this interface.
        /// </summary>
        bool CheckDomainUserDatabasePrivilegeForManualScan();
        bool CheckDomainUserDatabasePrivilegeForWCHook();
    }
}
