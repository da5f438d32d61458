/*
 * Builds the main window of a time tracker. It has a workday toolbar, a task entry row, a task
 * list, a detail panel for the selected task and a bottom panel of task buttons, totals and
 * timers. The form holds no tracking logic. Each click and list selection is forwarded as an event
 * for an outside handler, and state comes back only through UpdateView and UpdateTimersAndState,
 * which read a TimeTrackerModel. Controls are created once in the constructor and placed by
 * absolute coordinates in ArrangeLayout, which reruns on resize. A tray icon shows balloon
 * notifications and restores the window on double-click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Contime.model;

namespace Contime.view
{
    public class MainForm : Form
    {
        // --- Top Section ---
        private ToolStrip topToolStrip = null!;
        /// <summary>
        /// Its caption switches between "Start Workday" and "Stop Workday" in UpdateView, depending
        /// on whether the model state is Idle.
        /// </summary>
        private ToolStripButton workdayButton = null!;

        // --- UI Components ---
        private TextBox taskInput = null!;
        private Button addButton = null!;
        private ListView taskList = null!;
        private Panel taskDisplayPanel = null!;
        private Label taskTitleLabel = null!;
        private ToolStripButton toggleStatusButton = null!;
        private Label taskMetricsLabel = null!;
        private TextBox contextText = null!;
        private Button startStopButton = null!;
        private Button outOfContextButton = null!;
        private Button saveContextButton = null!;
        /// <summary>
        /// This timer label and the task and idle timer labels below it are hidden while the model
        /// is Idle, and their text is rewritten on every UpdateTimersAndState call.
        /// </summary>
        private Label workdayTimerLabel = null!;
        private Label taskTimerLabel = null!;
        private Label idleTimerLabel = null!;
        private Label taskTotalLabel = null!;
        private Label dayTotalLabel = null!;
        private Label weekTotalLabel = null!;
        private MenuStrip menuStrip = null!;
        private ToolStripMenuItem fileMenu = null!;
        private ToolStripMenuItem exportMenuItem = null!;
        private NotifyIcon trayIcon = null!;

        // --- Events ---
        public event Action? WorkdayStartStopClicked;
        /// <summary>
        /// Each event is raised with a null-conditional invoke, so a click with no subscriber does
        /// nothing.
        /// </summary>
        public event Action? TaskStartStopClicked;
        public event Action? GoOutOfContextClicked;
        public event Action? ToggleTaskStatusClicked;
        public event Action? AddTaskClicked;
        /// <summary>
        /// Carries the task id stored in the selected ListViewItem's Tag, which UpdateView sets
        /// from the task's Id.
        /// </summary>
        public event Action<long>? TaskSelected;
        public event Action? SaveContextClicked;
        public event Action? ExportClicked;

        /// <summary>
        /// Returns the input box text exactly as typed; the form neither trims nor clears it.
        /// </summary>
        public string NewTaskName => this.taskInput.Text;
        /// <summary>
        /// Setting this replaces the box contents directly, unlike UpdateView, which only reloads
        /// context when the selected task id changes.
        /// </summary>
        public string ContextText
        {
            get => this.contextText.Text;
            set => this.contextText.Text = value;
        }

        /// <summary>
        /// Components must be created before any ArrangeLayout call, because the layout
        /// dereferences every control field.
        /// </summary>
        public MainForm()
        {
            this.Text = "Contime";
            this.Size = new Size(500, 700);
            this.MinimumSize = new Size(400, 300);
            this.InitializeComponents();
            this.InitializeMenu();
            this.InitializeTrayIcon();

            this.SizeChanged += (sender, args) => this.ArrangeLayout();
            // This layout pass runs after the menu strip exists and finds the bottom panel by its
            // Name, since the panel is not kept in a field.
            this.ArrangeLayout();
        }

        private void InitializeComponents()
        {
            // --- Top Tool Strip ---
            this.topToolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System
            };
            this.workdayButton = new ToolStripButton
            {
                Text = "Start Workday",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 10, FontStyle.Bold),
                Alignment = ToolStripItemAlignment.Right
            };
            this.topToolStrip.Items.Add(this.workdayButton);
            this.Controls.Add(this.topToolStrip);

            // --- Task Input and List ---
            this.taskInput = new TextBox();
            this.addButton = new Button { Text = "+" };
            this.taskList = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                Scrollable = true,
                MultiSelect = false
            };
            // The column order matches the subitems UpdateView adds: task name, whole-hours
            // elapsed time, then status.
            this.taskList.Columns.Add("Task");
            this.taskList.Columns.Add("Time");
            this.taskList.Columns.Add("Status");

            this.Controls.Add(this.taskInput);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.taskList);

            // --- Task Display Panel (List/Kanban Column) ---
            this.taskDisplayPanel = new Panel { BorderStyle = BorderStyle.FixedSingle, BackColor = SystemColors.ControlLight };
            // AutoSize is off so ArrangeLayout can set the width to the panel width minus margins.
            this.taskTitleLabel = new Label { AutoSize = false, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12, FontStyle.Bold), Text = "No Task Selected" };
            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System };
            this.toggleStatusButton = new ToolStripButton { Text = "Toggle Status", DisplayStyle = ToolStripItemDisplayStyle.Text };
            toolbar.Items.Add(this.toggleStatusButton);
            this.taskMetricsLabel = new Label { AutoSize = false };
            this.contextText = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12) };
            this.taskDisplayPanel.Controls.Add(this.taskTitleLabel);
            this.taskDisplayPanel.Controls.Add(toolbar);
            this.taskDisplayPanel.Controls.Add(this.taskMetricsLabel);
            this.taskDisplayPanel.Controls.Add(this.contextText);
            this.Controls.Add(this.taskDisplayPanel);

            // --- Bottom Control Panel ---
            var bottomPanel = new Panel { Name = "bottomPanel", AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(10) };
            // These buttons and labels are placed inside bottomPanel by ArrangeLayout, using
            // coordinates relative to that panel.
            this.startStopButton = new Button { Text = "Start Task" };
            this.outOfContextButton = new Button { Text = "Out of Context" };
            this.saveContextButton = new Button { Text = "Save Context" };
            this.workdayTimerLabel = new Label { Text = "Workday: 00:00:00", AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12, FontStyle.Bold) };
            this.taskTimerLabel = new Label { Text = "Task: 00:00:00", AutoSize = true };
            this.idleTimerLabel = new Label { Text = "Idle: 00:00:00", AutoSize = true };
            this.taskTotalLabel = new Label { AutoSize = true };
            this.dayTotalLabel = new Label { AutoSize = true };
            this.weekTotalLabel = new Label { AutoSize = true };
            // The AddRange order has no effect on placement; ArrangeLayout sets every location
            // explicitly.
            bottomPanel.Controls.AddRange(new Control[] {
                this.startStopButton, this.outOfContextButton, this.saveContextButton,
                this.taskTotalLabel, this.dayTotalLabel, this.weekTotalLabel,
                this.workdayTimerLabel, this.taskTimerLabel, this.idleTimerLabel
            });
            this.Controls.Add(bottomPanel);

            // --- Wire up events ---
            this.workdayButton.Click += (sender, args) => this.WorkdayStartStopClicked?.Invoke();
            this.addButton.Click += (sender, args) => this.AddTaskClicked?.Invoke();
            // This also fires when the selection is cleared, for example by Items.Clear in
            // UpdateView, and the count check ignores those empty states. Restoring the selection
            // in UpdateView can fire it again, so handlers may receive the same id repeatedly.
            this.taskList.SelectedIndexChanged += (sender, args) => {
                if (this.taskList.SelectedItems.Count > 0)
                {
                    // The Tag holds a boxed long, and the unboxing cast needs exactly that type.
                    var taskId = (long)this.taskList.SelectedItems[0].Tag!;
                    this.TaskSelected?.Invoke(taskId);
                }
            };
            this.startStopButton.Click += (sender, args) => this.TaskStartStopClicked?.Invoke();
            this.outOfContextButton.Click += (sender, args) => this.GoOutOfContextClicked?.Invoke();
            this.saveContextButton.Click += (sender, args) => this.SaveContextClicked?.Invoke();
            this.toggleStatusButton.Click += (sender, args) => this.ToggleTaskStatusClicked?.Invoke();
            this.SizeChanged += (sender, args) => this.ArrangeLayout();

            // The panel is passed in directly because it is only a local here; later calls find it
            // by name.
            this.ArrangeLayout(bottomPanel);
        }

        /// <summary>
        /// Stacks the controls top-down in absolute coordinates with a 10-pixel gap. The list and
        /// the detail panel share the height left above the bottom panel. For example, with a
        /// client height of 660, a list top of 60 and a bottom panel 200 high, availableHeight is
        /// 390. The list then gets 130 and the detail panel gets 390 − 130 − 20 = 240.
        /// </summary>
        private void ArrangeLayout(Panel? bottomPanel = null)
        {
            int padding = 10;
            
            // Layout controls from the bottom up so they don't overlap
            bottomPanel ??= (Panel)Controls.Find("bottomPanel", true)[0] ?? new Panel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(padding) };
            
            // Ensure bottom panel is docked to bottom
            bottomPanel.Dock = DockStyle.Bottom;

            // Now, layout the top controls
            this.topToolStrip.Location = new Point(0, 0);
            this.topToolStrip.Width = this.ClientSize.Width;

            // Verticle Stack
            this.taskInput.Location = new Point(padding, this.topToolStrip.Bottom + padding);
            // Three paddings cover the left margin, the gap before the add button and the right
            // margin. For example, a client width of 484 and a button width of 75 give 484 − 75 −
            // 30 = 379.
            this.taskInput.Width = this.ClientSize.Width - this.addButton.Width - (padding * 3);

            this.addButton.Location = new Point(this.taskInput.Right + padding, this.taskInput.Top);

            this.taskList.Location = new Point(padding, this.taskInput.Bottom + padding);
            this.taskList.Width = this.ClientSize.Width - (padding * 2);
            // Calculate available height for task list and display panel
            // Leave space for the bottom panel
            int availableHeight = this.ClientSize.Height - this.taskList.Top - bottomPanel.Height - padding;
            // Integer division gives the list one third of the space, with the remainder going to
            // the detail panel below.
            this.taskList.Height = availableHeight / 3;

            // The task display panel now takes up the remaining space above the bottom panel.
            this.taskDisplayPanel.Location = new Point(padding, this.taskList.Bottom + padding);
            this.taskDisplayPanel.Width = this.taskList.Width;
            // The two paddings cover the gap under the list and the margin above the bottom panel.
            this.taskDisplayPanel.Height = availableHeight - this.taskList.Height - (padding * 2);

            // --- Layout Internals of taskDisplayPanel ---
            this.taskTitleLabel.Location = new Point(padding, padding);
            this.taskTitleLabel.Width = this.taskDisplayPanel.Width - (padding * 2);

            // The toolbar is not kept in a field, so it is reached through the owner of its
            // button.
            var toolbar = this.toggleStatusButton.Owner;
            toolbar.Location = new Point(padding, this.taskTitleLabel.Bottom + padding);

            this.taskMetricsLabel.Location = new Point(padding, toolbar.Bottom + padding);
            this.taskMetricsLabel.Width = this.taskDisplayPanel.Width - (padding * 2);

            this.contextText.Location = new Point(padding, this.taskMetricsLabel.Bottom + padding);
            this.contextText.Width = this.taskDisplayPanel.Width - (padding * 2);
            // The context box fills the rest of the detail panel. Its Top is relative to the
            // panel, so the height is measured inside it.
            this.contextText.Height = this.taskDisplayPanel.Height - this.contextText.Top - padding;
            
            // --- Layout Bottom Panel ---
            bottomPanel.Location = new Point(0, this.ClientSize.Height - bottomPanel.Height);
            // These coordinates are relative to bottomPanel. Because the panel auto-sizes, its
            // height follows the lowest label, and that height feeds availableHeight on the next
            // pass.
            this.startStopButton.Location = new Point(padding, padding);
            this.outOfContextButton.Location = new Point(this.startStopButton.Right + padding, padding);
            this.saveContextButton.Location = new Point(this.outOfContextButton.Right + padding, padding);

            this.taskTotalLabel.Location = new Point(padding, this.startStopButton.Bottom + padding);
            this.dayTotalLabel.Location = new Point(padding, this.taskTotalLabel.Bottom);
            this.weekTotalLabel.Location = new Point(padding, this.dayTotalLabel.Bottom);

            // A double gap separates the stored totals from the live timers.
            this.workdayTimerLabel.Location = new Point(padding, this.weekTotalLabel.Bottom + (padding * 2));
            this.taskTimerLabel.Location = new Point(padding, this.workdayTimerLabel.Bottom + padding);
            this.idleTimerLabel.Location = new Point(padding, this.taskTimerLabel.Bottom + padding);
        }

        private void InitializeMenu()
        {
            this.menuStrip = new MenuStrip();
            this.fileMenu = new ToolStripMenuItem("File");
            this.exportMenuItem = new ToolStripMenuItem("Export CSV...");
            this.exportMenuItem.Click += (object? s, EventArgs e) => this.ExportClicked?.Invoke();
            this.fileMenu.DropDownItems.Add(this.exportMenuItem);
            this.menuStrip.Items.Add(this.fileMenu);
            this.Controls.Add(this.menuStrip);
            // Assigning MainMenuStrip makes the form treat this strip as its menu bar.
            this.MainMenuStrip = this.menuStrip;
        }

        private void InitializeTrayIcon()
        {
            // The icon becomes visible as soon as the form is built and stays in the tray until
            // Dispose hides it.
            this.trayIcon = new NotifyIcon();
            this.trayIcon.Icon = SystemIcons.Application; // Default icon
            this.trayIcon.Text = "Contime";
            this.trayIcon.Visible = true;

            // Add double-click to restore
            this.trayIcon.DoubleClick += (s, e) => {
                // Show brings back a hidden window, and setting Normal also undoes a minimized
                // state.
                this.Show();
                this.WindowState = FormWindowState.Normal;
            };
        }

        public void ShowNotification(string title, string message)
        {
            // Balloon tips need a visible tray icon, so the call is skipped once the icon is
            // hidden.
            if (this.trayIcon.Visible)
            {
                // 3000 ms is the requested display time for the balloon.
                this.trayIcon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Does a full redraw: rebuilds the list, swaps the detail panel contents only when the
        /// selected id changes, sets button captions and visibility, and then refreshes the timers.
        /// </summary>
        public void UpdateView(TimeTrackerModel model)
        {
            // Update top menu states
            this.workdayButton.Text = model.CurrentState == TimeTrackerModel.AppState.Idle ? "Start Workday" : "Stop Workday";

            // Update list - preserve selection
            var selectedTaskId = model.SelectedTask?.Id;
            
            // BeginUpdate and EndUpdate suppress repainting while the whole list is rebuilt.
            this.taskList.BeginUpdate();
            // Clearing the list drops the selection, which is why the selected id was captured
            // first.
            this.taskList.Items.Clear();
            foreach (var task in model.Tasks)
            {
                var item = new ListViewItem(task.Name);
                // Task times use WholeHours, so a 26-hour task shows as 26:00:00 rather than
                // wrapping.
                item.SubItems.Add(WholeHours(task.ElapsedTime));
                item.SubItems.Add(task.Status);
                item.Tag = task.Id;
                this.taskList.Items.Add(item);
                
                // Restore selection if this is the selected task
                if (selectedTaskId.HasValue && task.Id == selectedTaskId.Value)
                {
                    item.Selected = true;
                }
            }
            this.taskList.EndUpdate();

            // Update detailed task view - only if the selected task actually changed
            var selectedTask = model.SelectedTask;
            // The title Tag caches the id currently shown. The title and context text are reloaded
            // only when that id changes, so unsaved context text survives the periodic redraws.
            if (selectedTask != null && !Equals(this.taskTitleLabel.Tag, selectedTask.Id))
            {
                this.taskTitleLabel.Text = selectedTask.Name;
                this.taskTitleLabel.Tag = selectedTask.Id;
                
                // Context is loaded from data access only here, on an id change, so later calls
                // leave typed but unsaved text in place.
                this.contextText.Text = model.DataAccess.GetLatestContext(selectedTask.Id);
                this.contextText.Visible = true;
            }
            else if (selectedTask == null && !Equals(this.taskTitleLabel.Tag, 0L))
            {
                // 0L marks "no task shown". The Tag starts as null and Equals(null, 0L) is false,
                // so the first call with no selection runs this reset once, and later calls skip
                // it.
                this.taskTitleLabel.Text = "No Task Selected";
                this.taskTitleLabel.Tag = 0L;
                this.taskMetricsLabel.Text = "";
                this.taskTotalLabel.Text = "Task Total: 00:00:00";
                this.contextText.Text = "";
                this.contextText.Visible = false;
                // The button is re-enabled only by the branch below, when a selected task's status
                // is not "closed".
                this.startStopButton.Enabled = false;
            }
            if (selectedTask != null)
            {
                this.taskMetricsLabel.Text = $"Status: {selectedTask.Status}";
                this.taskTotalLabel.Text = $"Task Total: {WholeHours(selectedTask.ElapsedTime)}";
                // The comparison is an exact, case-sensitive match on "closed".
                this.startStopButton.Enabled = selectedTask.Status != "closed";
            }

            // Update day/week totals
            this.dayTotalLabel.Text = $"Day Total: {model.DayTotal:hh\\:mm\\:ss}";
            // The day total uses hh, which shows only the hours component of the TimeSpan, while
            // the week total counts whole hours.
            this.weekTotalLabel.Text = $"Week Total: {WholeHours(model.WeekTotal)}";

            bool isWorkdayActive = model.CurrentState != TimeTrackerModel.AppState.Idle;
            this.workdayTimerLabel.Visible = isWorkdayActive;
            this.taskTimerLabel.Visible = isWorkdayActive;
            this.idleTimerLabel.Visible = isWorkdayActive;

            // This is true in both TaskActive and OutOfContext, so the main button reads "Stop
            // Task" in either state.
            bool isTaskOrIdle = model.CurrentState == TimeTrackerModel.AppState.TaskActive || model.CurrentState == TimeTrackerModel.AppState.OutOfContext;

            this.startStopButton.Text = isTaskOrIdle ? "Stop Task" : "Start Task";
            // "Out of Context" appears only while a task is active, whereas "Save Context" appears
            // in both task and out-of-context states.
            this.outOfContextButton.Visible = model.CurrentState == TimeTrackerModel.AppState.TaskActive;
            this.saveContextButton.Visible = isTaskOrIdle;

            // Update timers
            this.UpdateTimersAndState(model);
        }

        /// <summary>
        /// Refreshes only the timer and total labels and the list names, without rebuilding items,
        /// so the Time and Status columns keep the values from the last UpdateView.
        /// </summary>
        public void UpdateTimersAndState(TimeTrackerModel model)
        {
            this.workdayTimerLabel.Text = $"Workday: {model.WorkdayTime:hh\\:mm\\:ss}";
            this.taskTimerLabel.Text = $"Task: {model.ActiveTaskTime:hh\\:mm\\:ss}";
            this.idleTimerLabel.Text = $"Idle: {model.IdleTime:hh\\:mm\\:ss}";

            // Update day and week totals
            this.dayTotalLabel.Text = $"Day Total: {model.DayTotal:hh\\:mm\\:ss}";
            this.weekTotalLabel.Text = $"Week Total: {WholeHours(model.WeekTotal)}";

            // Update selected task formatting in list
            foreach (ListViewItem item in this.taskList.Items)
            {
                // Each item's Tag was set by UpdateView, so every item here carries a long id.
                var taskId = (long)item.Tag!;
                if (model.SelectedTask != null && taskId == model.SelectedTask.Id)
                {
                    // Highlight selected task
                    item.SubItems[0].Text = $"▶ {model.Tasks.Find(t => t.Id == taskId)?.Name}";
                }
                else
                {
                    // Unselected rows get their plain name back, which strips any arrow left from
                    // a previous selection. A missing task yields an empty name.
                    item.SubItems[0].Text = model.Tasks.Find(t => t.Id == taskId)?.Name ?? "";
                }
            }
        }

        /// <summary>
        /// Totals that can pass a day count whole hours, so 26 hours shows as 26:00:00.
        /// </summary>
        private static string WholeHours(TimeSpan time) => $"{(int)time.TotalHours:00}:{time:mm\\:ss}";

        /// <summary>
        /// The tray icon is hidden before it is disposed so that it leaves the notification area
        /// along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.trayIcon != null))
            {
                this.trayIcon.Visible = false;
                this.trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
