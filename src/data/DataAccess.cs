/*
 * Stores workdays, tasks, timed records and saved context texts in a SQLite file, opening a new
 * connection for each call through the Open, Command, Execute and Scalar helpers. Timestamps are
 * written as local-time text in TimeFormat. Durations are computed inside SQL as differences of
 * julianday values in days, which callers turn into TimeSpan with FromDays. A time record counts
 * toward a sum or the export only after EndTaskTime has set its EndTime, since every such query
 * filters on EndTime IS NOT NULL. InitializeDatabase has to run before the other methods, which
 * assume the four tables exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Contime.model;
using Microsoft.Data.Sqlite;

namespace Contime.data
{
    /// <summary>
    /// Storage gateway. Statuses are passed as free strings, and the views compare them against
    /// "open" and "closed".
    /// </summary>
    public class DataAccess
    {
        // Sortable text, so that ranges compare as strings and SQLite's julianday can read it.
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// The result is in fractional days, so a record from 09:00 to 10:30 gives 0.0625, and
        /// TimeSpan.FromDays(0.0625) is 1:30:00. The column names are unqualified, which works in
        /// the joins below because only TaskTimes has StartTime and EndTime.
        /// </summary>
        private const string DurationSql = "julianday(EndTime) - julianday(StartTime)";

        private readonly string connectionString;

        public DataAccess(string dbPath)
        {
            // The builder turns the path into a well-formed connection string, quoting it if it
            // holds separators.
            this.connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        }

        public void InitializeDatabase()
        {
            // IF NOT EXISTS lets this run on every start. The UNIQUE Date column is what
            // GetOrCreateWorkday relies on, and a NULL EndTime marks a record that is still
            // running.
            this.Execute(@"
                CREATE TABLE IF NOT EXISTS Workdays (Id INTEGER PRIMARY KEY AUTOINCREMENT, Date TEXT NOT NULL UNIQUE);
                CREATE TABLE IF NOT EXISTS Tasks (Id INTEGER PRIMARY KEY AUTOINCREMENT, Description TEXT NOT NULL,
                    Status TEXT NOT NULL, CreatedAt TEXT NOT NULL, CompletedAt TEXT);
                CREATE TABLE IF NOT EXISTS TaskTimes (Id INTEGER PRIMARY KEY AUTOINCREMENT, TaskId INTEGER NOT NULL REFERENCES Tasks(Id),
                    WorkdayId INTEGER NOT NULL REFERENCES Workdays(Id), StartTime TEXT NOT NULL, EndTime TEXT);
                CREATE TABLE IF NOT EXISTS Contexts (Id INTEGER PRIMARY KEY AUTOINCREMENT, TaskId INTEGER NOT NULL REFERENCES Tasks(Id),
                    Text TEXT NOT NULL, SavedAt TEXT NOT NULL);");
        }

        public long GetOrCreateWorkday(DateTime date)
        {
            var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // When a row for the day already exists, the UNIQUE constraint makes this insert a
            // no-op, and the select below returns the existing id.
            this.Execute("INSERT OR IGNORE INTO Workdays (Date) VALUES (@date)", ("@date", day));
            return (long)this.Scalar("SELECT Id FROM Workdays WHERE Date = @date", ("@date", day))!;
        }

        public List<TaskItem> GetAllTasks()
        {
            var tasks = new List<TaskItem>();
            using var connection = this.Open();
            // The EndTime test sits in the ON clause rather than in WHERE, so a task with no
            // finished records still gets a row, and COALESCE turns its NULL sum into 0.0.
            using var command = Command(connection, $@"SELECT t.Id, t.Description, t.Status, COALESCE(SUM({DurationSql}), 0.0)
                FROM Tasks t LEFT JOIN TaskTimes tt ON tt.TaskId = t.Id AND tt.EndTime IS NOT NULL
                GROUP BY t.Id ORDER BY t.Id");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                tasks.Add(new TaskItem(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), TimeSpan.FromDays(reader.GetDouble(3))));
            }
            return tasks;
        }

        public void AddTask(string description)
        {
            // New tasks always start with status 'open' and a NULL CompletedAt.
            this.Execute("INSERT INTO Tasks (Description, Status, CreatedAt) VALUES (@description, 'open', @now)",
                ("@description", description), ("@now", Now()));
        }

        public void UpdateTaskStatus(long taskId, string status, bool isCompletion)
        {
            // When isCompletion is false, CompletedAt is written as SQL NULL, so reopening a task
            // clears its completion time.
            this.Execute("UPDATE Tasks SET Status = @status, CompletedAt = @completedAt WHERE Id = @id",
                ("@status", status), ("@completedAt", isCompletion ? Now() : null), ("@id", taskId));
        }

        /// <summary>
        /// Returns the id of the time record, which must later be passed to EndTaskTime.
        /// </summary>
        public long StartTaskTime(long taskId, long workdayId)
        {
            // last_insert_rowid reports the row inserted on this connection, which is why the
            // insert and the select share one command.
            return (long)this.Scalar("INSERT INTO TaskTimes (TaskId, WorkdayId, StartTime) VALUES (@taskId, @workdayId, @now); SELECT last_insert_rowid()",
                ("@taskId", taskId), ("@workdayId", workdayId), ("@now", Now()))!;
        }

        public void EndTaskTime(long taskTimeId)
        {
            this.Execute("UPDATE TaskTimes SET EndTime = @now WHERE Id = @id", ("@now", Now()), ("@id", taskTimeId));
        }

        /// <summary>
        /// The range is from midnight up to, but not including, the next midnight. A record is
        /// counted under the day its StartTime falls in.
        /// </summary>
        public TimeSpan GetTotalTimeForDate(DateTime date) => this.GetTotalTime(date.Date, date.Date.AddDays(1));

        /// <summary>
        /// Monday to Sunday of the week that holds today.
        /// </summary>
        public TimeSpan GetTotalTimeForCurrentWeek()
        {
            // DayOfWeek counts Sunday as 0, so (n + 6) % 7 gives the number of days back to
            // Monday. Monday gives 0, Wednesday (3 + 6) % 7 = 2, and Sunday 6.
            var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            return this.GetTotalTime(monday, monday.AddDays(7));
        }

        public List<(DateTime Date, string Description, TimeSpan Duration)> GetAllTimeEntriesForExport()
        {
            var entries = new List<(DateTime Date, string Description, TimeSpan Duration)>();
            using var connection = this.Open();
            using var command = Command(connection, $@"SELECT tt.StartTime, t.Description, {DurationSql}
                FROM TaskTimes tt JOIN Tasks t ON t.Id = tt.TaskId
                WHERE tt.EndTime IS NOT NULL ORDER BY tt.StartTime, tt.Id");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // ParseExact needs the stored text in exactly TimeFormat, which holds for
                // StartTime because it is only written from Now().
                var start = DateTime.ParseExact(reader.GetString(0), TimeFormat, CultureInfo.InvariantCulture);
                // Only the start date is kept, so a record that runs past midnight is listed under
                // the day it began.
                entries.Add((start.Date, reader.GetString(1), TimeSpan.FromDays(reader.GetDouble(2))));
            }
            return entries;
        }

        /// <summary>
        /// The text most recently saved for the task, or "" when there is none.
        /// </summary>
        public string GetLatestContext(long taskId)
        {
            // Scalar gives null when the task has no saved context. Ordering by Id takes the row
            // inserted last.
            return (string?)this.Scalar("SELECT Text FROM Contexts WHERE TaskId = @taskId ORDER BY Id DESC LIMIT 1", ("@taskId", taskId)) ?? "";
        }

        public void SaveContext(long taskId, string text)
        {
            this.Execute("INSERT INTO Contexts (TaskId, Text, SavedAt) VALUES (@taskId, @text, @now)",
                ("@taskId", taskId), ("@text", text), ("@now", Now()));
        }

        private TimeSpan GetTotalTime(DateTime from, DateTime to)
        {
            // The cast holds because COALESCE turns an empty sum into 0.0. The range tests compare
            // text, which works because TimeFormat is fixed-width with the largest unit first.
            var days = (double)this.Scalar($@"SELECT COALESCE(SUM({DurationSql}), 0.0) FROM TaskTimes
                WHERE EndTime IS NOT NULL AND StartTime >= @from AND StartTime < @to",
                ("@from", from.ToString(TimeFormat, CultureInfo.InvariantCulture)), ("@to", to.ToString(TimeFormat, CultureInfo.InvariantCulture)))!;
            return TimeSpan.FromDays(days);
        }

        /// <summary>
        /// Local time, not UTC, so stored times and DateTime.Today ranges agree.
        /// </summary>
        private static string Now() => DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(this.connectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                // A null value is mapped to DBNull so that it is stored as SQL NULL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        private void Execute(string sql, params (string Name, object? Value)[] parameters)
        {
            // Each call opens and disposes its own connection, so consecutive calls do not share a
            // transaction.
            using var connection = this.Open();
            using var command = Command(connection, sql, parameters);
            command.ExecuteNonQuery();
        }

        private object? Scalar(string sql, params (string Name, object? Value)[] parameters)
        {
            using var connection = this.Open();
            using var command = Command(connection, sql, parameters);
            return command.ExecuteScalar();
        }
    }
}
