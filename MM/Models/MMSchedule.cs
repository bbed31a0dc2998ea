/*
 * Reads, lists, creates and changes maintenance-mode schedules kept in one of two places:
 * schedules stored in a management group through the MaintenanceSchedule API, or Windows Task
 * Scheduler tasks in the root folder that run an executable with the object ids and duration as
 * arguments. Both kinds are flattened into MMSchedule display rows and into drop-down items. The
 * task-based methods share a contract. ScheduleMM2012 puts "Maintenance Mode" in each task name
 * and writes the arguments in a fixed order. The listing methods filter on that text, and
 * GetMMSchedulesMM and StopMM read the object ids and minutes back by token position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Microsoft.Win32.TaskScheduler;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Monitoring.MaintenanceSchedule;

namespace MM.Models {
    /// <summary>
    /// One row for display or editing. Management-group rows are filled by GetOneMMSchedule. Task
    /// rows are filled by GetMMSchedulesMM, which identifies them by ScheduleName alone.
    /// </summary>
    public class MMSchedule {
        /// <summary>
        /// Set only for management-group schedules. Task-based rows leave it Guid.Empty, and their
        /// task name serves as the key.
        /// </summary>
        public Guid ScheduleId { get; set; }
        [DisplayName("Schedules:")]
        public string ScheduleName { get; set; }
        [DisplayName("Enabled:")]
        public bool IsEnabled { get; set; }
        [DisplayName("Next Runtime:")]
        public string NextRunTime { get; set; }
        [DisplayName("Last Runtime:")]
        public string LastRunTime { get; set; }
        [DisplayName("Schedule:")]
        public string Schedule { get; set; }
        [DisplayName("Duration:")]
        public int Duration { get; set; }
        [DisplayName("Objects:")]
        [DataType(DataType.MultilineText)]
        public string Objects { get; set; }
        [DisplayName("Comments:")]
        public string Comments { get; set; }
        [DisplayName("Status:")]
        public string Status { get; set; }

        /// <summary>
        /// Returns an empty model when the id is an empty string. Any other id must parse as a
        /// Guid, and that parse happens before the try block, so an unparsable id throws to the
        /// caller.
        /// </summary>
        public static MMSchedule GetOneMMSchedule(string myScheduleID, ManagementGroup mg) {
            Guid ScheduleIdGuid = new Guid();
            var thisMM = new MMSchedule();
            if (myScheduleID != "") {
                ScheduleIdGuid = new Guid(myScheduleID);
                var maintenanceScheduleInfoList = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
                var nextScheduledRunTimeString = "";
                var lastSchedulerunTimeString = "";
                // Finds the run times and the enabled flag in the summary list by comparing
                // strings. Guid.ToString gives lowercase hyphenated text, so an id in another case
                // or format matches nothing here. The detailed lookup below still runs by Guid,
                // but the name, enabled flag and run times stay at their defaults.
                foreach (var mmscheduleinfo in maintenanceScheduleInfoList) {
                    if (mmscheduleinfo.ScheduleId.ToString() == myScheduleID) {
                        // DateTime.MinValue means the schedule has no next run, or has never run,
                        // and is shown as "Never".
                        if (mmscheduleinfo.NextScheduledRunTime == DateTime.MinValue) { nextScheduledRunTimeString = "Never"; } else { nextScheduledRunTimeString = mmscheduleinfo.NextScheduledRunTime.ToString(SiteGlobal.DateFormat); }
                        if (mmscheduleinfo.LastRunStartTime == DateTime.MinValue) { lastSchedulerunTimeString = "Never"; } else { lastSchedulerunTimeString = mmscheduleinfo.LastRunStartTime.ToString(SiteGlobal.DateFormat); }
                        thisMM.ScheduleId = mmscheduleinfo.ScheduleId;
                        thisMM.ScheduleName = mmscheduleinfo.ScheduleName;
                        thisMM.IsEnabled = mmscheduleinfo.IsEnabled;
                    }
                }
                // Any exception while loading the schedule, resolving its objects or building the
                // text lands in the catch. Then only NextRunTime gets the error message. The name,
                // id and enabled flag set above survive, but Duration, Objects, Status and
                // Schedule stay unset, because they are assigned only at the end of the try.
                try {
                    MaintenanceSchedule mms = MaintenanceSchedule.GetMaintenanceScheduleById(ScheduleIdGuid,mg);
                    var objectsString = "";
                    // Each stored object id is queried on its own. An id that matches no
                    // monitoring object adds nothing to the string.
                    foreach (Guid objId in mms.MonitoringObjects) {
                        //Get the MO object and cast it to a Monitoring Object.
                        var monitoringObjectCriteria = new MonitoringObjectGenericCriteria("Id = '" + objId + "'");
                        foreach (MonitoringObject mymo in mg.EntityObjects.GetObjectReader<MonitoringObject>(monitoringObjectCriteria, ObjectQueryOptions.Default)) {
                            if (mymo.Path != null)
                                objectsString += " (" + mymo.DisplayName + " | " + mymo.Path + "),";
                            else
                                objectsString += " (" + mymo.DisplayName + "),";
                        }
                    }
                    // Only the last comma is trimmed. For two objects the result is " (A | p1),
                    // (B)".
                    objectsString = objectsString.TrimEnd(',');
                    var scheduleStatus = mms.Status.ToString();
                    // Only the enum name NotRunning is given a space. Every other status name
                    // passes through unchanged.
                    if (scheduleStatus == "NotRunning") { scheduleStatus = "Not Running"; }
                    // These codes are the first constructor arguments ScheduleMM uses: 1 once, 4
                    // daily, 8 weekly, 16 monthly by day, 32 monthly by weekday. GetFrequncyType
                    // supplies the base label, and the cases below append to it.
                    var scheduledFrequncy = mms.ScheduleRecurrence.FreqType;
                    string freqTypeName = GetFrequncyType(scheduledFrequncy);
                    switch (scheduledFrequncy) {
                        case 1: //One Time Run
                            break;
                        case 4: //Daily Schedule
                            string dayString = ": Every Day";
                            // With an interval of 3 this gives "Daily: Every 3 Days". An interval
                            // of 1 or less gives "Daily: Every Day".
                            if (mms.ScheduleRecurrence.FreqInterval > 1)
                                dayString = ": Every " + mms.ScheduleRecurrence.FreqInterval.ToString() + " Days";
                            freqTypeName = freqTypeName + dayString;
                            break;
                        case 8: // Weekly Schedule
                            // With a factor of 1 the text is only ": Every", followed by the day
                            // names. Monday and Friday with factor 2 trace as ": Every 2 Weeks" +
                            // " Monday, Friday", giving "Weekly: Every 2 Weeks Monday, Friday".
                            string weeklyIntervalString = ": Every";
                            if (mms.ScheduleRecurrence.FreqRecurrenceFactor > 1)
                                weeklyIntervalString = ": Every " + mms.ScheduleRecurrence.FreqRecurrenceFactor.ToString() + " Weeks";
                            string selectedDaysString = "";
                            List<string> selectedWeeklyDaysArray =new List<string>();
                            // Relies on code 8 being paired with a WeeklyRecurrence, as ScheduleMM
                            // creates it.
                            var wr = mms.ScheduleRecurrence as WeeklyRecurrence;
                            if (wr.DaysOfWeek.Monday) selectedWeeklyDaysArray.Add("Monday");
                            if (wr.DaysOfWeek.Tuesday) selectedWeeklyDaysArray.Add("Tuesday");
                            if (wr.DaysOfWeek.Wednesday) selectedWeeklyDaysArray.Add("Wednesday");
                            if (wr.DaysOfWeek.Thursday) selectedWeeklyDaysArray.Add("Thursday");
                            if (wr.DaysOfWeek.Friday) selectedWeeklyDaysArray.Add("Friday");
                            if (wr.DaysOfWeek.Saturday) selectedWeeklyDaysArray.Add("Saturday");
                            if (wr.DaysOfWeek.Sunday) selectedWeeklyDaysArray.Add("Sunday");
                            foreach (string day in selectedWeeklyDaysArray) {
                                selectedDaysString = selectedDaysString + " " + day + ",";
                            }
                            // " Monday, Friday," becomes " Monday, Friday". The leading space
                            // separates the days from the interval text.
                            selectedDaysString = selectedDaysString.TrimEnd(',');
                            freqTypeName = freqTypeName + weeklyIntervalString + selectedDaysString;
                            break;
                        case 16: // Monthly Days Schedule
                            string dayOfMonth = "";
                            var mr = mms.ScheduleRecurrence as MonthlyRecurrence;
                            // Day 15 with MonthFreq 3 gives "Monthly: On day 15 every 3 months". A
                            // MonthFreq of 0 or less adds no suffix.
                            dayOfMonth = ": On day " + mr.Day.ToString();
                            if (mr.MonthFreq == 1)
                                dayOfMonth += " every month";
                            else if (mr.MonthFreq > 1)
                                dayOfMonth += " every " + mr.MonthFreq + " months";
                            freqTypeName = freqTypeName + dayOfMonth;
                            break;
                        case 32: // Days Of Month
                            string dayOfWeek = "";
                            var mdr = mms.ScheduleRecurrence as MonthlyDOWRecurrence;
                            // Strips "Week" from the WhichWeek name, so FirstWeek with Tuesday and
                            // MonthFreq 1 reads "Monthly: First Tuesday every month". The whole
                            // label is replaced, because GetFrequncyType returns "None" for code
                            // 32.
                            dayOfWeek = mdr.WhichWeek.ToString().Replace("Week", "") + " " + mdr.DayOfWeek.ToString();
                            if (mdr.MonthFreq == 1)
                                dayOfWeek += " every month";
                            else if (mdr.MonthFreq > 1)
                                dayOfWeek += " every " + mdr.MonthFreq + " months";
                            freqTypeName ="Monthly: " + dayOfWeek;
                            break;
                    }
                    // These fields are assigned only after every step above has succeeded.
                    thisMM.NextRunTime = nextScheduledRunTimeString;
                    thisMM.LastRunTime = lastSchedulerunTimeString;
                    thisMM.Duration = mms.Duration;
                    thisMM.Comments = mms.Comments;
                    thisMM.Objects = objectsString;
                    thisMM.Status = scheduleStatus;
                    thisMM.Schedule = freqTypeName;
                }
                catch (Exception) {
                    thisMM.NextRunTime = "Error: Maintenance schedule contains deleted objects.  (Please delete and recreate to fix maintenance schedule)";
                }
            }
            return thisMM;
        }

        /// <summary>
        /// Builds rows from local scheduled tasks rather than from the management group. Only tasks
        /// whose name contains "Maintenance Mode" are included, which is the text ScheduleMM2012
        /// always puts in the names it registers. The objects and minutes are recovered by parsing
        /// the task's first action. Parse errors are not caught here and propagate to the caller.
        /// </summary>
        public static List<MMSchedule> GetMMSchedulesMM(ManagementGroup mg) {
            TaskService ts = new TaskService();
            TaskFolder taskFold = ts.RootFolder;

            List<MMSchedule> thisMM = new List<MMSchedule>();
            foreach (Task t in taskFold.Tasks) {
                if (t.Name.Contains("Maintenance Mode")) {
                    var nextScheduledRunTimeString = t.NextRunTime.ToString(SiteGlobal.DateFormat);
                    var lastSchedulerunTimeString = t.LastRunTime.ToString(SiteGlobal.DateFormat);
                    // Turns an unset task time into "Never" by comparing the formatted text with
                    // three renderings of DateTime.MinValue. This works only when
                    // SiteGlobal.DateFormat produces one of them; any other format shows the
                    // year-1 date.
                    if (nextScheduledRunTimeString == "1/1/0001 12:00:00 AM" || nextScheduledRunTimeString == "01/01/0001 00:00" || nextScheduledRunTimeString == "01/01/0001 12:00 AM") { nextScheduledRunTimeString = "Never"; }
                    if (lastSchedulerunTimeString == "1/1/0001 12:00:00 AM" || lastSchedulerunTimeString == "01/01/0001 00:00" || lastSchedulerunTimeString == "01/01/0001 12:00 AM") { lastSchedulerunTimeString = "Never"; }

                    var MMActionArgs =t.Definition.Actions[0].ToString();
                    var objectsString = "";
                    var Objects = "";
                    // Tokenizes the action text. A run from one double quote to the next (with at
                    // least one character between) stays one token with its quotes; otherwise each
                    // run of non-space characters is a token. For example, a b "x y" 5 gives [a,
                    // b, "x y", 5]. ScheduleMM2012 never writes an empty comment, so the quoted
                    // comment is always one token.
                    var parmsList = Regex.Matches(MMActionArgs, @"[\""].+?[\""]|[^ ]+").Cast<Match>().Select(m => m.Value).ToList();
                    int duration = 0;
                    // The object list and the minutes are adjacent tokens, at 6 and 7, or at 7 and
                    // 8 when token 2 is not "Maintenance". This follows the server, "ids", minutes
                    // order that ScheduleMM2012 writes.
                    if (parmsList[2] == "Maintenance") {
                        // "g1,g2," becomes g1,g2 once the quotes are removed and the trailing
                        // comma is dropped.
                        Objects = parmsList[6].Replace("\"", "").TrimEnd(','); 
                        // A non-numeric token throws FormatException, which ends the whole
                        // listing.
                        duration = Convert.ToInt32(parmsList[7]);
                    }
                    else{
                        Objects = parmsList[7].Replace("\"", "").TrimEnd(','); 
                        duration = Convert.ToInt32(parmsList[8]);
                    }
                    var ObjectsArray = Objects.Split(',').ToList();

                    foreach (var i in ObjectsArray) {
                        // Skips empty pieces left by a trailing or doubled comma.
                        if (!string.IsNullOrEmpty(i)) {
                            var monitoringObjectCriteria = new MonitoringObjectGenericCriteria("Id = '" + i + "'");
                            foreach (MonitoringObject mymo in mg.EntityObjects.GetObjectReader<MonitoringObject>(monitoringObjectCriteria, ObjectQueryOptions.Default)) {
                                if (mymo.Path != null)
                                    objectsString += " (" + mymo.DisplayName + " | " + mymo.Path + "),";
                                else
                                    objectsString += " (" + mymo.DisplayName + "),";
                            }
                        }
                    }
                    objectsString = objectsString.TrimEnd(',');

                    // ScheduleId stays empty for task rows. Comments comes from the task
                    // description, which ScheduleMM2012 sets to the schedule comment.
                    thisMM.Add(new MMSchedule {ScheduleName = t.Name,IsEnabled=t.Enabled,NextRunTime = nextScheduledRunTimeString, LastRunTime = lastSchedulerunTimeString,Duration=duration, Comments = t.Definition.RegistrationInfo.Description, Objects = objectsString, Status = t.State.ToString(), Schedule = t.Definition.Triggers[0].ToString() });
                }
            }
            return thisMM;
        }

        /// <summary>
        /// Maps a frequency code to its label. Any code not listed, including 32, returns "None".
        /// </summary>
        public static string GetFrequncyType(int freqType) {
            string schedulename = "None";
            switch (freqType) {
                case 1: //One Time Run
                    schedulename = "Once";
                    break;
                case 4: //Daily Schedule
                    schedulename = "Daily";
                    break;
                case 8: // Weekly Schedule
                    schedulename = "Weekly";
                    break;
                case 16: // Monthly Days Schedule
                    schedulename = "Monthly";
                    break;
            }
            return schedulename;
        }

        /// <summary>
        /// The first item has an empty value, and GetOneMMSchedule treats an empty id as "nothing
        /// selected" and returns a blank model. Each other item carries the schedule id as its
        /// value.
        /// </summary>
        public static List<SelectListItem> GetMMSchedulesList(ManagementGroup mg) {
            var retList = new List<SelectListItem>();
            var maintenanceScheduleInfoList = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
            retList.Add(new SelectListItem {  Text = "", Value = "" });
            foreach (var mmscheduleinfo in maintenanceScheduleInfoList) {
                retList.Add(new SelectListItem {Text =mmscheduleinfo.ScheduleName, Value=mmscheduleinfo.ScheduleId.ToString()});
            }
            return retList;
        }
        /// <summary>
        /// Uses the task name as both text and value. ModifyScheduleMM and StopMM look tasks up by
        /// exact name, so that value is the key.
        /// </summary>
        public static List<SelectListItem> GetMMSchedulesListMM() {
            var retList = new List<SelectListItem>();
            TaskService ts = new TaskService();
            TaskFolder taskFold = ts.RootFolder;
            retList.Add(new SelectListItem {  Text = "", Value = "" });
            foreach (Task t in taskFold.Tasks) {
                if (t.Name.Contains("Maintenance Mode")) {
                    retList.Add(new SelectListItem { Text = t.Name, Value = t.Name });
                }
            }
            return retList;
        }
        /// <summary>
        /// Finds a management-group schedule by its id string and applies Stop, Delete, Disable or
        /// Enable to it. Stop sends the stop call only when the schedule is running, but reports
        /// "Stopped" in both cases. The other actions require a schedule that is not running. The
        /// result message carries HTML markup, with the schedule name encoded.
        /// </summary>
        public static ProcessResult ModifySchedule(string ObjectID, string MMAction, ManagementGroup mg) {
            ProcessResult RetResult = new ProcessResult();
            string doneString = "Test";
            string thisMMSchedule = "";
            var maintenanceScheduleInfoList = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
            foreach (MaintenanceScheduleList mmscheduleinfo in maintenanceScheduleInfoList) {
                MaintenanceSchedule mms = MaintenanceSchedule.GetMaintenanceScheduleById(mmscheduleinfo.ScheduleId, mg);
                if (mmscheduleinfo.ScheduleId.ToString() == ObjectID) {
                    thisMMSchedule = mms.ScheduleName;
                    // The API takes a list of ids, so the single target is wrapped in a
                    // one-element list.
                    IList<Guid> mylist = new List<Guid>();
                    mylist.Add(mmscheduleinfo.ScheduleId);
                    if (MMAction == "Stop") {
                        if (mms.Status == MaintenanceScheduleStatus.Running) {
                            MaintenanceSchedule.StopMaintenanceSchedule(mylist, mg);
                        }
                        doneString = "Stopped";
                    }
                    else {
                        if (mms.Status != MaintenanceScheduleStatus.Running) {
                            if (MMAction == "Delete") {
                                MaintenanceSchedule.DeleteMaintenanceSchedule(mylist, mg);
                                doneString = "Deleted";
                            }
                            if (MMAction == "Disable") {
                                MaintenanceSchedule.DisableMaintenanceSchedule(mylist, mg);
                                doneString = "Disabled";
                            }
                            if (MMAction == "Enable") {
                                MaintenanceSchedule.EnableMaintenanceSchedule(mylist, mg);
                                doneString = "Enabled";
                            }
                        }
                        else {
                            // The message contains <strong> markup, like the success message.
                            throw new Exception(" Maintenance schedule is running.  Please <strong>Stop</strong> maintenance schedule first ");
                        }
                    }
                }

            }
            // "Test" still being set means no schedule matched the id, or the action was not one
            // of the recognized ones. Both cases end in this exception.
            if (doneString == "Test") { throw new Exception("Error"); }
            RetResult.Message = "<strong>" + System.Web.HttpUtility.HtmlEncode(thisMMSchedule) + "</strong> " + doneString + " Successfully";
            RetResult.Successful = true;
            return RetResult;
        }
        /// <summary>
        /// Applies Delete, Stop, Disable or Enable to the scheduled task with exactly this name.
        /// Every path that reaches the end returns Successful = true.
        /// </summary>
        public static ProcessResult ModifyScheduleMM(string ObjectID, string MMAction, ManagementGroup mg) {
            ProcessResult RetResult = new ProcessResult();
            TaskService ts = new TaskService();
            TaskFolder taskFold = ts.RootFolder;
            string doneString = "Test";

            foreach (Task t in taskFold.Tasks) {
                if (t.Name == ObjectID) {
                    if (MMAction == "Delete") {
                        ts.RootFolder.DeleteTask(t.Name, true);
                        doneString = "Deleted";
                    }
                    if (MMAction == "Stop") {
                        // Stop does not touch the task itself. It ends maintenance mode on the
                        // objects listed in the task's arguments, and the task remains registered.
                        MMSchedule.StopMM(ObjectID, mg);
                        doneString = "Stopped";
                    }
                    if (MMAction == "Disable") {
                        // Setting Enabled on the task updates the registered task in the
                        // scheduler.
                        t.Enabled = false;
                        doneString = "Disabled";
                    }
                    if (MMAction == "Enable") {
                        t.Enabled = true;
                        doneString = "Enabled";
                    }
                }
            }
            RetResult.Message = "<strong>" + System.Web.HttpUtility.HtmlEncode(ObjectID) + "</strong> " + doneString + " Successfully";
            RetResult.Successful = true;
            return RetResult;
        }
        /// <summary>
        /// Looks the task up by name, then re-reads its object ids with the same token layout as
        /// GetMMSchedulesMM. It ends maintenance mode, from now and recursively, on each monitoring
        /// object that matches one of those ids.
        /// </summary>
        public static void StopMM(string ObjectID, ManagementGroup mg) {
            TaskService ts = new TaskService();
            TaskFolder taskFold = ts.RootFolder;

            foreach (Task t in taskFold.Tasks) {
                if (t.Name == ObjectID) {
                    var MMActionArgs = t.Definition.Actions[0].ToString();
                    var parmsList = Regex.Matches(MMActionArgs, @"[\""].+?[\""]|[^ ]+").Cast<Match>().Select(m => m.Value).ToList();
                    // Uses the same position rule as GetMMSchedulesMM: the object list is token 6,
                    // or token 7 when token 2 is not "Maintenance".
                    var Objects = parmsList[parmsList[2] == "Maintenance" ? 6 : 7].Replace("\"", "").TrimEnd(',');
                    var ObjectsArray = Objects.Split(',').ToList();
                    foreach (var i in ObjectsArray) {
                        if (!string.IsNullOrEmpty(i)) {
                            var monitoringObjectCriteria = new MonitoringObjectGenericCriteria("Id = '" + i + "'");
                            foreach (MonitoringObject mymo in mg.EntityObjects.GetObjectReader<MonitoringObject>(monitoringObjectCriteria, ObjectQueryOptions.Default)) {
                                mymo.StopMaintenanceMode(DateTime.UtcNow, TraversalDepth.Recursive);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Creates a management-group maintenance schedule and returns its name. Checks run in
        /// order: objects selected, dates parse, end recurrence after end time, start in the
        /// future, at least one minute long. Only after they pass is a schedule saved.
        /// </summary>
        public static string ScheduleMM(MMObjects computers, ManagementGroup mg) {
            if (computers.ObjectsForMm == null) { throw new Exception("  Please Select Some Objects"); }
            // Each value's ToString text must match SiteGlobal.DateFormat exactly, or ParseExact
            // throws FormatException.
            var mainDateStart = DateTime.ParseExact(computers.Schedule.StartTime.ToString(), SiteGlobal.DateFormat, null);
            var mainDateEnd = DateTime.ParseExact(computers.Schedule.EndTime.ToString(), SiteGlobal.DateFormat, null);
            DateTime mainDateRecur;
            if (computers.Schedule.EndRecurrence != null) {
                mainDateRecur = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                if (mainDateRecur < mainDateEnd) { throw new Exception("  End Recurrence must be greater than End Time"); }
            }
            else {
                // With no end recurrence, DateTime.MaxValue is used as an open-ended
                // ActiveEndDate.
                mainDateRecur = DateTime.MaxValue;
            }
            if (mainDateStart < DateTime.Now) { throw new Exception("  Start Time has already passed"); }
            // A 10:00 to 11:30 window gives 90 minutes. Fractional minutes are rounded by
            // Convert.ToInt32, so a window under 30 seconds becomes 0 and is rejected below.
            int mainmin = Convert.ToInt32((mainDateEnd - mainDateStart).TotalMinutes);
            if (mainmin < 1) { throw new Exception("  End Time: must be after Start Time:"); }
            string defName = "";

            MaintenanceSchedule ms = new MaintenanceSchedule(mg);

            // Every id must parse as a Guid, or Guid.Parse throws. An empty selection throws when
            // the next line reads element 0.
            var ComputersThatNeedMM = computers.ObjectsForMm.Select(Guid.Parse).ToList();
            var thisCompDisplayName = mg.GetMonitoringObject(ComputersThatNeedMM[0]).DisplayName;
            int SelectedWeeklyDaysTotal = 0;
            if (computers.Schedule.SelectedWeeklyDaysArr != null) {
                // The values are day bit flags, read the same way as in GetWeeklyDayEnum, so
                // Monday (2) plus Friday (32) gives 34. A repeated day would be added twice and
                // change the mask.
                SelectedWeeklyDaysTotal = computers.Schedule.SelectedWeeklyDaysArr.Sum();
            }

            // Changes the caller's model. Monthly combined with the "OnMonth" option becomes the
            // weekday-of-month form, code 4.
            if (computers.Schedule.Recurrence == 3 && computers.Schedule.RadioMonth == "OnMonth") { computers.Schedule.Recurrence = 4; }
            // With three objects the first name becomes, for example, "Web01 (+ 2 Additional)".
            if (ComputersThatNeedMM.Count > 1) { thisCompDisplayName = thisCompDisplayName + " (+ " + (ComputersThatNeedMM.Count - 1) + " Additional)"; }
            // A Recurrence outside 0 to 4 matches no case, so no recurrence is set and the name
            // gets no suffix.
            switch (computers.Schedule.Recurrence) {
                case 0: 
                    // Once
                    ms.ScheduleRecurrence = new OnceRecurrence(1, 0, 0, 0, 0, 0);
                    break;
                case 1: 
                    //Daily x days
                    defName = " - Daily";
                    ms.ScheduleRecurrence = new DailyRecurrence(4, computers.Schedule.DailyDays, 1, 0, 0, 0);
                    break;
                case 2: 
                    // Weekly x weeks on days
                    defName = " - Weekly";
                    ms.ScheduleRecurrence = new WeeklyRecurrence(8, SelectedWeeklyDaysTotal, 1, 1, 0, computers.Schedule.WeeklyWeeks);
                    break;
                case 3: 
                    //Monthly value of x months
                    defName = " - Monthly";
                    ms.ScheduleRecurrence = new MonthlyRecurrence(16, computers.Schedule.MonthlyDay, 1, 0, 0, computers.Schedule.MonthlyMonth);
                    break;
                case 4: 
                    //Monthly Weeks on a day
                    defName = " - Monthly";
                    ms.ScheduleRecurrence = new MonthlyDOWRecurrence(32, computers.Schedule.OnMonthlyWeekDay, 1, 0, computers.Schedule.OnMonthlyWeekOfMonth, computers.Schedule.MonthlyEveryMonths);
                    break;
            }
            // A typical default name is "Web01 (+ 2 Additional) - 90 minutes - Weekly". Any
            // non-null JobName, even an empty one, replaces it completely.
            var mmScheduleName = thisCompDisplayName + " - " + mainmin + " minutes" + defName;
            if (computers.Schedule.JobName != null) {
                mmScheduleName = computers.Schedule.JobName; 
            }

            ms.ActiveStartTime = mainDateStart;
            ms.ActiveEndDate = mainDateRecur;
            ms.Comments = computers.Schedule.Comment;
            ms.ScheduleName = mmScheduleName;
            ms.ScheduleId = Guid.NewGuid();
            ms.Duration = mainmin;
            // Category is matched case-insensitively against the MaintenanceModeReason names. A
            // null or unknown name throws.
            ms.ReasonCode = (MaintenanceModeReason)Enum.Parse(typeof(MaintenanceModeReason), computers.Schedule.Category, true);
            ms.MonitoringObjects = ComputersThatNeedMM;
            ms.IsEnabled = true;
            ms.Recursive = true;
            MaintenanceSchedule.CreateMaintenanceSchedule(ms, mg);
            return mmScheduleName;

        }
        /// <summary>
        /// Registers a Windows scheduled task that runs an executable with the server, object ids,
        /// minutes, comment and category as arguments. The task runs under SiteGlobal.User, with
        /// the password value from Quarovel.TurtleOut. The returned name always contains
        /// "Maintenance Mode", which is what the listing methods filter on.
        /// </summary>
        public static string ScheduleMM2012(MMObjects computers, ManagementGroup mg) {
            if (computers.ObjectsForMm == null) { throw new Exception("  Please Select Some Computers"); }

            string ActAsUsername = SiteGlobal.User;
            string ActAsPass = Quarovel.TurtleOut(SiteGlobal.Sonic, "ENCRYPTION_KEY_PLACEHOLDER");
            string guidString = string.Join(",", computers.ObjectsForMm);
            // "a,b" becomes "a,b,". The readers strip the trailing comma again.
            guidString = guidString + ",";
            var mainDateStart = DateTime.ParseExact(computers.Schedule.StartTime.ToString(), SiteGlobal.DateFormat, null);
            var mainDateEnd = DateTime.ParseExact(computers.Schedule.EndTime.ToString(), SiteGlobal.DateFormat, null);
            // Unlike ScheduleMM, the end-recurrence check is done inside each recurring branch, so
            // a one-time task ignores EndRecurrence.
            if (mainDateStart < DateTime.Now) { throw new Exception("  Start Time has already passed"); }
            TimeSpan t = mainDateEnd - mainDateStart;
            int mainmin = Convert.ToInt32(t.TotalMinutes);
            if (mainmin < 1) { throw new Exception("  End Time: must be after Start Time:"); }
            string defName = "";

            var ComputersThatNeedMM = computers.ObjectsForMm.Select(Guid.Parse).ToList();
            var thisCompDisplayName = mg.GetMonitoringObject(ComputersThatNeedMM[0]).DisplayName;

            if (computers.Schedule.Recurrence == 3 && computers.Schedule.RadioMonth == "OnMonth") { computers.Schedule.Recurrence = 4; }
            if (ComputersThatNeedMM.Count > 1) { thisCompDisplayName = thisCompDisplayName + " (+ " + (ComputersThatNeedMM.Count - 1) + " Additional)"; }

            TaskService ts = new TaskService();

            TaskDefinition td = ts.NewTask();
            td.Principal.RunLevel = TaskRunLevel.Highest; //Administrator

            if (computers.Schedule.Recurrence == 0) {
                //One Time
                TimeTrigger trigger = new TimeTrigger();
                trigger.StartBoundary = mainDateStart;
                td.Triggers.Add(trigger);
                trigger.Enabled = true;
            }
            else if (computers.Schedule.Recurrence == 1) {
                //Daily x days
                defName = " - Daily";
                DailyTrigger trigger = new DailyTrigger(1);
                trigger.StartBoundary = mainDateStart;
                trigger.DaysInterval = (short)computers.Schedule.DailyDays;
                if (computers.Schedule.EndRecurrence != null) {
                    trigger.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                    if (trigger.EndBoundary < mainDateEnd) { throw new Exception("  End Recurrence must be greater than End Time"); }
                }
                td.Triggers.Add(trigger);
                trigger.Enabled = true;
            }
            else if (computers.Schedule.Recurrence == 2) {
                // Weekly x weeks on days
                defName = " - Weekly";
                // A weekly task needs at least one day, because Aggregate below throws on an empty
                // list.
                if (computers.Schedule.SelectedWeeklyDaysArr == null || computers.Schedule.SelectedWeeklyDaysArr.Length == 0) { throw new Exception("  Please Select Some Days"); }
                List<DaysOfTheWeek> daysOfTheWeeks = new List<DaysOfTheWeek>();
                foreach (int i in computers.Schedule.SelectedWeeklyDaysArr) {
                    daysOfTheWeeks.Add(GetWeeklyDayEnum(i));
                }

                // The Sunday passed to the constructor is overwritten. Each selected flag goes
                // through GetWeeklyDayEnum and the results are ORed, so [2, 32] gives Monday |
                // Friday. Unknown values become Sunday.
                WeeklyTrigger trigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1)
                {
                    DaysOfWeek = daysOfTheWeeks.Aggregate((i, j) => i | j),
                    StartBoundary = mainDateStart,
                    WeeksInterval = (short)computers.Schedule.WeeklyWeeks,
                };
                if (computers.Schedule.EndRecurrence != null) {
                    trigger.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                    if (trigger.EndBoundary < mainDateEnd) { throw new Exception("  End Recurrence must be greater than End Time"); }
                }
                td.Triggers.Add(trigger);
                trigger.Enabled = true;
            }
            else if (computers.Schedule.Recurrence == 3) {
                //Monthly on day x
                MonthlyTrigger trigger = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths);
                trigger.StartBoundary = mainDateStart;
                if (computers.Schedule.EndRecurrence != null) {
                    trigger.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                    if (trigger.EndBoundary < mainDateEnd) { throw new Exception("  End Recurrence must be greater than End Time"); }
                }
                trigger.DaysOfMonth = new int[] { computers.Schedule.MonthlyDay };
                trigger.MonthsOfYear = MonthsOfTheYear.AllMonths;
                td.Triggers.Add(trigger);
                trigger.Enabled = true;
                defName = " - Monthly";
            }
            else if (computers.Schedule.Recurrence == 4) {
                //Monthly on a week day
                MonthlyDOWTrigger trigger = new MonthlyDOWTrigger(DaysOfTheWeek.Sunday, MonthsOfTheYear.AllMonths, WhichWeek.FirstWeek);
                trigger.StartBoundary = mainDateStart;
                if (computers.Schedule.EndRecurrence != null) {
                    trigger.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                    if (trigger.EndBoundary < mainDateEnd) { throw new Exception("  End Recurrence must be greater than End Time"); }
                }
                trigger.MonthsOfYear = MonthsOfTheYear.AllMonths;
                trigger.WeeksOfMonth = GetWeekEnum(computers.Schedule.OnMonthlyWeekOfMonth);
                trigger.DaysOfWeek = GetMonthlyDayEnum(computers.Schedule.OnMonthlyWeekDay);
                td.Triggers.Add(trigger);
                trigger.Enabled = true;
                defName = " - Monthly";
            }
            if (String.IsNullOrEmpty(computers.Schedule.Comment)) {
                // Changes the caller's model. An empty comment becomes a random eight-digit
                // number, so the quoted comment argument is never empty and the readers' token
                // positions hold.
                computers.Schedule.Comment = new Random().Next(10000000, 99999999).ToString();
            }
            // For example: "Web01 - 90 minutes Maintenance Mode - Daily - 12345678". A JobName
            // override still appends " - Maintenance Mode" so the listing filter finds the task.
            var mmScheduleName = thisCompDisplayName + " - " + mainmin + " minutes Maintenance Mode" + defName + " - " + computers.Schedule.Comment;
            if (computers.Schedule.JobName != null) { mmScheduleName = computers.Schedule.JobName + " - Maintenance Mode"; }
            // Replaces ? / : * " < > | with spaces before the text is used as the task name.
            mmScheduleName = Regex.Replace(mmScheduleName, @"[?\/:*""<>|]", " ");
            mmScheduleName = mmScheduleName.Trim();
            // Names longer than 229 characters are cut. Two long names that share that prefix map
            // to the same task.
            mmScheduleName = (mmScheduleName.Length <= 229) ? mmScheduleName : mmScheduleName.Substring(0, 229);


            string ActionFilePath = Environment.GetEnvironmentVariable("programfiles") + "\\SCOM Maintenance Mode Scheduler" + "\\mm2012R2.exe";
            // Double quotes in the comment become single quotes so the quoted argument stays one
            // token. The category loses its quotes and spaces for the same reason.
            string safeComment = computers.Schedule.Comment.Replace("\"", "'");
            string safeCategory = (computers.Schedule.Category ?? "").Replace("\"", "").Replace(" ", "");
            // Writes the argument order that GetMMSchedulesMM and StopMM rely on: server, quoted
            // id list, minutes, quoted comment, category.
            string ActionParameters = SiteGlobal.MSServer + " \"" + guidString + "\" " + mainmin + " \"" + safeComment + "\" " + safeCategory;

            td.RegistrationInfo.Description = computers.Schedule.Comment;
            td.Actions.Add(new ExecAction(ActionFilePath, ActionParameters, null));

            td.Settings.ExecutionTimeLimit = new TimeSpan(2, 30, 0); // 2 hours 30 minutes
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            // If a run starts while an earlier one is still running, the earlier instance is
            // stopped.
            td.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;

            // CreateOrUpdate replaces any existing root-folder task with the same name instead of
            // failing.
            ts.RootFolder.RegisterTaskDefinition(mmScheduleName, td, TaskCreation.CreateOrUpdate, ActAsUsername, ActAsPass, TaskLogonType.Password);
            return mmScheduleName;
        }

        /// <summary>
        /// Takes a flag-style week value: 1 first, 2 second, 4 third, 8 fourth, 16 last. Any other
        /// value returns AllWeeks.
        /// </summary>
        public static WhichWeek GetWeekEnum(int weekOfMonth) {
            var bitWise = WhichWeek.AllWeeks;
            switch (weekOfMonth) {
                case 1:
                    bitWise = WhichWeek.FirstWeek;
                    break;
                case 2:
                    bitWise = WhichWeek.SecondWeek;
                    break;
                case 4:
                    bitWise = WhichWeek.ThirdWeek;
                    break;
                case 8:
                    bitWise = WhichWeek.FourthWeek;
                    break;
                case 16:
                    bitWise = WhichWeek.LastWeek;
                    break;
            }
            return bitWise;
        }
        /// <summary>
        /// Takes a single day flag, 1 for Sunday up to 64 for Saturday. Any other value, including
        /// a combined mask, returns Sunday.
        /// </summary>
        public static DaysOfTheWeek GetWeeklyDayEnum(int dayOfWeek) {
            var bitWise = DaysOfTheWeek.Sunday;
            switch (dayOfWeek) {
                case 1:
                    bitWise = DaysOfTheWeek.Sunday;
                    break;
                case 2:
                    bitWise = DaysOfTheWeek.Monday;
                    break;
                case 4:
                    bitWise = DaysOfTheWeek.Tuesday;
                    break;
                case 8:
                    bitWise = DaysOfTheWeek.Wednesday; 
                    break;
                case 16:
                    bitWise = DaysOfTheWeek.Thursday; 
                    break;
                case 32:
                    bitWise = DaysOfTheWeek.Friday; 
                    break;
                case 64:
                    bitWise = DaysOfTheWeek.Saturday;
                    break;
            }
            return bitWise;
        }
        /// <summary>
        /// Takes an ordinal, 1 for Sunday through 7 for Saturday, so 3 returns Tuesday. Any other
        /// value returns Sunday.
        /// </summary>
        public static DaysOfTheWeek GetMonthlyDayEnum(int dayOfWeek) {
            var bitWise = DaysOfTheWeek.Sunday;
            switch (dayOfWeek) {
                case 1:
                    bitWise = DaysOfTheWeek.Sunday;
                    break;
                case 2:
                    bitWise = DaysOfTheWeek.Monday;
                    break;
                case 3:
                    bitWise = DaysOfTheWeek.Tuesday;
                    break;
                case 4:
                    bitWise = DaysOfTheWeek.Wednesday;
                    break;
                case 5:
                    bitWise = DaysOfTheWeek.Thursday;
                    break;
                case 6:
                    bitWise = DaysOfTheWeek.Friday;
                    break;
                case 7:
                    bitWise = DaysOfTheWeek.Saturday;
                    break;
            }
            return bitWise;
        }
        /// <summary>
        /// Puts a computer into maintenance mode now for a number of minutes, or ends it, and
        /// returns a message. Successful is true on every return, including for an unknown Action.
        /// The comment names the current web user, so this needs an active HTTP request context.
        /// </summary>
        public static ProcessResult StartInstantMM(string ComputerName, string Min, string Action, ManagementGroup mg) {
            ProcessResult RetResult = new ProcessResult();
            string defaultMin = SiteGlobal.InstantMin.ToString();
            if (Min != null) { defaultMin = Min; }
            // Durations under 6 minutes are raised to 6. A non-numeric Min throws FormatException
            // here.
            if (Convert.ToInt64(defaultMin) < 6) { defaultMin = "6"; }
            string hourString = "Hour";
            // Whole hours by integer division: 90 minutes gives 1 "Hour", 30 gives 0 "Hour" and
            // 180 gives 3 "Hours". Only the null-Action message uses this value.
            var tm = Convert.ToInt32(defaultMin) / 60;
            if (tm > 1) { hourString = "Hours"; }
            string instantmmCmt = "Instant Maintenance Mode - Set by User:" + System.Web.HttpContext.Current.User.Identity.Name;

            var thisComp = ScomObjects.GetComputerObject(ComputerName, mg);
            var mmreason = MaintenanceModeReason.PlannedOther;
            if (Action == null) {
                // The window runs from now to now plus the minutes, both converted to UTC, and
                // applies recursively to contained objects.
                thisComp.ScheduleMaintenanceMode(DateTime.Now.ToUniversalTime(), DateTime.Now.AddMinutes(Convert.ToDouble(defaultMin)).ToUniversalTime(), mmreason, instantmmCmt, TraversalDepth.Recursive);
                RetResult.Message = "<b>" + System.Web.HttpUtility.HtmlEncode(ComputerName) + "</b> has been placed into Maintenance Mode for " + tm + " " + hourString;
                RetResult.cssClass = "alert-success";
            }
            else {
                Action = Action.ToLower();
                if (Action == "start") {
                    thisComp.ScheduleMaintenanceMode(DateTime.Now.ToUniversalTime(), DateTime.Now.AddMinutes(Convert.ToDouble(defaultMin)).ToUniversalTime(), mmreason, instantmmCmt, TraversalDepth.Recursive);
                    // An explicit "start" reports minutes rather than hours, and encodes the value
                    // because it came from the caller.
                    RetResult.Message = "<b>" + System.Web.HttpUtility.HtmlEncode(ComputerName) + "</b> has been placed into Maintenance Mode for " + System.Web.HttpUtility.HtmlEncode(defaultMin) + " Minutes";
                    RetResult.cssClass = "alert-success";
                }
                else if (Action == "stop") {
                    thisComp.StopMaintenanceMode(DateTime.UtcNow, TraversalDepth.Recursive);
                    RetResult.Message = "<b>" + System.Web.HttpUtility.HtmlEncode(ComputerName) + "</b> has been removed from Maintenance Mode";
                    RetResult.cssClass = "alert-danger";
                }
                else {
                    // The unknown Action text is HTML-encoded before it goes into the message.
                    RetResult.Message = "Unknown parameter for Action<b>" + System.Web.HttpUtility.HtmlEncode(Action) + "</b>";
                    RetResult.cssClass = "alert-danger";
                }
            }
            RetResult.Successful = true;
            return RetResult;
        }
    }
}
