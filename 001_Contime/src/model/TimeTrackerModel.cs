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

        public void StartStopWorkday() { }
        public void SelectTask(long taskId) { }
        public void StartStopTask() { }
        public void SwitchContext() { }
        public void AddTask(string name) { }
        public void ToggleSelectedTaskStatus() { }
    }
}
