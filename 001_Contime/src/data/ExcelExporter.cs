using Contime.model;

namespace Contime.data
{
    /// <summary>
    /// Writes time entries to filePath.
    /// </summary>
    public class ExcelExporter
    {
        public void Export(string filePath) { }
    }
}
