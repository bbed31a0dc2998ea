// Stand-in for Windows Task Scheduler (Microsoft.Win32.TaskScheduler). The served package TaskScheduler
// talks only to Windows' own Task Scheduler service, which Mono doesn't have (new TaskService() throws
// NotSupportedException there). Tasks are kept in memory for the life of the process, shared by every
// TaskService; nothing runs them. Only the members that the project's programs call are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127 }

    [Flags]
    public enum WhichWeek : short { FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16, AllWeeks = 31 }

    [Flags]
    public enum MonthsOfTheYear : short { AllMonths = 4095 }

    public enum TaskCreation { CreateOrUpdate = 6 }

    public enum TaskLogonType { Password = 1 }

    public enum TaskRunLevel { LUA, Highest }

    public enum TaskInstancesPolicy { Parallel, Queue, IgnoreNew, StopExisting }

    public enum TaskState { Unknown, Disabled, Queued, Ready, Running }

    public class TaskService
    {
        private static readonly TaskFolder Root = new TaskFolder();

        public TaskFolder RootFolder
        {
            get { return Root; }
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }
    }

    public class TaskFolder
    {
        private readonly List<Task> tasks = new List<Task>();

        internal TaskFolder()
        {
        }

        /// <summary>A copy of the folder's tasks, so that a task can be deleted while they are gone through.</summary>
        public ReadOnlyCollection<Task> Tasks
        {
            get
            {
                lock (tasks)
                {
                    return tasks.ToList().AsReadOnly();
                }
            }
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            // createType, userId, password and logonType are ignored and no account is checked,
            // unlike the library. The task holds the definition object itself, so later edits to
            // it show in the registered task without registering again.
            var task = new Task(path, definition);
            lock (tasks)
            {
                tasks.RemoveAll(t => t.Name == path);
                tasks.Add(task);
            }
            return task;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            lock (tasks)
            {
                if (tasks.RemoveAll(t => t.Name == name) == 0 && exceptionOnNotExists) throw new InvalidOperationException("The task " + name + " does not exist");
            }
        }
    }

    public class Task
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
            Enabled = true;
        }

        public string Name { get; private set; }
        public TaskDefinition Definition { get; private set; }
        public bool Enabled { get; set; }

        public TaskState State
        {
            // Only Ready or Disabled is given, since nothing runs, while the library reports Task
            // Scheduler's state, which can also be Queued or Running.
            get { return Enabled ? TaskState.Ready : TaskState.Disabled; }
        }

        /// <summary>The first trigger's start while it is ahead and the task is enabled; else DateTime.MinValue.</summary>
        public DateTime NextRunTime
        {
            get
            {
                // Only the first trigger's start counts, with no repetition, while the library
                // asks Task Scheduler for the next run over all triggers.
                var start = Definition.Triggers.Count > 0 ? Definition.Triggers[0].StartBoundary : DateTime.MinValue;
                return Enabled && start > DateTime.Now ? start : DateTime.MinValue;
            }
        }

        public DateTime LastRunTime
        {
            get { return DateTime.MinValue; }
        }
    }

    public class TaskDefinition
    {
        internal TaskDefinition()
        {
            Principal = new TaskPrincipal();
            Triggers = new List<Trigger>();
            Actions = new List<ExecAction>();
            RegistrationInfo = new TaskRegistrationInfo();
            Settings = new TaskSettings();
        }

        public TaskPrincipal Principal { get; private set; }
        public List<Trigger> Triggers { get; private set; }
        public List<ExecAction> Actions { get; private set; }
        public TaskRegistrationInfo RegistrationInfo { get; private set; }
        public TaskSettings Settings { get; private set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public TaskSettings()
        {
            IdleSettings = new IdleSettings();
        }

        public TimeSpan ExecutionTimeLimit { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public IdleSettings IdleSettings { get; private set; }
        public TaskInstancesPolicy MultipleInstances { get; set; }
    }

    public class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; private set; }
        public string Arguments { get; private set; }
        public string WorkingDirectory { get; private set; }

        public override string ToString()
        {
            return Path + " " + Arguments;
        }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }
        public DateTime EndBoundary { get; set; }
        public bool Enabled { get; set; }

        protected string Until
        {
            // These trigger texts use the stub's own wording, not the library's trigger
            // descriptions.
            get { return " at " + StartBoundary.ToString("t") + " starting " + StartBoundary.ToString("d") + (EndBoundary == default(DateTime) ? "" : " until " + EndBoundary.ToString("d")); }
        }
    }

    public class TimeTrigger : Trigger
    {
        public override string ToString()
        {
            return "One time" + Until;
        }
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; set; }

        public override string ToString()
        {
            return "Every " + DaysInterval + " day(s)" + Until;
        }
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }

        public override string ToString()
        {
            return "Every " + WeeksInterval + " week(s) on " + DaysOfWeek + Until;
        }
    }

    public class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear)
        {
            DaysOfMonth = new[] { dayOfMonth };
            MonthsOfYear = monthsOfYear;
        }

        public int[] DaysOfMonth { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }

        public override string ToString()
        {
            return "Monthly on day " + string.Join(", ", DaysOfMonth) + " of " + MonthsOfYear + Until;
        }
    }

    public class MonthlyDOWTrigger : Trigger
    {
        public MonthlyDOWTrigger(DaysOfTheWeek daysOfWeek, MonthsOfTheYear monthsOfYear, WhichWeek weeksOfMonth)
        {
            DaysOfWeek = daysOfWeek;
            MonthsOfYear = monthsOfYear;
            WeeksOfMonth = weeksOfMonth;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }
        public WhichWeek WeeksOfMonth { get; set; }

        public override string ToString()
        {
            return "Monthly on the " + WeeksOfMonth + " " + DaysOfWeek + " of " + MonthsOfYear + Until;
        }
    }
}
