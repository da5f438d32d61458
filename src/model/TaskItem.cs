/*
 * Holds one task as an immutable value: its id, name, status text and elapsed time, all set once
 * by the constructor.
 */
using System;
using Contime.data;

namespace Contime.model
{
    public class TaskItem
    {
        public long Id { get; }
        public string Name { get; }
        public string Status { get; }
        public TimeSpan ElapsedTime { get; }

        public TaskItem(long id, string name, string status, TimeSpan elapsedTime)
        {
            Id = id;
            Name = name;
            Status = status;
            ElapsedTime = elapsedTime;
        }
    }
}
