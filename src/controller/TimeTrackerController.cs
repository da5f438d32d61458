using System;
using System.Windows.Forms;
using Contime.data;
using Contime.model;
using Contime.view;

namespace Contime.controller
{
    /// <summary>
    /// Joins a MainForm to the model: window events call the model, model events redraw the window.
    /// </summary>
    public class TimeTrackerController
    {
        private readonly TimeTrackerModel model;
        private readonly MainForm view;

        public TimeTrackerController(TimeTrackerModel model, MainForm view)
        {
            this.model = model;
            this.view = view;

            view.WorkdayStartStopClicked += model.StartStopWorkday;
            view.TaskStartStopClicked += model.StartStopTask;
            view.GoOutOfContextClicked += model.SwitchContext;
            view.ToggleTaskStatusClicked += model.ToggleSelectedTaskStatus;
            view.AddTaskClicked += () => model.AddTask(view.NewTaskName);
            // The model redraws the list, so it runs after the list has finished its own selection
            // change: under Mono, rebuilding the list inside SelectedIndexChanged breaks the click.
            view.TaskSelected += id => view.BeginInvoke(new Action(() => model.SelectTask(id)));
            view.SaveContextClicked += SaveContext;
            view.ExportClicked += Export;

            model.MajorStateChanged += () => view.UpdateView(model);
            // Timer ticks come on a pool thread; the window is redrawn on its own thread.
            model.StateChanged += () =>
            {
                if (view.IsHandleCreated)
                    view.BeginInvoke(new Action(() => view.UpdateTimersAndState(model)));
            };

            view.UpdateView(model);
        }

        private void SaveContext()
        {
            model.OutOfContextReason = view.ContextText;
            if (model.SelectedTask != null)
                model.DataAccess.SaveContext(model.SelectedTask.Id, view.ContextText);
        }

        private void Export()
        {
            using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "contime.csv" };
            if (dialog.ShowDialog(view) != DialogResult.OK)
                return;
            new ExcelExporter(model.DataAccess).Export(dialog.FileName);
            view.ShowNotification("Export", $"Time entries written to {dialog.FileName}");
        }
    }
}
