using System.IO;
using System.Linq;
using Contime.model;

namespace Contime.data
{
    /// <summary>
    /// Writes time entries to filePath as CSV, which Excel opens.
    /// </summary>
    public class ExcelExporter
    {
        private readonly DataAccess dataAccess;

        public ExcelExporter(DataAccess dataAccess)
        {
            this.dataAccess = dataAccess;
        }

        public void Export(string filePath)
        {
            var lines = this.dataAccess.GetAllTimeEntriesForExport()
                .Select(e => $"{e.Date:yyyy-MM-dd},{Quote(e.Description)},{e.Duration:hh\\:mm\\:ss}");
            File.WriteAllLines(filePath, new[] { "Date,Task,Duration" }.Concat(lines));
        }

        /// <summary>
        /// Quotes a field that holds a comma, a quote or a line break, doubling its quotes.
        /// </summary>
        private static string Quote(string field)
        {
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : $"\"{field.Replace("\"", "\"\"")}\"";
        }
    }
}
