/*
 * Fixed-size dark window that shows a TimeTrackerModel and turns user actions into parameterless
 * events, plus TaskSelected with a task id. InitializeComponent places every control at an
 * absolute position and wires the clicks to those events. UpdateView is the full redraw: it
 * rebuilds the task list, then the day and week totals, then runs UpdateTimersAndState.
 * UpdateTimersAndState can also run alone as the lighter refresh. The list's selection handler is
 * detached during each rebuild, and the context box is shown only in the OutOfContext state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Contime.model;

namespace Contime.view
{
    public class MainForm : Form
    {
        private Label lblStatus;
        private Label lblWorkdayTimer;
        private Label lblTaskTimer;
        private Label lblSelectedTaskHeader;
        private Label lblSelectedTask;
        private Label lblSelectedTaskTotalTime;
        private Button btnWorkdayStartStop;
        private Button btnTaskStartStop;
        private Button btnGoOutOfContext;
        private Button btnToggleTaskStatus;
        private GroupBox grpCreateTask;
        private TextBox txtNewTask;
        private Button btnAddTask;
        private ListView lstTasks;
        private TextBox txtContext;
        private Button btnSaveContext;
        private GroupBox grpSummary;
        private Label lblDayTotal;
        private Label lblWeekTotal;
        private Button btnExport;
        private NotifyIcon notifyIcon;

        /// <summary>
        /// Every event is raised with ?.Invoke, so a click with no subscriber does nothing.
        /// </summary>
        public event Action WorkdayStartStopClicked;
        public event Action TaskStartStopClicked;
        public event Action GoOutOfContextClicked;
        public event Action ToggleTaskStatusClicked;
        public event Action AddTaskClicked;
        public event Action<long> TaskSelected;
        public event Action SaveContextClicked;
        public event Action ExportClicked;

        /// <summary>
        /// The add button clears this box right after AddTaskClicked returns, so handlers must read
        /// NewTaskName during the event.
        /// </summary>
        public string NewTaskName => txtNewTask.Text;
        public string ContextText { get => txtContext.Text; set => txtContext.Text = value; }

        /// <summary>
        /// The container owns the tray icon created in InitializeComponent, and Dispose releases it
        /// through this field.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Layout resumes only after all three steps have run, so the rebuilt list and the labels
        /// are laid out together.
        /// </summary>
        public void UpdateView(TimeTrackerModel model)
        {
            // Layout is suspended so the list, totals and timers repaint once rather than per
            // control change.
            this.SuspendLayout();
            UpdateTaskList(model);
            UpdateSummaryStats(model);
            UpdateTimersAndState(model);
            this.ResumeLayout();
        }

        /// <summary>
        /// Does not touch the task list or the day and week totals; it sets timers, status, the
        /// selected-task label, button states and context visibility.
        /// </summary>
        public void UpdateTimersAndState(TimeTrackerModel model)
        {
            // The "hh" format shows only the hours part below a day; the task total, which can
            // pass a day, counts whole hours.
            lblWorkdayTimer.Text = model.WorkdayTime.ToString(@"hh\:mm\:ss");
            lblTaskTimer.Text = model.ActiveTaskTime.ToString(@"hh\:mm\:ss");
            lblSelectedTaskTotalTime.Text = WholeHours(model.SelectedTaskTotalTime);
            lblStatus.Text = GetStatusText(model.CurrentState);
            lblStatus.ForeColor = GetStatusColor(model.CurrentState);
            
            // With no selection the label shows "None".
            lblSelectedTask.Text = model.SelectedTask?.Name ?? "None";
            
            btnWorkdayStartStop.Text = model.CurrentState == TimeTrackerModel.AppState.Idle ? "Start Workday" : "Stop Workday";
            // Blue while idle, when the button starts a workday; red in every other state, when it
            // stops one.
            btnWorkdayStartStop.BackColor = model.CurrentState == TimeTrackerModel.AppState.Idle ? Color.FromArgb(0, 122, 204) : Color.FromArgb(192, 0, 0);
            
            // Enabled in every state but Idle, including OutOfContext, where the same button reads
            // "Return to Work".
            btnGoOutOfContext.Enabled = model.CurrentState != TimeTrackerModel.AppState.Idle;
            btnGoOutOfContext.Text = model.CurrentState == TimeTrackerModel.AppState.OutOfContext ? "Return to Work" : "Go Out of Context";

            // Button Enablement
            bool isTaskSelected = model.SelectedTask != null;
            // The short-circuit keeps Status from being read when no task is selected.
            bool isTaskOpen = isTaskSelected && model.SelectedTask.Status == "open";

            // Requires exactly WorkdayActive, so in OutOfContext with an open task selected,
            // canStartTask is false and the button is disabled.
            bool canStartTask = model.CurrentState == TimeTrackerModel.AppState.WorkdayActive && isTaskOpen;
            // Enabled when a task can be started or when a running task needs a way to stop;
            // status text "open" is matched exactly.
            btnTaskStartStop.Enabled = canStartTask || model.CurrentState == TimeTrackerModel.AppState.TaskActive;
            
            btnTaskStartStop.Text = model.CurrentState == TimeTrackerModel.AppState.TaskActive ? "Stop Task" : "Start Task";
            btnTaskStartStop.BackColor = model.CurrentState == TimeTrackerModel.AppState.TaskActive ? Color.FromArgb(220, 53, 69) : Color.FromArgb(40, 167, 69);

            // A task's status cannot change while its timer runs.
            btnToggleTaskStatus.Enabled = model.SelectedTask != null && model.CurrentState != TimeTrackerModel.AppState.TaskActive;
            // Any status other than "open", and no selection at all, gives "Re-open Task".
            btnToggleTaskStatus.Text = model.SelectedTask?.Status == "open" ? "Mark as Finished" : "Re-open Task";
            
            // Task Selection: Disable selection of other tasks while a task is running
            lstTasks.Enabled = model.CurrentState != TimeTrackerModel.AppState.TaskActive;
            
            // While this is false the context box is hidden, so the next switch into OutOfContext
            // copies in a fresh reason.
            bool isOOC = model.CurrentState == TimeTrackerModel.AppState.OutOfContext;
            
            // The reason is copied into the box only when it is shown on entering out of context,
            // so typing survives the refreshes.
            if (isOOC && !txtContext.Visible)
                ContextText = model.OutOfContextReason; 
            // Show context textbox when Out of Context
            txtContext.Visible = isOOC;
            btnSaveContext.Visible = isOOC;
        }

        /// <summary>
        /// Runs only from UpdateView, so these totals change only on a full redraw.
        /// </summary>
        private void UpdateSummaryStats(TimeTrackerModel model)
        {
            // Escaped colons let the TimeSpan custom format work inside the interpolated string;
            // the week counts whole hours, so 40 hours shows as 40:00:00.
            lblDayTotal.Text = $"Today: {model.DayTotal:hh\\:mm\\:ss}";
            lblWeekTotal.Text = $"This Week: {WholeHours(model.WeekTotal)}";
        }

        private void LstTasks_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With MultiSelect off there is at most one selected item; no selection is reported as
            // -1.
            if (lstTasks.SelectedItems.Count > 0)
                TaskSelected?.Invoke((long)lstTasks.SelectedItems[0].Tag);
            else
                TaskSelected?.Invoke(-1);
        }

        private void LstTasks_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // With MultiSelect off this equals having any selection; a double-click with nothing
            // selected shows no dialog.
            if (lstTasks.SelectedItems.Count == 1)
            {
                var item = lstTasks.SelectedItems[0];
                // Reads the shown cell texts, so the dialog reflects the last refresh, not live
                // model values.
                string taskName = item.SubItems[0].Text;
                string taskTime = item.SubItems[1].Text;
                string taskStatus = item.SubItems[2].Text;
                
                string message = $"Task: {taskName}\nTotal Time: {taskTime}\nStatus: {taskStatus}";
                MessageBox.Show(message, "Task Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void UpdateTaskList(TimeTrackerModel model)
        {
            // Clearing and re-adding items would fire SelectedIndexChanged and send
            // TaskSelected(-1) or a re-selection back to the controller; the handler is detached
            // until the list is rebuilt.
            lstTasks.SelectedIndexChanged -= LstTasks_SelectedIndexChanged;
            // Read before Clear; when nothing is selected it is null, and the comparison below is
            // false for every task.
            long? selectedId = model.SelectedTask?.Id;
            lstTasks.Items.Clear();

            foreach (var task in model.Tasks)
            {
                var item = new ListViewItem(new[] { 
                    task.Name, 
                    WholeHours(task.ElapsedTime), 
                    task.Status 
                });
                item.Tag = task.Id;
                // Only "closed" tasks are greyed; any other status shows white.
                item.ForeColor = task.Status == "closed" ? Color.Gray : Color.White;
                lstTasks.Items.Add(item);
                // Re-selects the previously selected task by Id, since the rebuilt items are new
                // objects.
                if (task.Id == selectedId)
                {
                   item.Selected = true;
                }
            }
            // Reattached only after the loop, so restoring the selection raises no TaskSelected.
            lstTasks.SelectedIndexChanged += LstTasks_SelectedIndexChanged;
        }

        // Totals that can pass a day count whole hours, so 26 hours shows as 26:00:00.
        private static string WholeHours(TimeSpan time) => $"{(int)time.TotalHours:00}:{time:mm\\:ss}";

        /// <summary>
        /// The default arm covers any enum value outside the four named states.
        /// </summary>
        private string GetStatusText(TimeTrackerModel.AppState state) => state switch
        {
            TimeTrackerModel.AppState.Idle => "Idle",
            TimeTrackerModel.AppState.WorkdayActive => "Workday Active",
            TimeTrackerModel.AppState.TaskActive => "Task in Progress",
            TimeTrackerModel.AppState.OutOfContext => "Out of Context",
            _ => "Unknown"
        };

        private Color GetStatusColor(TimeTrackerModel.AppState state) => state switch
        {
            TimeTrackerModel.AppState.Idle => Color.White,
            TimeTrackerModel.AppState.WorkdayActive => Color.LightSkyBlue,
            TimeTrackerModel.AppState.TaskActive => Color.LightGreen,
            TimeTrackerModel.AppState.OutOfContext => Color.Orange,
            _ => Color.White
        };

        /// <summary>
        /// Title and text are stored on the icon before the balloon is requested, so each call
        /// shows its own pair.
        /// </summary>
        public void ShowNotification(string title, string message)
        {
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = message;
            // The balloon is requested for 3000 ms; Windows may show it for a different length of
            // time.
            notifyIcon.ShowBalloonTip(3000);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            ExportClicked?.Invoke();
        }

        /// <summary>
        /// Disposing the container also disposes the tray icon, which was created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The border is FixedSingle and maximizing is off, so these absolute positions are never
        /// recomputed. Clearing the new-task box after AddTaskClicked raises TextChanged, which
        /// disables the add button until non-whitespace text is typed.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.SuspendLayout();
            this.Text = "Contime - Your Contextual Timer";
            this.Size = new Size(550, 700);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(45, 45, 48);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);

            // Status Label
            var lblStatusHeader = new Label { Text = "Current Status", Location = new Point(20, 20), AutoSize = true };
            this.Controls.Add(lblStatusHeader);
            
            lblStatus = new Label { Text = "Idle", Location = new Point(20, 45), AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
            this.Controls.Add(lblStatus);

            // Workday Timer
            var lblWorkday = new Label { Text = "Workday Timer", Location = new Point(20, 90), AutoSize = true };
            this.Controls.Add(lblWorkday);
            
            lblWorkdayTimer = new Label { Text = "00:00:00", Location = new Point(20, 115), AutoSize = true, Font = new Font("Consolas", 18F, FontStyle.Bold) };
            this.Controls.Add(lblWorkdayTimer);
            btnWorkdayStartStop = new Button { Text = "Start Workday", Location = new Point(20, 160), Size = new Size(240, 30), BackColor = Color.FromArgb(0, 122, 204), FlatStyle = FlatStyle.Flat };
            btnWorkdayStartStop.FlatAppearance.BorderSize = 0;
            btnWorkdayStartStop.Click += (s, e) => WorkdayStartStopClicked?.Invoke();
            this.Controls.Add(btnWorkdayStartStop);

            btnGoOutOfContext = new Button { Text = "Go Out of Context", Location = new Point(20, 200), Size = new Size(240, 30), BackColor = Color.FromArgb(80, 80, 80), FlatStyle = FlatStyle.Flat, Enabled = false };
            btnGoOutOfContext.FlatAppearance.BorderSize = 0;
            btnGoOutOfContext.Click += (s, e) => GoOutOfContextClicked?.Invoke();
            this.Controls.Add(btnGoOutOfContext);

            // Active Task
            lblSelectedTaskHeader = new Label { Text = "Selected Task", Location = new Point(280, 20), AutoSize = true };
            this.Controls.Add(lblSelectedTaskHeader);
            lblSelectedTask = new Label { Text = "None", Location = new Point(280, 45), Size = new Size(240, 20), Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.LightSkyBlue };
            this.Controls.Add(lblSelectedTask);

            var lblTaskTimerHeader = new Label { Text = "Task Timer", Location = new Point(280, 90), AutoSize = true };
            this.Controls.Add(lblTaskTimerHeader);
            
            lblTaskTimer = new Label { Text = "00:00:00", Location = new Point(280, 115), AutoSize = true, Font = new Font("Consolas", 18F, FontStyle.Bold) };
            this.Controls.Add(lblTaskTimer);

            var lblTotalHeader = new Label { Text = "Total Task Time", Location = new Point(280, 145), AutoSize = true, Font = new Font("Segoe UI", 8F) };
            this.Controls.Add(lblTotalHeader);
            lblSelectedTaskTotalTime = new Label { Text = "00:00:00", Location = new Point(400, 145), AutoSize = true, Font = new Font("Consolas", 10F) };
            this.Controls.Add(lblSelectedTaskTotalTime);

            btnTaskStartStop = new Button { Text = "Start Task", Location = new Point(280, 160), Size = new Size(240, 30), BackColor = Color.FromArgb(40, 167, 69), FlatStyle = FlatStyle.Flat, Enabled = false };
            btnTaskStartStop.FlatAppearance.BorderSize = 0;
            btnTaskStartStop.Click += (s, e) => TaskStartStopClicked?.Invoke();
            this.Controls.Add(btnTaskStartStop);

            btnToggleTaskStatus = new Button { Text = "Mark as Finished", Location = new Point(280, 200), Size = new Size(240, 30), BackColor = Color.FromArgb(80, 80, 80), FlatStyle = FlatStyle.Flat, Enabled = false };
            btnToggleTaskStatus.FlatAppearance.BorderSize = 0;
            btnToggleTaskStatus.Click += (s, e) => ToggleTaskStatusClicked?.Invoke();
            this.Controls.Add(btnToggleTaskStatus);

            // Task List
            lstTasks = new ListView { Location = new Point(20, 245), Size = new Size(500, 200), View = View.Details, BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false, HideSelection = false };
            lstTasks.Columns.Add("Task", 240);
            lstTasks.Columns.Add("Total Time", 120);
            lstTasks.Columns.Add("Status", 120);
            lstTasks.SelectedIndexChanged += LstTasks_SelectedIndexChanged;
            lstTasks.MouseDoubleClick += LstTasks_MouseDoubleClick;
            this.Controls.Add(lstTasks);

            // Create Task
            grpCreateTask = new GroupBox { Text = "Create Task", Location = new Point(20, 455), Size = new Size(500, 70), ForeColor = Color.White };
            this.Controls.Add(grpCreateTask);
            txtNewTask = new TextBox { Location = new Point(15, 30), Size = new Size(350, 25) };
            txtNewTask.TextChanged += (s, e) => btnAddTask.Enabled = !string.IsNullOrWhiteSpace(txtNewTask.Text);
            grpCreateTask.Controls.Add(txtNewTask);
            btnAddTask = new Button { Text = "Add Task", Location = new Point(375, 29), Size = new Size(110, 27), BackColor = Color.FromArgb(80, 80, 80), FlatStyle = FlatStyle.Flat };
            btnAddTask.FlatAppearance.BorderSize = 0;
            btnAddTask.Click += (s, e) => {
                AddTaskClicked?.Invoke();
                txtNewTask.Clear();
            };
            grpCreateTask.Controls.Add(btnAddTask);

            // Summary
            grpSummary = new GroupBox { Text = "Summary", Location = new Point(20, 535), Size = new Size(500, 110), ForeColor = Color.White };
            this.Controls.Add(grpSummary);
            
            lblDayTotal = new Label { Text = "Today: 00:00:00", Location = new Point(15, 30), AutoSize = true, Font = new Font("Segoe UI", 10F) };
            grpSummary.Controls.Add(lblDayTotal);
            lblWeekTotal = new Label { Text = "This Week: 00:00:00", Location = new Point(15, 60), AutoSize = true, Font = new Font("Segoe UI", 10F) };
            grpSummary.Controls.Add(lblWeekTotal);

            btnExport = new Button { Text = "Export to Excel", Location = new Point(320, 40), Size = new Size(165, 40), BackColor = Color.FromArgb(10, 100, 10), FlatStyle = FlatStyle.Flat };
            btnExport.FlatAppearance.BorderSize = 0;
            btnExport.Click += BtnExport_Click;
            grpSummary.Controls.Add(btnExport);

            // Conditional Context
            txtContext = new TextBox { Location = new Point(20, 650), Size = new Size(390, 25), Visible = false };
            this.Controls.Add(txtContext);
            btnSaveContext = new Button { Text = "Save Context", Location = new Point(420, 649), Size = new Size(100, 27), BackColor = Color.FromArgb(80, 80, 80), FlatStyle = FlatStyle.Flat, Visible = false };
            btnSaveContext.FlatAppearance.BorderSize = 0;
            btnSaveContext.Click += (s, e) => SaveContextClicked?.Invoke();
            this.Controls.Add(btnSaveContext);

            // Tray
            notifyIcon = new NotifyIcon(components) { Icon = (Icon)resources.GetObject("$this.Icon"), Text = "Contime", Visible = true };

            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
