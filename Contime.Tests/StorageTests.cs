/*
 * Tests DataAccess directly on new temporary SQLite files, covering task listing, workday reuse,
 * time records, totals, saved context notes and CSV export. NewDatabase is shared by the model and
 * controller tests. A record opened by StartTaskTime counts toward elapsed time, totals and export
 * only after EndTaskTime closes it. Running InitializeDatabase again on an existing file keeps its
 * rows.
 */
using System;
using System.IO;
using System.Threading;
using Contime.data;
using Xunit;

namespace Contime.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// A DataAccess on a new temporary file, initialized as Program does.
        /// </summary>
        internal static DataAccess NewDatabase(string? path = null)
        {
            // A Guid makes each default file unique, so tests share no data; passing a path lets a
            // test reopen the same file.
            var dataAccess = new DataAccess(path ?? Path.Combine(Path.GetTempPath(), $"contime-{Guid.NewGuid()}.db"));
            dataAccess.InitializeDatabase();
            return dataAccess;
        }

        [Fact]
        public void TasksCarryStatusAndOnlyFinishedTime()
        {
            var db = NewDatabase();
            db.AddTask("Write report");
            db.AddTask("Review");
            var workday = db.GetOrCreateWorkday(DateTime.Today);
            // A second call for the same date returns the existing workday instead of creating
            // another.
            Assert.Equal(workday, db.GetOrCreateWorkday(DateTime.Today));

            var report = db.GetAllTasks()[0];
            var record = db.StartTaskTime(report.Id, workday);
            Thread.Sleep(50);
            db.EndTaskTime(record);
            // This record is left open, so the second task's time stays zero and export finds one
            // line.
            db.StartTaskTime(db.GetAllTasks()[1].Id, workday);

            var tasks = db.GetAllTasks();
            Assert.Equal(new[] { "Write report", "Review" }, tasks.ConvertAll(t => t.Name));
            Assert.All(tasks, t => Assert.Equal("open", t.Status));
            Assert.True(tasks[0].ElapsedTime >= TimeSpan.FromMilliseconds(40));
            Assert.Equal(TimeSpan.Zero, tasks[1].ElapsedTime);
            Assert.Single(db.GetAllTimeEntriesForExport());

            db.UpdateTaskStatus(report.Id, "closed", true);
            Assert.Equal("closed", db.GetAllTasks()[0].Status);
            db.UpdateTaskStatus(report.Id, "open", false);
            Assert.Equal("open", db.GetAllTasks()[0].Status);
        }

        [Fact]
        public void TotalsCountFinishedRecordsOfTheDateAndWeek()
        {
            var db = NewDatabase();
            db.AddTask("Task");
            var record = db.StartTaskTime(db.GetAllTasks()[0].Id, db.GetOrCreateWorkday(DateTime.Today));
            Thread.Sleep(50);
            // A record that is still running adds nothing to the day total.
            Assert.Equal(TimeSpan.Zero, db.GetTotalTimeForDate(DateTime.Today));
            db.EndTaskTime(record);

            var day = db.GetTotalTimeForDate(DateTime.Today);
            Assert.True(day >= TimeSpan.FromMilliseconds(40));
            // Today's record is the only one, and today is in the current week, so both totals
            // match.
            Assert.Equal(day, db.GetTotalTimeForCurrentWeek());
            Assert.Equal(TimeSpan.Zero, db.GetTotalTimeForDate(DateTime.Today.AddDays(-7)));
        }

        [Fact]
        public void LatestContextWinsAndDataSurvivesInitialization()
        {
            var path = Path.Combine(Path.GetTempPath(), $"contime-{Guid.NewGuid()}.db");
            var db = NewDatabase(path);
            db.AddTask("Task");
            var id = db.GetAllTasks()[0].Id;
            db.SaveContext(id, "first");
            db.SaveContext(id, "second");

            // Initializing the same file again keeps the task and its saved contexts.
            var again = NewDatabase(path);
            Assert.Equal("Task", again.GetAllTasks()[0].Name);
            Assert.Equal("second", again.GetLatestContext(id));
            // An id with no saved context yields an empty string rather than null.
            Assert.Equal("", again.GetLatestContext(id + 1));
        }

        [Fact]
        public void ExportWritesOneQuotedLinePerFinishedRecord()
        {
            var db = NewDatabase();
            db.AddTask("Plan, \"draft\"");
            // Ended immediately, so the duration is written as 00:00:00.
            db.EndTaskTime(db.StartTaskTime(db.GetAllTasks()[0].Id, db.GetOrCreateWorkday(DateTime.Today)));
            var file = Path.GetTempFileName();

            new ExcelExporter(db).Export(file);

            var lines = File.ReadAllLines(file);
            Assert.Equal("Date,Task,Duration", lines[0]);
            // The task name holds a comma and quotes, so the field is wrapped in quotes and each
            // inner quote is doubled; the date is written as yyyy-MM-dd.
            Assert.Equal($"{DateTime.Today:yyyy-MM-dd},\"Plan, \"\"draft\"\"\",00:00:00", lines[1]);
            // One header line plus one line for the single closed record.
            Assert.Equal(2, lines.Length);
        }
    }
}
