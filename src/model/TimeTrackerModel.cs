/*
 * Tracks a running workday and its task timer, persists the changes through DataAccess, and
 * exposes live clock values for a view. Each public action checks CurrentState, opens or closes a
 * TaskTimes record as needed, then calls Reload. Reload re-reads the tasks and the stored day and
 * week totals and raises MajorStateChanged. Between actions a one-second timer calls UpdateClocks
 * and raises StateChanged, adding the open record's elapsed time to the stored totals, since the
 * database sums leave open records out. Task time accumulates in taskTimeBefore across context
 * switches, and out-of-context time accumulates separately in idleTimeBefore.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Contime.data;

namespace Contime.model
{
    /// <summary>
    /// Owns the tracking state. StateChanged is meant for timer ticks and MajorStateChanged for
    /// structural changes.
    /// </summary>
    public class TimeTrackerModel
    {
        /// <summary>
        /// Idle means no workday is running. TaskActive and OutOfContext both count as a running
        /// task for the view.
        /// </summary>
        public enum AppState { Idle, WorkdayActive, TaskActive, OutOfContext }

        /// <summary>
        /// Every instance starts Idle; only StartStopWorkday leaves it.
        /// </summary>
        public AppState CurrentState { get; private set; } = AppState.Idle;
        public List<TaskItem> Tasks { get; private set; } = null!;
        /// <summary>
        /// Null when no task is selected; the view then shows its placeholder and disables Start.
        /// </summary>
        public TaskItem? SelectedTask { get; private set; }
        public string OutOfContextReason { get; set; } = null!;
        public DataAccess DataAccess { get; private set; } = null!;

        public TimeSpan WorkdayTime { get; private set; }
        public TimeSpan ActiveTaskTime { get; private set; }
        public TimeSpan IdleTime { get; private set; }
        public TimeSpan SelectedTaskTotalTime { get; private set; }
        public TimeSpan DayTotal { get; private set; }
        public TimeSpan WeekTotal { get; private set; }

        public event Action StateChanged = null!;
        public event Action MajorStateChanged = null!;

        /// <summary>
        /// A System.Timers.Timer with a 1000 ms interval raises Elapsed on a thread-pool thread, so
        /// StateChanged handlers run off the thread that called the public methods.
        /// </summary>
        private readonly Timer timer = new Timer(1000);
        private long workdayId;
        private DateTime workdayStart;
        // The task that was started, kept while out of context; its record is open only in TaskActive.
        private long? runningTaskId;
        /// <summary>
        /// Non-null exactly while a TaskTimes record is open; UpdateClocks uses it to decide
        /// whether time is running.
        /// </summary>
        private long? taskTimeId;
        private DateTime recordStart;
        // The running task's time in its records ended since it was started.
        private TimeSpan taskTimeBefore;
        /// <summary>
        /// Non-null only while out of context.
        /// </summary>
        private DateTime? idleStart;
        private TimeSpan idleTimeBefore;
        /// <summary>
        /// Sums of closed records as of the last Reload.
        /// </summary>
        private TimeSpan storedDayTotal;
        private TimeSpan storedWeekTotal;

        public TimeTrackerModel(DataAccess dataAccess)
        {
            this.DataAccess = dataAccess;
            this.OutOfContextReason = "";
            this.timer.Elapsed += (sender, args) =>
            {
                this.UpdateClocks();
                this.StateChanged?.Invoke();
            };
            // Fills Tasks before any SelectTask call can search it.
            this.Reload();
        }

        public void StartStopWorkday()
        {
            if (this.CurrentState == AppState.Idle)
            {
                // A second start on the same day reuses that day's workday row.
                this.workdayId = this.DataAccess.GetOrCreateWorkday(DateTime.Today);
                this.workdayStart = DateTime.Now;
                // The per-workday counters are reset here so that clocks from an earlier workday
                // do not carry over.
                this.taskTimeBefore = TimeSpan.Zero;
                this.idleTimeBefore = TimeSpan.Zero;
                this.idleStart = null;
                this.CurrentState = AppState.WorkdayActive;
                this.timer.Start();
            }
            else
            {
                this.timer.Stop();
                // The open record and the idle span are closed before runningTaskId is cleared, so
                // that both are added to the counters.
                this.EndTaskTime();
                this.EndIdleTime();
                this.runningTaskId = null;
                // The clocks keep the values they had when the workday stopped.
                this.UpdateClocks();
                // Set after UpdateClocks, because UpdateClocks leaves the workday clocks untouched
                // once the state is Idle.
                this.CurrentState = AppState.Idle;
            }
            this.Reload();
        }

        public void SelectTask(long taskId)
        {
            var task = this.Tasks.Find(t => t.Id == taskId);
            // An unknown id while nothing is selected also returns here, since both sides are
            // null.
            if (task?.Id == this.SelectedTask?.Id)
            {
                return;
            }
            // The running task stays selected; the view is redrawn to show it again.
            if (this.runningTaskId == null)
            {
                this.SelectedTask = task;
                this.UpdateClocks();
            }
            // Raised even when the selection is kept, so the view redraws the running task as
            // selected.
            this.MajorStateChanged?.Invoke();
        }

        public void StartStopTask()
        {
            // Only an open task can start; closed tasks and a null selection fall through to the
            // branches below.
            if (this.CurrentState == AppState.WorkdayActive && this.SelectedTask?.Status == "open")
            {
                this.runningTaskId = this.SelectedTask.Id;
                // Reset so that ActiveTaskTime shows only the task being started.
                this.taskTimeBefore = TimeSpan.Zero;
                this.StartTaskTime();
                this.CurrentState = AppState.TaskActive;
            }
            else if (this.CurrentState == AppState.TaskActive || this.CurrentState == AppState.OutOfContext)
            {
                this.EndTaskTime();
                this.EndIdleTime();
                this.runningTaskId = null;
                this.CurrentState = AppState.WorkdayActive;
            }
            else
            {
                return;
            }
            this.Reload();
        }

        public void SwitchContext()
        {
            if (this.CurrentState == AppState.TaskActive || this.CurrentState == AppState.WorkdayActive)
            {
                // Time out of context is not task time.
                this.EndTaskTime();
                // The idle span runs from here until EndIdleTime closes it.
                this.idleStart = DateTime.Now;
                this.CurrentState = AppState.OutOfContext;
            }
            else if (this.CurrentState == AppState.OutOfContext)
            {
                this.EndIdleTime();
                this.CurrentState = AppState.WorkdayActive;
                if (this.runningTaskId != null)
                {
                    // A new record is opened while taskTimeBefore is kept. For example, 20 minutes
                    // of work, 5 out of context and 10 more show ActiveTaskTime 0:30 and IdleTime
                    // 0:05.
                    this.StartTaskTime();
                    this.CurrentState = AppState.TaskActive;
                }
            }
            else
            {
                return;
            }
            this.Reload();
        }

        public void AddTask(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            // Names that are empty or only whitespace are ignored, and the rest are stored
            // trimmed.
            this.DataAccess.AddTask(name.Trim());
            this.Reload();
        }

        public void ToggleSelectedTaskStatus()
        {
            // The task that is running cannot change status.
            if (this.SelectedTask == null || this.SelectedTask.Id == this.runningTaskId)
            {
                return;
            }
            var status = this.SelectedTask.Status == "open" ? "closed" : "open";
            this.DataAccess.UpdateTaskStatus(this.SelectedTask.Id, status, status == "closed");
            this.Reload();
        }

        private void StartTaskTime()
        {
            // Callers set runningTaskId before calling this.
            this.taskTimeId = this.DataAccess.StartTaskTime(this.runningTaskId!.Value, this.workdayId);
            this.recordStart = DateTime.Now;
        }

        private void EndTaskTime()
        {
            if (this.taskTimeId != null)
            {
                this.DataAccess.EndTaskTime(this.taskTimeId.Value);
                // The counter uses the in-memory start time, not the stored text.
                this.taskTimeBefore += DateTime.Now - this.recordStart;
                this.taskTimeId = null;
            }
        }

        private void EndIdleTime()
        {
            if (this.idleStart != null)
            {
                this.idleTimeBefore += DateTime.Now - this.idleStart.Value;
                this.idleStart = null;
            }
        }

        /// <summary>
        /// Reloads the tasks, the selected task's snapshot and the stored totals, then raises
        /// MajorStateChanged.
        /// </summary>
        private void Reload()
        {
            this.Tasks = this.DataAccess.GetAllTasks();
            // Looked up again by id so that SelectedTask refers to the fresh snapshot with its
            // updated ElapsedTime; it becomes null if the task is no longer listed.
            this.SelectedTask = this.Tasks.Find(t => t.Id == this.SelectedTask?.Id);
            this.storedDayTotal = this.DataAccess.GetTotalTimeForDate(DateTime.Today);
            this.storedWeekTotal = this.DataAccess.GetTotalTimeForCurrentWeek();
            this.UpdateClocks();
            this.MajorStateChanged?.Invoke();
        }

        private void UpdateClocks()
        {
            var now = DateTime.Now;
            // Zero when no record is open, for example while out of context.
            var running = this.taskTimeId != null ? now - this.recordStart : TimeSpan.Zero;
            if (this.CurrentState != AppState.Idle)
            {
                this.WorkdayTime = now - this.workdayStart;
                this.ActiveTaskTime = this.taskTimeBefore + running;
                this.IdleTime = this.idleTimeBefore + (this.idleStart != null ? now - this.idleStart.Value : TimeSpan.Zero);
            }
            var selectedIsRunning = this.SelectedTask != null && this.SelectedTask.Id == this.runningTaskId;
            // ElapsedTime covers the closed records as of the last Reload; the running part is
            // added only when the selected task is the one running.
            this.SelectedTaskTotalTime = (this.SelectedTask?.ElapsedTime ?? TimeSpan.Zero) + (selectedIsRunning ? running : TimeSpan.Zero);
            // For example, a stored 2:00 with a record open for 15 minutes shows 2:15.
            this.DayTotal = this.storedDayTotal + running;
            this.WeekTotal = this.storedWeekTotal + running;
        }
    }
}
