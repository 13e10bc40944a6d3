/*
 * Puts one item event receiver on every list of a SharePoint site and takes it off again, and runs
 * a content scan before each item is added or updated. The receiver is registered for ItemAdding
 * and ItemUpdating, by a fixed assembly string and class name. When SharePoint raises those
 * events, PPItemEventReceiver checks that the scanner started up in PPRealTimeWCHook's static
 * constructor. If so, it calls CheckListItem with elevated privileges. CheckListItem joins the
 * item's text field values into one string and hands it, with site, web, user and group details,
 * to the native ScanWebContent call. A non-clean result cancels the event with the returned
 * warning message.
 */
using System;
using System.Xml;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint;
using AlmeZo.PortalProtect.Utilities;

// AlmeZo.PortalProtect.hookWCUtility
// Handle UI Event Hooking
namespace AlmeZo.PortalProtect.hookWCUtility
{
  /// <summary>
  /// Walks site, web and list in turn to register or remove the item receiver; isApply true
  /// registers it and false removes it.
  /// </summary>
  public class WCEventUtility
  {
    private static readonly String EventReceiverAssembly;
    private static readonly string ItemEventReceiverClass;

    /// <summary>
    /// ProcessListEventHandler both registers and matches receivers with these strings. A list's
    /// existing definitions are recognised only by exact equality on the assembly string, so after
    /// a change to that string, definitions made under the old string are neither counted as
    /// present nor deleted.
    /// </summary>
    static WCEventUtility()
    {
      EventReceiverAssembly = "AlmeZo.PortalProtect.hookWCUtility, Version=2.5.0.0, Culture=neutral, PublicKeyToken=3d25d8fff8a3665b";
      ItemEventReceiverClass = "AlmeZo.PortalProtect.hookWCUtility.PPItemEventReceiver";
    }

    /// <summary>
    /// enumerate all Webs and Site
    /// </summary>
    /// <param name="site"></param>
    /// <param name="isApply"></param>
    public static void ProcessSiteEventHandler(SPSite site, Boolean isApply)
    {
      // Each web from AllWebs is disposed in the finally block, even when processing throws; such
      // an exception still stops the loop and propagates to the caller.
      foreach (SPWeb web in site.AllWebs)
      {
        if (web != null)
        {
          try
          {
            ProcessWebEventHandler(web, isApply);
          }
          finally
          {
            web.Dispose();
          }
        }
      }
    }

    /// <summary>
    /// enumearte all Lists
    /// </summary>
    /// <param name="web"></param>
    /// <param name="isApply"></param>
    public static void ProcessWebEventHandler(SPWeb web, Boolean isApply)
    {
      System.Collections.Generic.List<Guid> AllListsGuid =
      new System.Collections.Generic.List<Guid>();

      // IDs are gathered first so that enumeration of web.Lists ends before any list is changed
      // and updated; each list is then fetched again by ID.
      foreach (SPList list in web.Lists)
      {
        if (list != null)
        {
          AllListsGuid.Add(list.ID);
        }
      }

      foreach (Guid Id in AllListsGuid)
      {
        ProcessListEventHandler(web.Lists[Id], isApply);
      }
    }

    /// <summary>
    /// Add and remove PPEventReceiver to target List.
    /// </summary>
    /// <param name="list"></param>
    /// <param name="isApply"></param>
    public static void ProcessListEventHandler(SPList list, Boolean isApply)
    {
      // Starts from the two wanted event types and strikes off any that this assembly already has
      // on the list, so that applying twice adds nothing. Example: a list that already has our
      // ItemAdding receiver ends the loop with only ItemUpdating left, gets one new definition,
      // and Update is called once.
      System.Collections.Generic.List<SPEventReceiverType> EventReceiversToSet =
        new System.Collections.Generic.List<SPEventReceiverType>();
      EventReceiversToSet.Add(SPEventReceiverType.ItemAdding);
      EventReceiversToSet.Add(SPEventReceiverType.ItemUpdating);
      bool bNewEventHandlerIsSet = false;
      int i = 0;
      SPEventReceiverDefinitionCollection eventReceiversOnList =
          list.EventReceivers;

      // Index i is left unchanged after a delete so that slot i is read again; the loop ends once
      // i reaches Count.
      while (eventReceiversOnList.Count > i)
      {
        SPEventReceiverDefinition definition = eventReceiversOnList[i];
        SPEventReceiverType type = definition.Type;
        if (EventReceiversToSet.Contains(type))
        {
          if (definition.Assembly == EventReceiverAssembly)
          {
            if (isApply)
            {
              // Removing the type means a second matching definition of the same type fails the
              // Contains test and is left alone, so existing duplicates are kept.
              EventReceiversToSet.Remove(type);
            }
            else
            {
              // The wanted list is not changed when removing, so every matching definition of
              // either type is deleted, duplicates included.
              definition.Delete();
              bNewEventHandlerIsSet = true;
              continue;
            }
          }          
        }
        ++i;
      }

      if (isApply)
      {
        foreach (SPEventReceiverType type in EventReceiversToSet)
        {
          eventReceiversOnList.Add(type, EventReceiverAssembly, ItemEventReceiverClass);
          bNewEventHandlerIsSet = true;
        }
      }

      // Update runs only when a definition was added or deleted, so a list that already matches
      // the wanted state is not written back.
      if (bNewEventHandlerIsSet)
      {
        list.Update();
      }
    }

  }


  //////////////////////////////////////////////////////////////////////////////////
  //
  //              WCXmlStream
  //
  //////////////////////////////////////////////////////////////////////////////////

  class WCXmlStream
  {
    /// <summary>
    /// Builds an XML document of the form Root containing one element per field, for example
    /// AddField("Body", "abc") adds Body with length="3" and text abc.
    /// </summary>
    static readonly string rootElemName = "Root";
    XmlDocument m_xmlDoc;
    XmlElement m_xmlRootElem;
    Boolean m_bHasPayload;

    public WCXmlStream()
    {
      m_xmlDoc = new XmlDocument();

      XmlDeclaration xmlDec = m_xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
      m_xmlDoc.AppendChild(xmlDec);

      m_xmlRootElem = m_xmlDoc.CreateElement(rootElemName);
      m_xmlDoc.AppendChild(m_xmlRootElem);

      m_bHasPayload = false;
    }

    /// <summary>
    /// value must not be null, because value.Length is read first; name must be a valid XML element
    /// name or CreateElement throws.
    /// </summary>
    public void AddField(String name, String value)
    {
      int fieldLength = value.Length;

      XmlElement field = m_xmlDoc.CreateElement(name);

      // The length attribute is the UTF-16 character count of value, taken before any escaping
      // that OuterXml applies to the text.
      field.SetAttribute("length", Convert.ToString(fieldLength));
      XmlText FieldValueData = m_xmlDoc.CreateTextNode(value);
      field.AppendChild(FieldValueData);
      m_xmlRootElem.AppendChild(field);

      m_bHasPayload = true;
    }

    public String GetOutXmlString()
    {
      // The declaration says utf-8, but what is returned is a .NET string; the actual encoding
      // depends on how the caller writes it out.
      return m_xmlDoc.OuterXml;
    }

    public bool HasPayload()
    {
      return m_bHasPayload;
    }
  }



  //////////////////////////////////////////////////////////////////////////////////
  //
  //              PPItemEventReceiver
  //
  //////////////////////////////////////////////////////////////////////////////////

  /// <summary>
  /// Entry Point
  /// </summary>
  
  public class PPItemEventReceiver : SPItemEventReceiver
  {
    /// <summary>
    /// Both handlers scan only when the static scanner start-up succeeded; otherwise the event goes
    /// on untouched.
    /// </summary>
    public override void ItemAdding(SPItemEventProperties properties)
    {
      base.ItemAdding(properties);
      if (PPRealTimeWCHook.IsPPScannerInitialized() == true)
      {
        ProcessItemEvent(properties, true, "ItemAdding");        
      }
    }

    public override void ItemUpdating(SPItemEventProperties properties)
    {
      base.ItemUpdating(properties);
      if (PPRealTimeWCHook.IsPPScannerInitialized() == true)
      {
        ProcessItemEvent(properties, true, "ItemUpdating");
      }
    }

    /// <summary>
    /// Both handlers pass isAdding as true, so CheckListItem runs for updates too. Cancellation
    /// works only through properties.Status, which CheckListItem sets; its return value and this
    /// method's own return value are both ignored.
    /// </summary>
    private bool ProcessItemEvent(SPItemEventProperties properties, bool isAdding, string strEventMethodName)
    {
      utilDebug.LogFuncCallIn("PPItemEventReceiver::ProcessItemEvent", strEventMethodName);

      try
      {
          Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
          {
              if (isAdding == true)
              {
                  PPRealTimeWCHook.CheckListItem(properties, isAdding, strEventMethodName);
              }
          });
      }
      catch (Exception exp)
      {
          // Any exception from the check, including one rethrown by CheckListItem, is logged and
          // swallowed here, so the add or update goes ahead unless Status was already set to
          // cancel.
          utilDebug.LogException(exp, "PPItemEventReceiver::ProcessItemEvent");
      }
      
      //----------------
      utilDebug.LogFuncCallOut("PPItemEventReceiver::ProcessItemEvent", strEventMethodName);
      return true;
    }
  }



  //////////////////////////////////////////////////////////////////////////////////

  //////////////////////////////////////////////////////////////////////////////////
  //
  //              PPListEventReceiver
  //
  //////////////////////////////////////////////////////////////////////////////////

  public class PPListEventReceiver : SPListEventReceiver
  {
    public override void FieldAdding(SPListEventProperties properties)
    {
      utilDebug.LogFuncCallIn("PPListEventReceiver::FieldAdding", "PPListEventReceiver::FieldAdding");
      base.FieldAdding(properties);
      ProcessListEvent(properties, true);
      utilDebug.LogFuncCallOut("PPListEventReceiver::FieldAdding", "PPListEventReceiver::FieldAdding");
    }

    public override void FieldUpdating(SPListEventProperties properties)
    {
      utilDebug.LogFuncCallIn("PPListEventReceiver::FieldUpdating", "PPListEventReceiver::FieldUpdating");
      base.FieldUpdating(properties);
      ProcessListEvent(properties, true);
      utilDebug.LogFuncCallOut("PPListEventReceiver::FieldUpdating", "PPListEventReceiver::FieldUpdating");
    }

    private void ProcessListEvent(SPListEventProperties properties, bool isAdding)
    {
      utilDebug.LogFuncCallIn("PPListEventReceiver::ProcessListEvent", "PPListEventReceiver::ProcessListEvent");

      utilDebug.LogFuncCallOut("PPListEventReceiver::ProcessListEvent", "PPListEventReceiver::ProcessListEvent");
    }
  }

}


//////////////////////////////////////////////////////////////////////////////////
//
//              PPRealtimeWCHook
//
//////////////////////////////////////////////////////////////////////////////////

namespace AlmeZo.PortalProtect.hookWCUtility
{
  /// <summary>
  /// Holds the scanner's process-wide state, set once by the static constructor, and builds and
  /// sends each scan request.
  /// </summary>
  class PPRealTimeWCHook
  {
      static readonly Guid s_clsidPPScanner = new Guid("AEE06299-3A6E-4895-8FB8-6FBF73488D24");
      const string s_strPPScannerInitMethodName = "ScannerInit";
      /// <summary>
      /// Stays false unless ScannerInit writes back 1 and the rest of the static constructor runs
      /// without throwing.
      /// </summary>
      static bool s_bPPScannerInitialized;
      const string s_strRegPPCurrentVersion = @"SOFTWARE\AlmeZo\PortalProtect\CurrentVersion";
      const string s_strRegSkipScanSPSystemAccount = "SkipScanSPSystemAccount";
      const string s_strSPSystemAccount = @"SHAREPOINT\System";
      /// <summary>
      /// When it is 1, CheckListItem skips requests from the system account; the value stays 0 if
      /// the constructor fails before reading it.
      /// </summary>
      static int   s_iSkipScanSPSystemAccount;
      /// <summary>
      /// Goes after each collected field value, so values reach the scanner one per line.
      /// </summary>
      const string s_strFieldValueDelimiter = "\r\n";
      /// <summary>
      /// Goes after every group ID, the last one included, for example "3;7;" for groups 3 and 7.
      /// </summary>
      const string s_strSPGroupIDDelimitr = ";";
      /// <summary>
      /// Keeps the COM instance alive for the rest of the process once it is created.
      /// </summary>
      static object s_PPScannerObj;

      /// <summary>
      /// The StringBuilder is marshalled as a Unicode character buffer, the info-in struct by
      /// reference, and the info-out struct is filled by the native side.
      /// </summary>
      [DllImport("PPVendor.dll", CharSet = CharSet.Unicode)]
      static extern void ScanWebContent(
           StringBuilder strWCStream,
           ref ManagedWCHookInfoIn wcHookInfoIn,
      [Out] out ManagedWCHookInfoOut wcHookInfoOut,
          [In] string strEventMethodName
      );

      /// <summary>
      /// Creates the COM object from its CLSID and calls ScannerInit by late binding. Any
      /// exception, from a class that is not registered to a failed registry read, is logged and
      /// leaves the scanner marked uninitialized.
      /// </summary>
      static PPRealTimeWCHook()
      {
          s_bPPScannerInitialized = false;

          try
          {
              System.Type scannerType = System.Type.GetTypeFromCLSID(s_clsidPPScanner);
              s_PPScannerObj = Activator.CreateInstance(scannerType);

              int iInitResult = 0;

              // The int goes in an object array, and the modifier marks argument 0 as
              // by-reference, so the value written back by ScannerInit appears in InArgs[0].
              Object[] InArgs = new Object[] { iInitResult };
              ParameterModifier[] modifiers = new ParameterModifier[1];
              modifiers[0] = new ParameterModifier(1);
              modifiers[0][0] = true;

              scannerType.InvokeMember(s_strPPScannerInitMethodName, BindingFlags.InvokeMethod, null, s_PPScannerObj, InArgs, modifiers, null, null);
              // Only a written-back 1 counts as success; the 0 that was passed in, or any other
              // value, leaves the flag false.
              if (InArgs[0].ToString() == "1")
              {
                  s_bPPScannerInitialized = true;
              }

              // A missing key or value reads as 1, so it cannot undo the scanner's initialization.
              s_iSkipScanSPSystemAccount = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + s_strRegPPCurrentVersion, s_strRegSkipScanSPSystemAccount, 1) ?? 1);
          }
          catch (Exception exp)
          {
              utilDebug.LogException(exp, "static PPRealTimeWCHook()");
              s_bPPScannerInitialized = false;
          }
      }

      public static bool IsPPScannerInitialized()
      {
          return s_bPPScannerInitialized;
      }

      /// <summary>
      /// Sequential layout with Unicode strings; field order and types have to match the structure
      /// the native ScanWebContent reads.
      /// </summary>
      [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal struct ManagedWCHookInfoIn
      {
          public string ListItemName;
          public string SiteGuid;
          public string WebGuid;
          public int UserID;
          public string UserLoginName;
          public string WebURL;
          public string SPGroupIDs;
      };

      /// <summary>
      /// Clean is 0, so ContentViolated is 1 and HavingSuspiciousURL is 2; CheckListItem cancels on
      /// any value other than Clean.
      /// </summary>
      internal enum WarningKind
      {
          Clean = 0,
          ContentViolated,
          HavingSuspiciousURL
      };


      /// <summary>
      /// Status is marshalled as a 4-byte int and WarningMessage as a wide-character string
      /// pointer.
      /// </summary>
      internal struct ManagedWCHookInfoOut
      {
          [MarshalAs(UnmanagedType.I4)]
          public WarningKind Status;
          [MarshalAs(UnmanagedType.LPWStr)]
          public string WarningMessage;
      };


      /// <summary>
      /// Returns false only when the scanner reports non-clean content, after setting the event to
      /// CancelWithError. Every skip path returns true, and so does a request with no scannable
      /// text.
      /// </summary>
      public static bool CheckListItem(SPItemEventProperties properties, bool isAdding, string strEventMethodName)
      {
          utilDebug.LogFuncCallIn("PPRealTimeWCHook::CheckListItem", "PPRealTimeWCHook::CheckListItem");

          if (s_iSkipScanSPSystemAccount == 1)
          {
              // The login name is compared without regard to case.
              if (string.Compare(properties.UserLoginName, s_strSPSystemAccount, true) == 0)
              {
                  utilDebug.LogMsg("The scan request is skipped, since the user is \"" + s_strSPSystemAccount + "\"", "PPRealTimeWCHook::CheckListItem");
                  utilDebug.LogFuncCallOut("PPRealTimeWCHook::CheckListItem", "PPRealTimeWCHook::CheckListItem");
                  return true;
              }
          }

          SPWeb web = null;

          try
          {
              Guid webGuid;
              SPList list = null;
              SPFieldCollection fieldCollection = null;
              SPField field = null;
              StringBuilder SPGroupIDArray = new StringBuilder();

              // OpenWeb returns a web that this method owns; the finally block disposes it on
              // every path after this point.
              web = properties.OpenWeb();
              webGuid = web.ID;
              list = web.Lists[properties.ListId];
              fieldCollection = list.Fields;

              utilDebug.LogMsg("list type " + list.BaseTemplate, "PPRealTimeWCHook::CheckListItem");

              // Updates to document library items are not scanned at all; additions to them are.
              if (list.BaseTemplate == SPListTemplateType.DocumentLibrary && strEventMethodName == "ItemUpdating")
              {
                  utilDebug.LogMsg("The scan request for \"ItemUpdating\" event of document library will not be processed!", "PPRealTimeWCHook::CheckListItem");
                  utilDebug.LogFuncCallOut("PPRealTimeWCHook::CheckListItem", "PPRealTimeWCHook::CheckListItem");
                  return true;
              }


              SPUser spCurrentUser = web.SiteUsers.GetByID(properties.CurrentUserId);

              // Builds the semicolon-terminated list of IDs of the groups the current user belongs
              // to, which is passed to the scanner as SPGroupIDs.
              foreach (SPGroup EachParentGroup in spCurrentUser.Groups)
              {
                  SPGroupIDArray.Append(EachParentGroup.ID.ToString());
                  SPGroupIDArray.Append(s_strSPGroupIDDelimitr);
              }


              StringBuilder strWCStream = new StringBuilder();
              ManagedWCHookInfoIn wcHookInfoIn = new ManagedWCHookInfoIn();
              ManagedWCHookInfoOut wcHookInfoOut = new ManagedWCHookInfoOut();

              // The header is a byte-order-mark character followed by "<html/>", 8 characters in
              // all; the length test further down compares against it to tell whether any content
              // was added.
              char BOM = '\xFEFF';
              StringBuilder strWCHeader = new StringBuilder();
              strWCHeader.Append(BOM);
              strWCHeader.Append("<html/>");
              strWCStream.Append(strWCHeader);

              String strKey = null;
              String strValue = null;
              String strFieldName = null;
              SPFieldType enumSPFieldType;

              if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
              {
                  foreach (System.Collections.DictionaryEntry eachElement in properties.AfterProperties)
                  {
                      strKey = eachElement.Key.ToString();
                      // Convert.ToString turns a null value into an empty string, so null
                      // after-values fail the length test below and are skipped.
                      strValue = Convert.ToString(eachElement.Value);

                      // Keys are XML-encoded to match internal field names, for example a key "My
                      // Field" becomes "My_x0020_Field".
                      strFieldName = System.Xml.XmlConvert.EncodeName(strKey);

                      if (strKey.Length > 0 && strValue.Length > 0 && fieldCollection != null)
                      {
                          if (fieldCollection.ContainsField(strFieldName) == true)
                          {
                              try
                              {
                                  // ContainsField can succeed where the internal-name lookup
                                  // fails; the ArgumentException that follows is logged and only
                                  // this field is skipped.
                                  field = fieldCollection.GetFieldByInternalName(strFieldName);
                                  enumSPFieldType = field.Type;

                                  // Only Text, Note and URL fields are collected; other types such
                                  // as numbers, dates or lookups are not scanned.
                                  if (enumSPFieldType == SPFieldType.Text ||
                                      enumSPFieldType == SPFieldType.Note ||
                                      enumSPFieldType == SPFieldType.URL)
                                  {
                                      strWCStream.Append(strValue);
                                      strWCStream.Append(s_strFieldValueDelimiter);
                                  }
                              }
                              catch (System.ArgumentException argExp)
                              {
                                  utilDebug.LogException(argExp, "PPRealTimeWCHook::CheckListItem");
                              }
                          }
                      }
                      else if (fieldCollection == null)
                      {
                          utilDebug.LogOpFail("fieldCollection == null", "PPRealTimeWCHook::CheckListItem");
                      }
                  }

                  // The document title is appended after the field values whenever it is present.
                  if (properties.AfterProperties["vti_title"] != null && properties.AfterProperties["vti_title"].ToString().Length > 0)
                  {
                      strWCStream.Append(properties.AfterProperties["vti_title"].ToString());
                      strWCStream.Append(s_strFieldValueDelimiter);
                  }
              }
              else // if (list.BaseTemplate != SPListTemplateType.DocumentLibrary)
              {
                  foreach (System.Collections.DictionaryEntry eachElement in properties.AfterProperties)
                  {
                      strKey = eachElement.Key.ToString();
                      strValue = Convert.ToString(eachElement.Value);
    
                      if (fieldCollection == null)
                      {
                          utilDebug.LogOpFail("fieldCollection == null", "PPRealTimeWCHook::CheckListItem");
                      }

                      // Unlike the document library branch, keys are used as they arrive, without
                      // XML name encoding.
                      if (strKey.Length > 0 && strValue.Length > 0 && fieldCollection != null)
                      {
                          strFieldName = strKey;
                          if (fieldCollection.ContainsField(strFieldName) == true)
                          {
                              try
                              {
                                  field = fieldCollection.GetFieldByInternalName(strFieldName);
                                  enumSPFieldType = field.Type;
    
                                  // CanvasContent1 is collected even when its field type is not
                                  // one of the three text types.
                                  if (enumSPFieldType == SPFieldType.Text ||
                                      enumSPFieldType == SPFieldType.Note ||
                                      enumSPFieldType == SPFieldType.URL ||
  
                                      strKey == "CanvasContent1")    // for accepting Web Part Pages
                                  {
                                      // A URL field of a links list comes as "url, description"; join the parts with a space.
                                      if (list.BaseTemplate == SPListTemplateType.Links && enumSPFieldType == SPFieldType.URL)
                                      {
                                          strValue = strValue.Replace(", ", " ");
                                      }

                                      strWCStream.Append(strValue);
                                      strWCStream.Append(s_strFieldValueDelimiter);
                                  }
                              }
                              catch (System.ArgumentException argExp)
                              {
                                  utilDebug.LogException(argExp, "PPRealTimeWCHook::CheckListItem");
                              }
                          }
                          else if (strKey == "vti_title" || strKey == "vti_description")
                          {
                              // These keys are collected only when no field of that name exists on
                              // the list.
                              strWCStream.Append(strValue);
                              strWCStream.Append(s_strFieldValueDelimiter);
                          }
                      } //End of if (strKey.Length > 0 && strValue.Length > 0 && fieldCollection != null)
                  } // End of foreach (System.Collections.DictionaryEntry eachElement in properties.AfterProperties)

                  // Picture libraries also get the title and description appended, each preceded
                  // by a delimiter, even if the loop above already added them.
                  if (list.BaseTemplate == SPListTemplateType.PictureLibrary)
                  {
                      if (properties.AfterProperties["vti_title"] != null && properties.AfterProperties["vti_title"].ToString().Length > 0)
                      {
                          strWCStream.Append(s_strFieldValueDelimiter);
                          strWCStream.Append(properties.AfterProperties["vti_title"].ToString());
                      }

                      if (properties.AfterProperties["vti_description"] != null && properties.AfterProperties["vti_description"].ToString().Length > 0)
                      {
                          strWCStream.Append(s_strFieldValueDelimiter);
                          strWCStream.Append(properties.AfterProperties["vti_description"].ToString());
                      }
                  }
              }

              // The whole stream, header included, is HTML-decoded before scanning, so "&lt;b&gt;"
              // reaches the scanner as "<b>"; decoding can shorten the text, and "&amp;" becomes
              // one character.
              string strWCStreamHttp = HttpUtility.HtmlDecode(strWCStream.ToString());
              strWCStream.Remove(0, strWCStream.Length);
              strWCStream.Append(strWCStreamHttp);

              utilDebug.LogMsg(String.Format("strWCStream.Length = {0}, strWCHeader.Length = {1}", strWCStream.Length, strWCHeader.Length), "PPRealTimeWCHook::CheckListItem");

              // A stream still 8 characters long holds only the header, so nothing is sent and the
              // method returns true.
              if (strWCStream.Length > strWCHeader.Length)
              {
                  {
                      String strTitle = null;

                      // The item name is taken from Title, then vti_title, then Subject; with list
                      // "Tasks" and Title "Fix" it becomes "Tasks\Fix".
                      if (properties.AfterProperties["Title"] != null && properties.AfterProperties["Title"].ToString().Length > 0)
                      {
                          strTitle = properties.AfterProperties["Title"].ToString();
                      }
                      else if (properties.AfterProperties["vti_title"] != null && properties.AfterProperties["vti_title"].ToString().Length > 0)
                      {
                          strTitle = properties.AfterProperties["vti_title"].ToString();
                      }
                      else if (properties.AfterProperties["Subject"] != null && properties.AfterProperties["Subject"].ToString().Length > 0)
                      {
                          strTitle = properties.AfterProperties["Subject"].ToString();
                      }

                      // With no title, the list title is used, followed by the item's file name
                      // when ListItem exists.
                      if (strTitle == null)
                      {
                          wcHookInfoIn.ListItemName = properties.ListTitle;

                          if (properties.ListItem != null)
                          {
                              wcHookInfoIn.ListItemName = wcHookInfoIn.ListItemName + "\\" + properties.ListItem.Name;
                          }

                      }
                      else
                      {
                          wcHookInfoIn.ListItemName = properties.ListTitle + "\\" + strTitle;
                      }
                  }

                  // Format "B" writes the GUID in braces with hyphens.
                  wcHookInfoIn.SiteGuid = properties.SiteId.ToString("B");
                  wcHookInfoIn.WebGuid = webGuid.ToString("B");
                  wcHookInfoIn.UserID = properties.CurrentUserId;
                  wcHookInfoIn.UserLoginName = properties.UserLoginName;
                  wcHookInfoIn.WebURL = properties.WebUrl;
                  wcHookInfoIn.SPGroupIDs = SPGroupIDArray.ToString();

                  // The out struct is preset to Clean with an empty message before the call.
                  wcHookInfoOut.Status = WarningKind.Clean;
                  wcHookInfoOut.WarningMessage = String.Empty;

                  utilDebug.LogMsg("Just before calling \"ScanWebContent()\"", "PPRealTimeWCHook::CheckListItem");
                  utilDebug.LogMsg("The web content to scan is: " + strWCStream.ToString(), "PPRealTimeWCHook::CheckListItem");
                  ScanWebContent(strWCStream, ref wcHookInfoIn, out wcHookInfoOut, strEventMethodName);
                  utilDebug.LogMsg("Just After calling \"ScanWebContent()\"", "PPRealTimeWCHook::CheckListItem");

                  // Any non-Clean status cancels the add or update, and the scanner's warning text
                  // becomes the error shown to the user.
                  if (wcHookInfoOut.Status != WarningKind.Clean)
                  {
                      properties.Status = SPEventReceiverStatus.CancelWithError;

                      properties.ErrorMessage = wcHookInfoOut.WarningMessage;

                      utilDebug.LogFuncCallOut("PPRealTimeWCHook::CheckListItem", "PPRealTimeWCHook::CheckListItem");
                      return false;
                  }
              }
          }
          catch (Exception generalExp)
          {
              utilDebug.LogException(generalExp, "PPRealTimeWCHook::CheckListItem");
              // The exception goes on to ProcessItemEvent, which logs it again and does not cancel
              // the event.
              throw generalExp;
          }
          finally
          {        
              // web is still null if OpenWeb threw, so there is nothing to dispose in that case.
              if (web != null)
              {
                  utilDebug.LogMsg("Begin to dispose SPWeb object", "PPRealTimeWCHook::CheckListItem");
                  web.Dispose();
              }
          }

          utilDebug.LogFuncCallOut("PPRealTimeWCHook::CheckListItem", "PPRealTimeWCHook::CheckListItem");
          return true;
      }
  }

}
