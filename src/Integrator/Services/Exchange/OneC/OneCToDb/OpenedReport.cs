using System;
using System.IO;
using Integrator.Services.Exchange.OneC.Models.Export;

namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    /// <summary>
    /// A parsed export file with its open stream and error log; Dispose releases both.
    /// </summary>
    internal class OpenedReport : IDisposable
    {
        public string FilePath { get; }

        public Stream Stream { get; }

        public ExportData Report { get; }

        public ErrorLogWithProgress ErrorLog { get; }

        public OpenedReport(string filePath, Stream stream, ExportData report, ErrorLogWithProgress errorLog)
        {
            FilePath = filePath;
            Stream = stream;
            Report = report;
            ErrorLog = errorLog;
        }

        public void Dispose()
        {
            Stream.Dispose();
            ErrorLog.Dispose();
        }
    }
}
