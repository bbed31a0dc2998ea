/*
 * Serves the pages for scheduling SCOM maintenance and sends each posted request to the model
 * classes that do the work. View actions check a license flag and build an MMObjects model from
 * query values. The matching POST actions take the management group stored in session, pass the
 * posted model to MMObjects.DoMaintenance, write an event log entry and return the _InstallLoading
 * partial with a ProcessResult. When the call throws, the actions instead fill that result with
 * error text. GetObjects and GetClasses match names that the user typed or uploaded against object
 * lists fetched either through the management group or through SQL, depending on
 * SiteGlobal.SCOMAuth. The Manage actions choose between two schedule back ends by comparing
 * SiteGlobal.MaintenanceMode with "2016".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using MM.Models;

namespace MM.Controllers
{
    public class HomeController : Controller
    {

        /// <summary>
        /// View to schedule maintenance on Windows Computers
        /// </summary>
        public ActionResult Windows(string computers, string objectId, string mini)
        {
            // The license result is read from the "CheckStatus" session entry, so that entry must
            // be set before this action runs; if LicenseValid is false, the LicenseExpired view is
            // shown instead.
            if (!(Session["CheckStatus"] as Quarovel).LicenseValid) return View("LicenseExpired");

            var model = new MMObjects
            {
                ObjectParmeter = computers,
                ObjectID = objectId
            };

            // The comparison is an exact, case-sensitive string match, so "True" or "1" renders
            // the full Windows view rather than WindowMini.
            return mini == "true" ? View("WindowMini", model) : View(model);
        }

        /// <summary>
        /// Schedule the maintenance window for Windows Computers
        /// </summary>
        [HttpPost]
        public ActionResult Windows(MMObjects computer)
        {
                // The result is created before the try block so that the catch block always has an
                // object to put the error message on.
                var processResults = new ProcessResult();
                try
                {
                    var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
                    // DoMaintenance returns a new ProcessResult that replaces the empty one; if it
                    // throws, the empty one is kept and filled in below.
                    processResults = MMObjects.DoMaintenance(computer, _mg);
                    // The event is written only when DoMaintenance returned without throwing, and
                    // it records the schedule's task name and the signed-in user; each action
                    // passes its own number as the second argument.
                    Core.CreateEventLog("SCOM Schedule Maintenance for Windows Computers Schedule \"" + processResults.TaskName + "\" created by " + User.Identity.Name, 131);
                }
                catch (Exception ex)
                {
                    // The exception text is matched exactly, so any change in wording falls
                    // through to the generic error branch.
                    if(ex.Message == "The client has been disconnected from the server. Please call ManagementGroup.Reconnect() to reestablish the connection.")
                    {
                        processResults.Message = "<b>Error:</b> SCOM Data Access account needs some additional permissions in SQL in order to control maintenance schedules <a href=\"https://www.maintenance-help.example/errorcreatingschedules\">Click Here To Fix Issue<a>";
                    }
                    else
                    {
                        // The raw exception text is returned to the page with a bold "Error:"
                        // prefix.
                        processResults.Message = "<b>Error:</b> " + ex.Message;
                    }

                    processResults.Successful = false;
                }

                // The same partial is returned for success and failure, so the view must tell them
                // apart by the Successful flag and the Message.
                return PartialView("_InstallLoading", processResults);
        }

        /// <summary>
        /// Gets a list of Objects in SCOM based on the user input for CSV and returns a PartialView with the validated list
        /// </summary>
        /// <param name="computers">A list computers</param>
        /// <param name="groups">A list of groups</param>
        public PartialViewResult GetObjects(string computers, string groups, string id, string objectType, string iscsv)
        {
            // The management group comes from session and is only used when SiteGlobal.SCOMAuth is
            // true.
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
            string[] _computers = null;
            string[] _groups = null;

            // In CSV mode, only the first uploaded file is read.
            if (iscsv == "true")
            {
                //Takes the CSVFile and converts to an array
                var file = Request.Files[0];
                
                string text = "";
                var reader = new StreamReader(file.InputStream);
                while (!reader.EndOfStream)
                {
                    // Lines are joined with commas. For example, a file with the lines "SRV1" and
                    // "srv2,srv3" gives "SRV1,srv2,srv3". An empty line after the first adds a
                    // bare comma, which becomes an empty name after the split.
                    text += (text == "" ? "" : ",") + reader.ReadLine();
                }

                // text is never null at this point, so the split always runs. An empty file gives
                // an array that holds one empty string.
                if (text != null) _computers = text.ToLower().Split(',');
            }

            // A computers query value replaces any names read from the CSV, and it is lowercased
            // in the same way.
            if (computers != null) _computers = computers.ToLower().Split(',');
            // Group ids are split on commas but are not lowercased, so their case is kept.
            if (id != null) _groups = id.Split(',');
            
            var scomObjList = new List<EnterpriseManagementObject>();
            var windowsList = new List<ScomObjects>();

            // If objectType matches no case, this label stays "Objects" and both lists stay empty,
            // so nothing can match.
            string objects = "Objects";
            switch (objectType)
            {
                case "windows":
                    // Only one of the two lists is filled. SCOMAuth true queries the management
                    // group; otherwise the SQL list of ScomObjects is used.
                    if (SiteGlobal.SCOMAuth)
                    {
                        scomObjList = ScomObjects.GetWindowsComputers(_mg);
                    }
                    else
                    {
                        windowsList = ScomObjects.GetWindowsComputersSQL();
                    }
                    objects = "Computers";
                    break;
                case "unix":
                    if (SiteGlobal.SCOMAuth)
                    {
                        scomObjList = ScomObjects.GetUnixComputers(_mg);
                    }
                    else
                    {
                        windowsList = ScomObjects.GetUnixComputersSQL();
                    }
                    objects = "Computers";
                    break;
                case "groups":
                    if (SiteGlobal.SCOMAuth)
                    {
                        scomObjList = ScomObjects.GetGroups(_mg);
                    }
                    else
                    {
                        windowsList = ScomObjects.GetGroupsSQL();
                    }
                    objects = "Groups";
                    break;
            }

            var mmTargetObjects = new MMTargetObjects();
            // The same flag picks the resolver that matches whichever list was filled above.
            if (!SiteGlobal.SCOMAuth)
            {
                mmTargetObjects = MMTargetObjects.GetTargetObjectsSQL(windowsList, _computers, _groups);
            }
            else
            {
                mmTargetObjects = MMTargetObjects.GetTargetObjects(scomObjList, _computers, _groups);
            }
            
            // The label is set after resolving because the resolver's return value replaces the
            // object created earlier.
            mmTargetObjects.TypeOfObjects = objects;

            return PartialView("_TargetObjectsPartial", mmTargetObjects);
        }

        /// <summary>
        /// View to put a Schedule on a Linux Computer
        /// </summary>
        /// <param name="computers">A list of computers</param>
        public ActionResult Unix(string computers, string objectId, string mini)
        {
            // As in Windows, this relies on the "CheckStatus" session entry being present.
            if (!(Session["CheckStatus"] as Quarovel).LicenseValid) return View("LicenseExpired");

            var modelResults = new MMObjects
            {
                ObjectParmeter = computers, ObjectID = objectId
            };

            // An exact match on "true" picks the UnixMini view.
            return mini == "true" ? View("UnixMini", modelResults) : View(modelResults);
        }

        /// <summary>
        /// Schedule the maintenance window for Linux Machines
        /// </summary>
        [HttpPost]
        public ActionResult Unix(MMObjects computer)
        {
                // The flow is the same as the Windows POST except that all errors use the generic
                // message.
                var processResults = new ProcessResult();
                
                try
                {
                    var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
                    processResults = MMObjects.DoMaintenance(computer, _mg);
                    // This log entry is written only after DoMaintenance succeeds.
                    Core.CreateEventLog("SCOM Schedule Maintenance for Unix Computers Schedule \"" + processResults.TaskName + "\" created by " + User.Identity.Name, 132);
                }
                catch (Exception ex)
                {
                    processResults.Message = "<b>Error:</b> " + ex.Message;
                    processResults.Successful = false;
                }

                return PartialView("_InstallLoading", processResults);
        }

        /// <summary>
        /// View to Create the Maintenance Schedule on a group
        /// </summary>
        public ActionResult Groups(string groups)
        {
            // The group view does not check a mini flag, so it always renders the full view.
            if (!(Session["CheckStatus"] as Quarovel).LicenseValid) return View("LicenseExpired");

            var modelResults = new MMObjects
            {
                ObjectParmeter = groups
            };

            return View(modelResults);
        }

        /// <summary>
        /// Schedule the maintenance window for Group
        /// </summary>
        [HttpPost]
        public ActionResult Groups(MMObjects group)
        {
                // As with the other POST handlers, the result is prepared first so that the catch
                // block can report the failure through it.
                var processResults = new ProcessResult();
                
                try
                {
                    var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
                    processResults = MMObjects.DoMaintenance(group, _mg);
                    Core.CreateEventLog("SCOM Schedule Maintenance for Groups Schedule \"" + processResults.TaskName + "\" created by " + User.Identity.Name, 133);
                }
                catch (Exception ex)
                {
                    processResults.Message = "<b>Error:</b> " + ex.Message;
                    processResults.Successful = false;
                }

                return PartialView("_InstallLoading", processResults);
        }

        /// <summary>
        /// View to Create the Maintenance Schedule on a class
        /// </summary>
        public ActionResult Class(string groups)
        {
            // Unlike the other view actions, this one calls Quarovel.CheckLicense directly instead
            // of reading the cached "CheckStatus" session value.
            if (!Quarovel.CheckLicense().LicenseValid) return View("LicenseExpired");

            var modelResults = new MMObjects
            {
                ObjectParmeter = groups
            };

            return View(modelResults);
        }

        /// <summary>
        /// Schedule the maintenance window for Class
        /// </summary>
        [HttpPost]
        public ActionResult Class(MMObjects classes)
        {

                // The class schedule uses the same DoMaintenance path as computers and groups;
                // only the log text and number differ.
                var processResults = new ProcessResult();
                
                try
                {
                    var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
                    processResults = MMObjects.DoMaintenance(classes, _mg);
                    Core.CreateEventLog("SCOM Schedule Maintenance for Class Schedule \"" + processResults.TaskName + "\" created by " + User.Identity.Name, 134);
                }
                catch (Exception ex)
                {
                    processResults.Message = "<b>Error:</b> " + ex.Message;
                    processResults.Successful = false;
                }

                return PartialView("_InstallLoading", processResults);
        }

        /// <summary>
        /// Gets a list of Object Classess in SCOM based on the user input CSV and returns a PartialView with the validated list
        /// </summary>
        /// <param name="classes">List of classes</param>
        public PartialViewResult GetClasses(string classes)
        {
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;

            string[] _classes = null;
            // Class names are lowercased before matching. When no names are given, null is passed
            // to the matcher.
            if (classes != null) _classes = classes.ToLower().Split(',');
            var scomObjList = ScomObjects.GetClasses(_mg);

            var mmTargetObjects = new MMTargetObjects {TypeOfObjects = "Class"};
            // This overload returns only the list, which is stored on a model already labelled
            // "Class".
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(scomObjList, _classes);

            return PartialView("_TargetClassesPartial", mmTargetObjects);
        }

        public PartialViewResult GetObjectofClass(string id)
        {
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;

            // No name filter is built here, so null is passed and the matcher gets no names to
            // check against.
            string[] _classes = null;

            var scomObjList = ScomObjects.GetClassObjects(id, _mg);

            var mmTargetObjects = new MMTargetObjects { TypeOfObjects = "Objects" };
            // The objects of the selected class id are turned into the target list shown by the
            // objects partial.
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(scomObjList, _classes);
            // The not-found list is set to empty so the partial has no missing names to show.
            mmTargetObjects.NotFoundOjbects = new List<string>();

            return PartialView("_TargetObjectsPartial", mmTargetObjects);
        }

        /// <summary>
        /// Removes or Adds a Computer to Maintenance Mode right away for X amount of Minutes
        /// </summary>
        public ActionResult InstantMM(string ComputerName, string Min, string MMAction)
        {
            // The management group is read before the license check but is only used if that check
            // passes.
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;

            if (!(Session["CheckStatus"] as Quarovel).LicenseValid) return View("LicenseExpired");
            
            // When no computer is named, the caller's own address is used. It is turned into a
            // host name by reverse DNS when possible, and the raw IP is used if the lookup throws
            // a SocketException.
            if (ComputerName == null)
            {
                string ip = Request.UserHostAddress;

                // If the request has no host address, ComputerName stays null and is passed on as
                // it is.
                if (ip != null)
                {
                    try
                    {
                        ComputerName = Dns.GetHostEntry(ip).HostName;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        ComputerName = ip;
                    }
                }
            }

            

            var processResults = new ProcessResult();
            try
            {
                // Min and MMAction are passed through as strings; StartInstantMM decides whether
                // the computer is added to or removed from maintenance mode.
                processResults = MMSchedule.StartInstantMM(ComputerName, Min, MMAction, _mg);
                Core.CreateEventLog("SCOM Instant Maintenance Mode on \"" + ComputerName + "\" created by " + User.Identity.Name, 135);
            }
            catch (Exception ex)
            {
                // Every failure gives the same "not found or no access" message. The computer name
                // is HTML-encoded because it comes straight from the request or from DNS.
                processResults.Message = "<b>Error: " + HttpUtility.HtmlEncode(ComputerName) + "</b> not found in SCOM or User does not have access in SCOM";
                processResults.cssClass = "alert-danger";
            }

            // The computer name is set on both the success and the failure path, so the view can
            // always show which machine was targeted.
            processResults.MMComputerName = ComputerName;

            return View(processResults);
        }

        /// <summary>
        /// View to manage the existing maintenance schedules
        /// </summary>
        [HttpGet]
        public ActionResult Manage()
        {
            // The GET view only checks the license; the schedules are loaded later through
            // GetManageSchedules and GetManageofClass.
            if (!(Session["CheckStatus"] as Quarovel).LicenseValid) return View("LicenseExpired");

            return View();
        }

        /// <summary>
        /// Modifies an existing maintenance schedule
        /// </summary>
        [HttpPost]
        public ActionResult Manage(string ObjectID, string MMAction)
        {
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
            var processResults = new ProcessResult();
            try
            {
                // "2016" sends the edit through ModifySchedule with the management group; any
                // other value uses ModifyScheduleMM.
                if (SiteGlobal.MaintenanceMode == "2016")
                {
                    processResults = MMSchedule.ModifySchedule(ObjectID, MMAction, _mg);
                }
                else
                {
                    processResults = MMSchedule.ModifyScheduleMM(ObjectID, MMAction, _mg);
                }

                

                // The log records the ObjectID that was sent, not a task name from the result.
                Core.CreateEventLog("SCOM Managed Maintenance for Schedule \"" + ObjectID + "\" edited by " + User.Identity.Name, 144);
            }
            catch (Exception ex)
            {
                processResults.Message = "<b>Error:</b> " + ex.Message;
                processResults.Successful = false;
            }

            return PartialView("_InstallLoading", processResults);
        }

        /// <summary>
        /// Gets a list of the maintenance schedules in a dropdown menu
        /// </summary>
        public PartialViewResult GetManageSchedules()
        {
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
            // The same setting chooses the source of the dropdown items. The non-2016 path calls
            // GetMMSchedulesListMM, which takes no management group.
            if (SiteGlobal.MaintenanceMode == "2016")
            {
                List<SelectListItem> schedulesList = MMSchedule.GetMMSchedulesList(_mg);
                return PartialView("_ManageSchedulesPartial", schedulesList);
            }
            else
            {
                List<SelectListItem> schedulesList = MMSchedule.GetMMSchedulesListMM();
                return PartialView("_ManageSchedulesPartial", schedulesList);
            }
            
        }

        /// <summary>
        /// Gets a single schedule object to be edited
        /// </summary>
        public PartialViewResult GetManageofClass(string id)
        {
            var _mg = Session["ManagementGroup"] as Microsoft.EnterpriseManagement.ManagementGroup;
            MMSchedule mmSchedule;
            // In "2016" mode, the schedule is fetched directly by id.
            if (SiteGlobal.MaintenanceMode == "2016")
            {
                mmSchedule = MMSchedule.GetOneMMSchedule(id, _mg);
                return PartialView("_ManagePartial", mmSchedule);
            }
            else
            {
                // In the other mode, every schedule is loaded and compared with id by its
                // ScheduleName.
                List<MMSchedule> mmSchedules = MMSchedule.GetMMSchedulesMM(_mg);
                mmSchedule = new MMSchedule();
                foreach (MMSchedule item in mmSchedules)
                {
                    // The comparison is ordinal and case-sensitive, and the loop does not stop at
                    // a match, so with duplicate names the last one wins. With no match, the empty
                    // MMSchedule created above is rendered.
                    if(item.ScheduleName == id)
                    {
                        mmSchedule = item;
                    }
                }
                return PartialView("_ManagePartial", mmSchedule);
            }
            
        }
    }
}
