// Stand-in for SCOM's SDK (Microsoft.EnterpriseManagement.Monitoring.MaintenanceSchedule): SCOM's own
// maintenance schedules, kept in memory for the life of the process and shared by every ManagementGroup.
// Recurrences take SQL Server Agent's schedule parameters in its order: freq_type, freq_interval,
// freq_subday_type, freq_subday_interval, freq_relative_interval, freq_recurrence_factor. See ManagementGroup.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Exceptions;

namespace Microsoft.EnterpriseManagement.Monitoring.MaintenanceSchedule
{
    public enum MaintenanceScheduleStatus { NotRunning, Running }

    public class MaintenanceSchedule
    {
        private static readonly List<MaintenanceSchedule> Schedules = new List<MaintenanceSchedule>();
        private DateTime stoppedAt = DateTime.MinValue;

        public MaintenanceSchedule(ManagementGroup managementGroup)
        {
        }

        public Guid ScheduleId { get; set; }
        public string ScheduleName { get; set; }
        public Recurrence ScheduleRecurrence { get; set; }
        public DateTime ActiveStartTime { get; set; }
        public DateTime ActiveEndDate { get; set; }
        public int Duration { get; set; }
        public string Comments { get; set; }
        public MaintenanceModeReason ReasonCode { get; set; }
        public IList<Guid> MonitoringObjects { get; set; }
        public bool IsEnabled { get; set; }
        public bool Recursive { get; set; }

        /// <summary>Running while now is inside the run window (from ActiveStartTime for Duration minutes) and the run was not stopped.</summary>
        public MaintenanceScheduleStatus Status
        {
            get
            {
                var now = DateTime.Now;
                // Only the first window is modelled here: the recurrence and ActiveEndDate are
                // ignored. A recurring schedule is therefore never Running after its first window,
                // unlike in SCOM, which starts maintenance again at each recurrence until
                // ActiveEndDate.
                return IsEnabled && now >= ActiveStartTime && now < ActiveStartTime.AddMinutes(Duration) && stoppedAt < ActiveStartTime
                    ? MaintenanceScheduleStatus.Running : MaintenanceScheduleStatus.NotRunning;
            }
        }

        internal DateTime NextScheduledRunTime
        {
            // Once ActiveStartTime has passed, this gives MinValue even for a recurring schedule,
            // where SCOM reports the next occurrence.
            get { return ActiveStartTime > DateTime.Now ? ActiveStartTime : DateTime.MinValue; }
        }

        internal DateTime LastRunStartTime
        {
            // For a recurring schedule this stays the first start rather than the most recent run
            // that SCOM reports.
            get { return IsEnabled && ActiveStartTime <= DateTime.Now ? ActiveStartTime : DateTime.MinValue; }
        }

        public static void CreateMaintenanceSchedule(MaintenanceSchedule schedule, ManagementGroup managementGroup)
        {
            lock (Schedules)
            {
                Schedules.Add(schedule);
            }
        }

        public static MaintenanceSchedule GetMaintenanceScheduleById(Guid scheduleId, ManagementGroup managementGroup)
        {
            lock (Schedules)
            {
                var found = Schedules.FirstOrDefault(s => s.ScheduleId == scheduleId);
                if (found == null) throw new ObjectNotFoundException("No maintenance schedule has the id " + scheduleId);
                return found;
            }
        }

        internal static List<MaintenanceSchedule> All()
        {
            lock (Schedules)
            {
                return Schedules.ToList();
            }
        }

        private static void ForEach(IList<Guid> scheduleIds, Action<MaintenanceSchedule> change)
        {
            lock (Schedules)
            {
                foreach (var schedule in Schedules.Where(s => scheduleIds.Contains(s.ScheduleId)).ToList()) change(schedule);
            }
        }

        public static void StopMaintenanceSchedule(IList<Guid> scheduleIds, ManagementGroup managementGroup)
        {
            ForEach(scheduleIds, s => s.stoppedAt = DateTime.Now);
        }

        public static void DeleteMaintenanceSchedule(IList<Guid> scheduleIds, ManagementGroup managementGroup)
        {
            ForEach(scheduleIds, s => Schedules.Remove(s));
        }

        public static void DisableMaintenanceSchedule(IList<Guid> scheduleIds, ManagementGroup managementGroup)
        {
            ForEach(scheduleIds, s => s.IsEnabled = false);
        }

        public static void EnableMaintenanceSchedule(IList<Guid> scheduleIds, ManagementGroup managementGroup)
        {
            ForEach(scheduleIds, s => s.IsEnabled = true);
        }
    }

    /// <summary>One line of the list of maintenance schedules.</summary>
    public class MaintenanceScheduleList
    {
        public Guid ScheduleId { get; private set; }
        public string ScheduleName { get; private set; }
        public bool IsEnabled { get; private set; }
        public DateTime NextScheduledRunTime { get; private set; }
        public DateTime LastRunStartTime { get; private set; }

        public static IList<MaintenanceScheduleList> GetMaintenanceScheduleInfoList(ManagementGroup managementGroup)
        {
            return MaintenanceSchedule.All().Select(s => new MaintenanceScheduleList
            {
                ScheduleId = s.ScheduleId,
                ScheduleName = s.ScheduleName,
                IsEnabled = s.IsEnabled,
                NextScheduledRunTime = s.NextScheduledRunTime,
                LastRunStartTime = s.LastRunStartTime,
            }).ToList();
        }
    }

    public class Recurrence
    {
        public Recurrence(int freqType, int freqInterval, int freqSubdayType, int freqSubdayInterval, int freqRelativeInterval, int freqRecurrenceFactor)
        {
            FreqType = freqType;
            FreqInterval = freqInterval;
            FreqRelativeInterval = freqRelativeInterval;
            FreqRecurrenceFactor = freqRecurrenceFactor;
        }

        public int FreqType { get; private set; }
        public int FreqInterval { get; private set; }
        public int FreqRecurrenceFactor { get; private set; }
        internal int FreqRelativeInterval { get; private set; }
    }

    public class OnceRecurrence : Recurrence
    {
        public OnceRecurrence(int freqType, int freqInterval, int freqSubdayType, int freqSubdayInterval, int freqRelativeInterval, int freqRecurrenceFactor)
            : base(freqType, freqInterval, freqSubdayType, freqSubdayInterval, freqRelativeInterval, freqRecurrenceFactor)
        {
        }
    }

    public class DailyRecurrence : Recurrence
    {
        public DailyRecurrence(int freqType, int freqInterval, int freqSubdayType, int freqSubdayInterval, int freqRelativeInterval, int freqRecurrenceFactor)
            : base(freqType, freqInterval, freqSubdayType, freqSubdayInterval, freqRelativeInterval, freqRecurrenceFactor)
        {
        }
    }

    public class WeeklyRecurrence : Recurrence
    {
        public WeeklyRecurrence(int freqType, int freqInterval, int freqSubdayType, int freqSubdayInterval, int freqRelativeInterval, int freqRecurrenceFactor)
            : base(freqType, freqInterval, freqSubdayType, freqSubdayInterval, freqRelativeInterval, freqRecurrenceFactor)
        {
        }

        /// <summary>The days of freq_interval's bit mask: Sunday 1, Monday 2, Tuesday 4 ... Saturday 64.</summary>
        public WeeklyDays DaysOfWeek
        {
            get { return new WeeklyDays(FreqInterval); }
        }
    }

    public class WeeklyDays
    {
        private readonly int mask;

        internal WeeklyDays(int mask)
        {
            this.mask = mask;
        }

        public bool Sunday { get { return (mask & 1) != 0; } }
        public bool Monday { get { return (mask & 2) != 0; } }
        public bool Tuesday { get { return (mask & 4) != 0; } }
        public bool Wednesday { get { return (mask & 8) != 0; } }
        public bool Thursday { get { return (mask & 16) != 0; } }
        public bool Friday { get { return (mask & 32) != 0; } }
        public bool Saturday { get { return (mask & 64) != 0; } }
    }

    public class MonthlyRecurrence : Recurrence
    {
        public MonthlyRecurrence(int freqType, int freqInterval, int freqSubdayType, int freqSubdayInterval, int freqRelativeInterval, int freqRecurrenceFactor)
            : base(freqType, freqInterval, freqSubdayType, freqSubdayInterval, freqRelativeInterval, freqRecurrenceFactor)
        {
        }

        public int Day { get { return FreqInterval; } }
        public int MonthFreq { get { return FreqRecurrenceFactor; } }
    }

    public enum WeekOfMonth { FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16 }

    public class MonthlyDOWRecurrence : Recurrence
    {
        public MonthlyDOWRecurrence(int freqType, int freqInterval, int freqSubdayType, int freqSubdayInterval, int freqRelativeInterval, int freqRecurrenceFactor)
            : base(freqType, freqInterval, freqSubdayType, freqSubdayInterval, freqRelativeInterval, freqRecurrenceFactor)
        {
        }

        /// <summary>freq_interval 1 = Sunday ... 7 = Saturday.</summary>
        public DayOfWeek DayOfWeek { get { return (DayOfWeek)(FreqInterval - 1); } }
        public WeekOfMonth WhichWeek { get { return (WeekOfMonth)FreqRelativeInterval; } }
        public int MonthFreq { get { return FreqRecurrenceFactor; } }
    }
}
