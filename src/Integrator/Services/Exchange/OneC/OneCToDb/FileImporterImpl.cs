/*
 * Reads exchange files produced by 1C, hands the ones not yet processed to ImportManager, and then
 * overwrites each loaded file with a short document stamped with a Processed time. Work runs in
 * two phases over path-sorted input: all files are read and parsed first, then each parsed report
 * is imported. Every file gets its own ErrorLogWithProgress. Files that are skipped or cannot be
 * parsed have their log closed at once, while loaded ones keep theirs inside an OpenedReport until
 * the final phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Integrator.Storage;
using Integrator.Utils;
using NLog;
using Integrator.Services.Exchange.OneC.Models.Export;
using Integrator.Services.Exchange.OneC.Models.Import;
using System.Text;

namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    /// <summary>
    /// Thin wrapper in which both LogMessage and Log forward to the same ErrorLog.Log, and Dispose
    /// closes the wrapped log.
    /// </summary>
    internal class ErrorLogWithProgress : IDisposable
    {
        private readonly ErrorLog _source;

        public ErrorLogWithProgress(ErrorLog source)
        {
            _source = source;
        }

        public void LogMessage(string message)
        {
            _source.Log(message);
        }

        public void Log(string error)
        {
            _source.Log(error);
        }

        public void Dispose()
        {
            _source.Dispose();
        }
    }

    public class FileImporterImpl
    {
        /// <summary>
        /// Shared encoding: the files are read and rewritten with it here, and DbToOneCJob uses it
        /// for its exchange file.
        /// </summary>
        public static readonly Encoding ReportEncoding = Encoding.UTF8;

        private readonly Storage.Storage _storage;
        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public FileImporterImpl(Storage.Storage storage)
		{
            _storage = storage;
        }
        
        public void Import(List<OpenedFile> toProcess)
        {
            IImportManager importManager = new ImportManager(_storage);
            var reports = new List<OpenedReport>();
            try
            {
                // On an empty list the finally block loops over an empty reports list, so no file
                // is written.
                if (toProcess.IsEmpty())
                    return;

                var sortedBy = toProcess.OrderBy(x => x.Path);
                foreach (var item in sortedBy)
                {
                    var errorLog = new ErrorLogWithProgress(new ErrorLog(item.Path, ReportEncoding, "_"));
                    try
                    {
                        errorLog.LogMessage($"Начало загрузки : {SystemTime.Now():dd.MM.yyyy HH:mm:ss}");
                        var content = new StreamReader(item.Stream, ReportEncoding).ReadToEnd();
                        // The namespace for protocol V31 is applied before parsing, whatever
                        // format version the file declares.
                        var contentWithXmlns = ImportData.SetXmlns(content, OneCProtocolVersion.V31);
                        var report = XmlSerializer.XmlDeserialize<ExportData>(contentWithXmlns);
                        // A file that already carries a processed timestamp is skipped and not
                        // rewritten; its error log is closed here, as no report holds it.
                        if (report.Processed.IsNotNullNorEmpty())
                        {
                            errorLog.Dispose();
                            continue;
                        }
                        reports.Add(new OpenedReport(item.Path, item.Stream, report, errorLog));
                    }
                    catch (System.Xml.XmlException e)
                    {
                        // Files that fail to read or parse never enter reports, so they are not
                        // stamped as processed.
                        _log.Error(e, "Нарушена структура xml-документа 1С данных {0}".F(item.Path));
                        errorLog.Log("Нарушена структура xml-документа");
                        errorLog.Dispose();
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Ошибка чтения файла 1С данных {0}".F(item.Path));
                        errorLog.Log("Неожиданная ошибка чтения файла");
                        errorLog.Dispose();
                    }
                }

                if (reports.IsEmpty())
                    return;

                reports = reports.OrderBy(x => x.FilePath).ToList();

                for (int i = 0; i < reports.Count; i++)
                {
                    var item = reports[i];
                    var errorLog = item.ErrorLog;
                    try
                    {
                        // Each import has its own try, so one failing file does not stop the later
                        // ones. A file whose import failed is still stamped as processed in
                        // finally.
                        importManager.Import(item.Report);
                        _log.Debug("Успешно загружен файл {0}".F(item.FilePath));
                    }
                    catch (System.Xml.XmlException e)
                    {
                        _log.Error(e, "Нарушена структура xml-документа 1С данных {0}".F(item.FilePath));
                        errorLog.Log("Нарушена структура xml-документа");
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Ошибка обработки файла 1С данных {0}".F(item.FilePath));
                        errorLog.Log("Неожиданная ошибка обработки файла");
                    }

                    // The end line is logged whether the import succeeded or not.
                    errorLog.LogMessage($"Конец  загрузки : {SystemTime.Now():dd.MM.yyyy HH:mm:ss}");
                }

                _log.Debug("Загрузка 1С данных успешно завершена");
            }
            finally
            {
                // Runs also after the early return at the empty-reports check and after an
                // exception, so every file that was read is disposed and stamped.
                foreach (var item in reports)
			    {
                    // Disposed before its file is reopened by path for writing below.
                    item.Dispose();
				    try
				    {
					    var content = GenerateProcessedContent(item.Report);
					    WriteProcessed(item.FilePath, content);
				    }
				    catch (Exception e)
				    {
					    // A failed rewrite is only logged, and the remaining files are still
					    // handled.
					    _log.Error(e, "Не удалось пометить файл 1С данных {0} как обработанный".F(item.FilePath));
				    }
			    }
            }
        }

        /// <summary>
        /// The new content keeps only FormatVersion and a local timestamp in the form
        /// yyyy-MM-ddTHH:mm:ss with no offset. A non-empty Processed makes a later Import skip the
        /// file.
        /// </summary>
        private static string GenerateProcessedContent(ExportData report)
		{
            return ImportData.SetVersion(XmlSerializer.XmlSerialize(new ExportData
			{
				FormatVersion = report.FormatVersion,
				Processed = SystemTime.Now().ToString("yyyy-MM-ddTHH:mm:ss")
			}), report.FormatVersion);
        }

        private void WriteProcessed(string filePath, string content)
		{
			// The false argument truncates the file, so the original content is replaced.
			using (var writer = new StreamWriter(filePath, false, ReportEncoding))
			{
				writer.Write(content);
				writer.Flush();
			}
        }
    }
}
