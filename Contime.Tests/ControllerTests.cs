/*
 * Drives a real MainForm, wired by TimeTrackerController to a model over a new temporary SQLite
 * file, by clicking buttons and filling fields found through their captions. It then checks the
 * stored record, the list row and the model state. Next it rewrites every stored end time with raw
 * SQL and adds a second task so the window redraws. That second part checks that totals longer
 * than a day are still shown in hours.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Contime.controller;
using Contime.model;
using Contime.view;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Contime.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Searches depth first: the first control of type T with exactly this Text wins, and any
        /// other control is searched through its own children, so an empty text finds unlabeled
        /// controls such as text boxes and the list view.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                var match = control is T found && control.Text == text ? found : Find<T>(control, text);
                if (match != null)
                    return match;
            }
            // Nothing found gives null, and the ! only silences the nullable warning, so a changed
            // caption shows up as a NullReferenceException in the test.
            return null!;
        }

        [Fact]
        public void WindowRunsATaskThroughTheModel()
        {
            var path = Path.Combine(Path.GetTempPath(), $"contime-{Guid.NewGuid()}.db");
            var db = StorageTests.NewDatabase(path);
            var model = new TimeTrackerModel(db);
            using var form = new MainForm();
            new TimeTrackerController(model, form);
            form.Show();
            // Lets the shown form process its pending messages, so its handle exists before the
            // first click; the controller's timer callback skips redrawing until then.
            Application.DoEvents();

            Find<Button>(form, "Start Workday").PerformClick();
            Find<TextBox>(Find<GroupBox>(form, "Create Task"), "").Text = "Write tests";
            Find<Button>(form, "Add Task").PerformClick();
            var list = Find<ListView>(form, "");
            // Selecting raises TaskSelected, which the controller defers with BeginInvoke, and the
            // DoEvents below runs that deferred SelectTask before Start Task is clicked.
            list.Items[0].Selected = true;
            Application.DoEvents();
            Find<Button>(form, "Start Task").PerformClick();
            // Waits just over a second so the closed record holds at least one whole second.
            Thread.Sleep(1100);
            Find<Button>(form, "Stop Task").PerformClick();
            Application.DoEvents();

            Assert.True(db.GetAllTasks()[0].ElapsedTime.TotalSeconds >= 1);
            Assert.Equal("Write tests", list.Items[0].Text);
            Assert.StartsWith("00:00:01", list.Items[0].SubItems[1].Text);
            Assert.Equal(TimeTrackerModel.AppState.WorkdayActive, model.CurrentState);

            // Totals past a day keep their whole hours.
            using (var connection = new SqliteConnection($"Data Source={path}"))
            {
                connection.Open();
                // Sets every record's EndTime to its StartTime plus 40 hours, keeping the same
                // text format with fractional seconds.
                new SqliteCommand("UPDATE TaskTimes SET EndTime = strftime('%Y-%m-%d %H:%M:%f', StartTime, '+40 hours')", connection).ExecuteNonQuery();
            }
            Find<TextBox>(Find<GroupBox>(form, "Create Task"), "").Text = "Review";
            Find<Button>(form, "Add Task").PerformClick();
            // 40 hours must read "40:00:00", not a day plus "16:00:00".
            Assert.Equal("40:00:00", list.Items[0].SubItems[1].Text);
            Assert.NotNull(Find<Label>(form, "This Week: 40:00:00"));
        }
    }
}
