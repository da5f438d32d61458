/*
 * Exercises TimeTrackerModel through its public calls on fresh databases: the workday and task
 * start/stop cycle, context switching, selection rules and task status. A background timer raises
 * StateChanged, so timings are checked with real sleeps and lower bounds rather than exact values.
 * MajorStateChanged counts the larger transitions. Each test that runs a task first starts the
 * workday and then selects the task before calling StartStopTask.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Contime.model;
using Xunit;
using static Contime.model.TimeTrackerModel;

namespace Contime.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Tasks are inserted in argument order before the model is built, so the tests read the
        /// first name as Tasks[0].
        /// </summary>
        private static TimeTrackerModel NewModel(params string[] taskNames)
        {
            var db = StorageTests.NewDatabase();
            foreach (var name in taskNames)
                db.AddTask(name);
            return new TimeTrackerModel(db);
        }

        [Fact]
        public void WorkdayCycleTicksAndRaisesEvents()
        {
            var model = NewModel();
            int major = 0, ticks = 0;
            model.MajorStateChanged += () => major++;
            model.StateChanged += () => ticks++;

            model.StartStopWorkday();
            Assert.Equal(AppState.WorkdayActive, model.CurrentState);
            // 1300 ms leaves room for the timer to tick at least once after the workday starts.
            Thread.Sleep(1300);
            Assert.True(ticks >= 1);
            Assert.True(model.WorkdayTime >= TimeSpan.FromSeconds(1));

            model.StartStopWorkday();
            Assert.Equal(AppState.Idle, model.CurrentState);
            // One major change for the start and one for the stop.
            Assert.Equal(2, major);
            ticks = 0;
            // With the workday stopped, 1200 ms without a single tick shows the timer has halted.
            Thread.Sleep(1200);
            Assert.Equal(0, ticks);
        }

        [Fact]
        public void StoppedTaskAddsItsTimeToTaskAndTotals()
        {
            var model = NewModel("Task");
            model.StartStopWorkday();
            model.SelectTask(model.Tasks[0].Id);
            model.StartStopTask();
            Assert.Equal(AppState.TaskActive, model.CurrentState);
            Thread.Sleep(1100);
            model.StartStopTask();

            Assert.Equal(AppState.WorkdayActive, model.CurrentState);
            var second = TimeSpan.FromSeconds(1);
            Assert.True(model.Tasks[0].ElapsedTime >= second);
            Assert.True(model.SelectedTask!.ElapsedTime >= second);
            Assert.True(model.ActiveTaskTime >= second);
            Assert.True(model.DayTotal >= second);
            Assert.True(model.WeekTotal >= second);
        }

        [Fact]
        public void OutOfContextTimeIsIdleNotTaskTime()
        {
            var model = NewModel("Task");
            model.StartStopWorkday();
            model.SelectTask(model.Tasks[0].Id);
            // Measures the whole real time of the run, idle stretch included, for the upper bound
            // below.
            var wall = Stopwatch.StartNew();
            model.StartStopTask();
            Thread.Sleep(200);

            model.SwitchContext();
            Assert.Equal(AppState.OutOfContext, model.CurrentState);
            Thread.Sleep(800);
            model.SwitchContext();
            Assert.Equal(AppState.TaskActive, model.CurrentState);
            Assert.True(model.IdleTime >= TimeSpan.FromMilliseconds(800));
            Thread.Sleep(200);
            model.StartStopTask();
            wall.Stop();

            var elapsed = model.Tasks[0].ElapsedTime;
            Assert.True(elapsed >= TimeSpan.FromMilliseconds(400));
            // Active time is about 200 + 200 = 400 ms against a wall time of about 1200 ms.
            // Staying under 1200 − 400 = 800 ms shows the 800 ms spent out of context was left out
            // of the task's time.
            Assert.True(elapsed < wall.Elapsed - TimeSpan.FromMilliseconds(400));
            Assert.True(model.ActiveTaskTime >= TimeSpan.FromMilliseconds(400));
        }

        [Fact]
        public void SelectionFollowsTheRules()
        {
            var model = NewModel("First", "Second");
            int major = 0;
            model.MajorStateChanged += () => major++;
            var first = model.Tasks[0].Id;

            model.SelectTask(first);
            // Selecting the task that is already selected raises no second major change, so the
            // count stays at 1.
            model.SelectTask(first);
            Assert.Equal(1, major);
            // An id that matches no task clears the selection.
            model.SelectTask(-1);
            Assert.Null(model.SelectedTask);

            model.StartStopWorkday();
            model.SelectTask(first);
            model.StartStopTask();
            // While a task runs, selecting another task is ignored and the running one stays
            // selected.
            model.SelectTask(model.Tasks[1].Id);
            Assert.Equal(first, model.SelectedTask!.Id);
        }

        [Fact]
        public void BlankNamesAddNothingAndClosedTasksDoNotStart()
        {
            var model = NewModel();
            // Whitespace-only names are rejected; other names are stored trimmed.
            model.AddTask("   ");
            Assert.Empty(model.Tasks);
            model.AddTask("  Task  ");
            Assert.Equal("Task", model.Tasks[0].Name);

            model.StartStopWorkday();
            model.SelectTask(model.Tasks[0].Id);
            model.ToggleSelectedTaskStatus();
            Assert.Equal("closed", model.SelectedTask!.Status);
            // A closed task refuses to start, so the state stays WorkdayActive.
            model.StartStopTask();
            Assert.Equal(AppState.WorkdayActive, model.CurrentState);

            model.ToggleSelectedTaskStatus();
            Assert.Equal("open", model.Tasks[0].Status);
        }
    }
}
