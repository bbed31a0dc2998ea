/*
 * Form model for a scheduled job: its name, start and end times, category, comment and recurrence
 * settings for daily, weekly and monthly patterns. DisplayName attributes supply the labels the
 * views show next to each field. Times and the end-of-recurrence date are kept as strings, so they
 * are not checked or parsed here.
 */
using System.Web;

namespace MM.Models
{
    public class ScheduleInfo
    {

        [System.ComponentModel.DisplayName("Start Time:")]
        public string StartTime { get; set; }
        [System.ComponentModel.DisplayName("End Time:")]
        public string EndTime { get; set; }
        [System.ComponentModel.DisplayName("Recurrence:")]
        public int Recurrence { get; set; }
        [System.ComponentModel.DisplayName("Every")]
        public int DailyDays { get; set; }
        [System.ComponentModel.DisplayName("End Recurrence Date")]
        public string EndRecurrence { get; set; }
        /// <summary>
        /// Several fields share the labels "Every", "Day" and "Of Every:", so a view must tell them
        /// apart by property name, not by label.
        /// </summary>
        [System.ComponentModel.DisplayName("Every")]
        public int WeeklyWeeks { get; set; }
        [System.ComponentModel.DisplayName("Day")]
        public string WeeklyDays { get; set; }
        /// <summary>
        /// No DisplayName here; it holds the chosen weekly days as integers, next to the WeeklyDays
        /// string.
        /// </summary>
        public int[] SelectedWeeklyDaysArr { get; set; }
        [System.ComponentModel.DisplayName("Day")]
        public int MonthlyDay { get; set; }
        [System.ComponentModel.DisplayName("Of Every:")]
        public int MonthlyMonth { get; set; }
        /// <summary>
        /// The monthly fields form two label groups: "Day" with "Of Every:" (MonthlyDay,
        /// MonthlyMonth), and "On:", "Days" and "Of Every:" (OnMonthlyWeekOfMonth,
        /// OnMonthlyWeekDay, MonthlyEveryMonths).
        /// </summary>
        [System.ComponentModel.DisplayName("On:")]
        public int OnMonthlyWeekOfMonth { get; set; }
        [System.ComponentModel.DisplayName("Days")]
        public int OnMonthlyWeekDay { get; set; }
        [System.ComponentModel.DisplayName("Of Every:")]
        public int MonthlyEveryMonths { get; set; }
        [System.ComponentModel.DisplayName("Category:")]
        public string Category { get; set; }
        [System.ComponentModel.DisplayName("Comment:")]
        public string Comment { get; set; }
        public string RadioMonth { get; set; }

        [System.ComponentModel.DisplayName("Job Name:")]
        public string JobName { get; set; }
    }
}
