using System.Web;
using Microsoft.EnterpriseManagement;

namespace MM.Models
{
    /// <summary>
    /// The objects and the schedule that a schedule page posts
    /// </summary>
    public class MMObjects
    {
        /// <summary>
        /// ObjectParmeter carries the raw query value to the view. ObjectsForMm holds object ids
        /// that the schedulers read with Guid.Parse, so a non-GUID entry throws.
        /// </summary>
        public string ObjectParmeter { get; set; }
        public string ObjectID { get; set; }
        public string[] ObjectsForMm { get; set; }
        public ScheduleInfo Schedule { get; set; }

        /// <summary>
        /// Schedules the maintenance as SCOM's own schedule ("2016") or as a Task Scheduler task (any other MaintenanceMode)
        /// </summary>
        public static ProcessResult DoMaintenance(MMObjects objects, ManagementGroup mg)
        {
            string taskName = SiteGlobal.MaintenanceMode == "2016" ? MMSchedule.ScheduleMM(objects, mg) : MMSchedule.ScheduleMM2012(objects, mg);

            // The task name can come from the user's JobName, and Message holds markup, so the
            // name is HTML-encoded.
            return new ProcessResult
            {
                TaskName = taskName,
                Successful = true,
                Message = "<b>Success:</b> Maintenance schedule <strong>" + HttpUtility.HtmlEncode(taskName) + "</strong> has been created"
            };
        }
    }
}
