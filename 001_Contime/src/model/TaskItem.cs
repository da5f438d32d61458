using System;

namespace Contime.model
{
    /// <summary>
    /// Read-only snapshot of a task as loaded from storage.
    /// </summary>
    public class TaskItem
    {
        public long Id { get; }
        public string Name { get; }
        public string Status { get; }
        public TimeSpan ElapsedTime { get; }
    }
}
