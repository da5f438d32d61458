using System;
using System.Collections.Generic;
using Contime.model;

namespace Contime.data
{
    /// <summary>
    /// Storage gateway. Statuses are passed as free strings, and the view compares them against
    /// "Complete".
    /// </summary>
    public class DataAccess
    {
        public void InitializeDatabase() { }
        public long GetOrCreateWorkday(DateTime date) => throw null!;
        public List<TaskItem> GetAllTasks() => throw null!;
        public void AddTask(string description) { }
        public void UpdateTaskStatus(long taskId, string status, bool isCompletion) { }
        /// <summary>
        /// Returns the id of the time record, which must later be passed to EndTaskTime.
        /// </summary>
        public long StartTaskTime(long taskId, long workdayId) => throw null!;
        public void EndTaskTime(long taskTimeId) { }
        public TimeSpan GetTotalTimeForDate(DateTime date) => throw null!;
        public TimeSpan GetTotalTimeForCurrentWeek() => throw null!;
        public List<(DateTime Date, string Description, TimeSpan Duration)> GetAllTimeEntriesForExport() => throw null!;
    }
}
