/*
 * Starts the desktop app. It initializes the SQLite provider and Windows Forms rendering, then
 * opens and prepares contime.db. It builds the model over that database and the main form, joins
 * them through the controller, and runs the message loop until the form closes.
 */
using System;
using System.Windows.Forms;
using Contime.controller;
using Contime.model;
using Contime.view;
using Contime.data;

namespace Contime
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Runs first so the SQLite native provider is ready before DataAccess opens the
            // database.
            SQLitePCL.Batteries.Init();
            Application.EnableVisualStyles();
            // Must precede creation of any window, so it comes before MainForm is constructed.
            Application.SetCompatibleTextRenderingDefault(false);

            // Initialize Data Access
            var dataAccess = new DataAccess("contime.db");
            dataAccess.InitializeDatabase();

            // Create instances
            var model = new TimeTrackerModel(dataAccess);
            var mainForm = new MainForm();

            // Wire up Controller
            var controller = new TimeTrackerController(model, mainForm);

            // Start Application
            Application.Run(mainForm);
        }
    }
}
