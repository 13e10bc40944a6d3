/*
 * A command-line tool that takes exactly two arguments, a switch and a value. /I and /i install
 * the given assembly into the GAC, and /U and /u remove it, both through the EnterpriseServices
 * Publish helper. /R and /r choose a receiver assembly identity from a version string, then run
 * under elevated privileges. They walk every site collection and web of the Central Administration
 * web application, and then of each web application under the farm's web service, deleting
 * matching ItemAdding and ItemUpdating receivers from every list. A failure inside one site
 * collection is printed and the walk moves on, while any other error sets a nonzero exit code.
 */
using System;
using System.EnterpriseServices;
using System.EnterpriseServices.Internal;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Linq;

using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace GacAssemblyDeploy
{
    class Program
    {
        /// <summary>
        /// Printed when the argument count is not two or the switch is not recognised; the doubled
        /// quotes inside the verbatim string print as single quotes.
        /// </summary>
        private static readonly string strUsage = 
@"The usage of GacAssemblyDeploy is as follows:
1) Install an assembly to GAC:
   GacAssemblyDeploy.exe /[I/i] ""AssemblyPath""
2) Remove an assembly from GAC:
   GacAssemblyDeploy.exe /[U/u] ""AssemblyPath""
3) Remove PP event receiver for SharePoint web content hook:
   GacAssemblyDeploy.exe /[R/r] ""event receiver version""
";

        static void Main(string[] args)
        {
            try
            {
                // An assembly path containing spaces must be quoted, otherwise it splits into
                // extra arguments and only the usage text is printed.
                if (args.Length != 2)
                {
                    Console.WriteLine(strUsage);

                    return;
                }

                // The Publish helper performs the GAC install and remove for the first two
                // switches.
                Publish publish = new Publish();

                // Only the exact forms listed are accepted, so "-i" or "/install" fall through to
                // the usage branch.
                if (args[0] == "/I"|| args[0] == "/i")
                {
                    publish.GacInstall(args[1]);
                }
                else if (args[0] == "/U"|| args[0] == "/u")
                {
                    publish.GacRemove(args[1]);
                }
                else if (args[0] == "/R"|| args[0] == "/r")
                {
                    // The 2.0 identity is the default and stays when the value is "2.0". It is
                    // later compared to each receiver's Assembly with plain string equality, so it
                    // must match the stored text character for character.
                    string EventReceiverAssembly = "AlmeZo.PortalProtect.hookWCUtility, Version=2.0.0.0, Culture=neutral, PublicKeyToken=3d25d8fff8a3665b";
					// CompareTo returns 0 only for an equal string, so a value such as "2.50" does
					// not select 2.5 and is rejected by the next check.
					if (args[1].CompareTo("2.5") == 0)
                    {
						EventReceiverAssembly = "AlmeZo.PortalProtect.hookWCUtility, Version=2.5.0.0, Culture=neutral, PublicKeyToken=3d25d8fff8a3665b";
					}
                    else if (args[1].CompareTo("2.0") != 0)
                    {
                        // Only versions 2.0 and 2.5 have receivers; any other version removes nothing.
                        throw new ArgumentException("Unknown event receiver version: " + args[1]);
                    }

                    // Echoes the identity being removed before any list is touched.
                    Console.WriteLine(EventReceiverAssembly);


                    // Both passes below run inside this one delegate, so list reads, receiver
                    // deletes and list updates all happen with elevated privileges.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // First pass covers Central Administration; if there is no such
                        // application here, this pass is skipped and the content pass still runs.
                        SPWebApplication adminWebApp = SPAdministrationWebApplication.Local;
                        if (adminWebApp != null)
                        {
                            for (int i = 0; i < adminWebApp.Sites.Count; i++)
                            {
                                // Each SPSite taken from the indexer is disposed at the end of its
                                // iteration by the using block.
                                using (SPSite curSite = adminWebApp.Sites[i])
                                {
                                    // The try sits inside the using block, so an exception in one
                                    // site collection prints its message, the site is still
                                    // disposed, and the loop continues with the next index.
                                    try
                                    {
                                        if (curSite != null)
                                        {
                                            for (int j = 0; j < curSite.AllWebs.Count; j++)
                                            {
                                                using (SPWeb curWeb = curSite.AllWebs[j])
                                                {
                                                    if (curWeb != null)
                                                    {
                                                        // Lists that enumerate as null are skipped, and each
                                                        // remaining list is fetched again by its ID below.
                                                        List<Guid> listIDs = new List<Guid>();
                                                        //Store all list id (can not reuse curWeb.Lists since it will be changed by update action)
                                                        foreach (SPList list in curWeb.Lists)
                                                        {
                                                            if (list != null)
                                                            {
                                                                listIDs.Add(list.ID);
                                                            }
                                                        }


                                                        foreach (Guid listID in listIDs)
                                                        {
                                                            SPList splist = curWeb.Lists[listID];

                                                            //Remove the event receiver for SharePoint web content hook
                                                            List<SPEventReceiverType> EventTypes = new List<SPEventReceiverType>();
                                                            // Only these two receiver types are removed;
                                                            // receivers from the same assembly bound to other
                                                            // events are left in place.
                                                            EventTypes.Add(SPEventReceiverType.ItemAdding);
                                                            EventTypes.Add(SPEventReceiverType.ItemUpdating);

                                                            bool isChanged = false;
                                                            int index = 0;
                                                            SPEventReceiverDefinitionCollection evtReceivers = splist.EventReceivers;
                                                            // The index advances only when a receiver is kept,
                                                            // because after a delete the next receiver is
                                                            // expected at the same index. Example with [A match,
                                                            // B kept, C match]: A is deleted at index 0, B is
                                                            // kept and the index becomes 1, then C is deleted
                                                            // and the loop ends with only B left.
                                                            while (evtReceivers.Count > index)
                                                            {
                                                                SPEventReceiverDefinition definition = evtReceivers[index];
                                                                SPEventReceiverType type = definition.Type;
                                                                if (EventTypes.Contains(type) && (definition.Assembly == EventReceiverAssembly))
                                                                {
                                                                    definition.Delete();
                                                                    isChanged = true;
                                                                }
                                                                else
                                                                {
                                                                    index++;
                                                                }
                                                            }

                                                            // The list is updated and reported only when at
                                                            // least one receiver was deleted, so untouched lists
                                                            // are not saved.
                                                            if (isChanged)
                                                            {
                                                                Console.WriteLine("Remove AlmeZo.PortalProtect.hookWCUtility event receiver for SharePoint list:" + splist.Title.ToString());
                                                                splist.Update();
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // This message does not change the exit code, so the tool
                                        // can still exit with 0 after some site collections
                                        // failed.
                                        Console.WriteLine(e.Message);
                                    }
                                }

                            }
                        }

                        // Second pass covers the content web applications; if the service lookup
                        // returns null, the pass is skipped.
                        SPWebService contentService = SPFarm.Local.Services.GetValue<SPWebService>("");
                        if (contentService != null)
                        {
                            foreach (SPWebApplication webApp in contentService.WebApplications)
                            {
                                // The same list processing as the first pass, but finally blocks
                                // dispose the site and web here instead of using blocks.
                                for (int i = 0; i < webApp.Sites.Count; i++)
                                {
                                    SPSite curSite = webApp.Sites[i];
                                    try
                                    {
                                        if (curSite != null)
                                        {
                                            for (int j = 0; j < curSite.AllWebs.Count; j++)
                                            {
                                                // Each web is disposed in its own finally block. An
                                                // exception from one web still propagates to the
                                                // site-level catch, which skips the remaining webs
                                                // of that site collection.
                                                SPWeb curWeb = curSite.AllWebs[j];
                                                try
                                                {
                                                    if (curWeb != null)
                                                    {
                                                        List<Guid> listIDs = new List<Guid>();
                                                        //Store all list id (can not reuse curWeb.Lists since it will be changed by update action)
                                                        foreach (SPList list in curWeb.Lists)
                                                        {
                                                            if (list != null)
                                                            {
                                                                listIDs.Add(list.ID);
                                                            }
                                                        }


                                                        foreach (Guid listID in listIDs)
                                                        {
                                                            SPList splist = curWeb.Lists[listID];

                                                            //Remove the event receiver for SharePoint web content hook
                                                            List<SPEventReceiverType> EventTypes = new List<SPEventReceiverType>();
                                                            EventTypes.Add(SPEventReceiverType.ItemAdding);
                                                            EventTypes.Add(SPEventReceiverType.ItemUpdating);

                                                            bool isChanged = false;
                                                            int index = 0;
                                                            SPEventReceiverDefinitionCollection evtReceivers = splist.EventReceivers;
                                                            while (evtReceivers.Count > index)
                                                            {
                                                                SPEventReceiverDefinition definition = evtReceivers[index];
                                                                SPEventReceiverType type = definition.Type;
                                                                if (EventTypes.Contains(type) && (definition.Assembly == EventReceiverAssembly))
                                                                {
                                                                    definition.Delete();
                                                                    isChanged = true;
                                                                }
                                                                else
                                                                {
                                                                    index++;
                                                                }
                                                            }

                                                            if (isChanged)
                                                            {
                                                                Console.WriteLine("Remove AlmeZo.PortalProtect.hookWCUtility event receiver for SharePoint list:" + splist.Title.ToString());
                                                                splist.Update();
                                                            }
                                                        }
                                                    }
                                                }
                                                finally
                                                {
                                                    if (curWeb != null)
                                                    {
                                                        curWeb.Dispose();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine(e.Message);
                                    }
                                    finally
                                    {
                                        // Runs after the catch has printed any error, so the site
                                        // is disposed whether or not processing succeeded.
                                        if (curSite != null)
                                        {
                                            curSite.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                else
                {
                    // Two arguments with an unknown switch only print usage, and the exit code
                    // stays 0.
                    Console.WriteLine(strUsage);
                }
            }
            catch (Exception exception)
            {
                // Any error outside the per-site handlers, including a failed GAC install or
                // remove or an unknown receiver version, is printed and the exit code is 1.
                Console.WriteLine(exception.Message);
                // A nonzero exit code lets a calling script detect the failure, since the message
                // alone goes only to the console.
                Environment.ExitCode = 1;
            }
        }
    }
}
