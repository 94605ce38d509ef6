/*
 * Writes cash-register transactions into a ShtrihM report file. The constructor opens the file
 * exclusively and either starts a fresh report with a three-line header or moves to the end to
 * append. WriteToFile then adds one line per transaction and flushes, and Dispose closes the file.
 */
using Integrator.Storage;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Integrator.Services.Exchange.ShtrihM.DbToShtrihM
{
    /// <summary>
    /// Запись транзакций в файл отчета ShtrihM
    /// </summary>
    public class ShtrihMReportWriter : IDisposable
    {
        public readonly static Encoding ReportEncoding = Encoding.GetEncoding(1251);

        private readonly StreamWriter _writer;

        public bool IsNewReport { get; }

        /// <summary>
        /// Dot as the decimal separator and no digit grouping, so 1234.5 is written as 1234.5
        /// whatever the machine's culture.
        /// </summary>
        private readonly NumberFormatInfo _numberFormat = new NumberFormatInfo()
        {
            NumberDecimalSeparator = ".",
            CurrencyDecimalSeparator = ".",
            CurrencyGroupSeparator = string.Empty,
            NumberGroupSeparator = string.Empty,
        };

        public ShtrihMReportWriter(string importFilePath, int deviceLogicalNumber, int reportNumber)
        {
            // FileShare.None keeps other processes from opening the report while this writer holds
            // it, and opening fails here if another handle already holds the file.
            var fileStream = new FileStream(importFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _writer = new StreamWriter(fileStream, ReportEncoding);

            // по первой строке определяем, новый ли это отчет
            using (var reader = new StreamReader(fileStream, ReportEncoding, false, 1024, true))
            {
                string firstLine = reader.ReadLine();

                // An empty file, or one whose first line is just "@", is wiped and rewritten.
                // Example: for device 0 and report 5, the file becomes the three lines #, 0 and 5.
                if (string.IsNullOrEmpty(firstLine) || firstLine == "@")
                {
                    // new file generate headers and move cursor to index 0
                    fileStream.Seek(0, SeekOrigin.Begin);

                    fileStream.SetLength(0);

                    _writer.WriteLine("#");
                    _writer.WriteLine(deviceLogicalNumber.ToString(_numberFormat));
                    _writer.WriteLine(reportNumber.ToString(_numberFormat));
                    IsNewReport = true;
                }
                else
                {
                    // move cursor to the end of file
                    fileStream.Seek(0, SeekOrigin.End);
                    IsNewReport = false;
                }
            }
        }

        public void WriteToFile(ShtrihMImport[] transactions)
        {
            foreach (var transaction in transactions)
            {
                // Each transaction becomes one line of twelve fields, each followed by ';', the
                // last one included.
                _writer.Write(transaction.TransactionId.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.DateTime.ToString("dd.MM.yy"));
                _writer.Write(";");
                _writer.Write(transaction.DateTime.ToString("HH:mm:ss"));
                _writer.Write(";");
                _writer.Write(transaction.Type.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.PosNumber.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.DocumentNumber.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.CashierCode.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.Field8);
                _writer.Write(";");
                _writer.Write(transaction.Field9.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.Field10.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.Field11.ToString(_numberFormat));
                _writer.Write(";");
                _writer.Write(transaction.Field12.ToString(_numberFormat));
                _writer.WriteLine(";");
            }

            _writer.Flush();
        }

        /// <summary>
        /// Disposing the StreamWriter also closes the FileStream it wraps, which releases the
        /// exclusive hold on the file.
        /// </summary>
        public void Dispose()
        {
            _writer?.Flush();
            _writer?.Dispose();
        }
    }
}
