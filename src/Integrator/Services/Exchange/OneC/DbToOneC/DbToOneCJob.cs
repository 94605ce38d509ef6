/*
 * Runs a background loop that takes the oldest unsent OneCImport row from local storage, cleans
 * and date-filters its XML, and writes it to the 1C exchange file in the configured folder, then
 * marks the row as sent. The file is overwritten only when it is missing or its first 2048
 * characters contain "Processed=". Otherwise the row stays unsent and is tried again on a later
 * pass. Start launches the loop once, and Stop cancels the shared token source and hands back the
 * loop task to await. Each storage read and update is done under a lock on the storage object.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Integrator.Settings;
using Integrator.Storage;
using Integrator.Utils;
using NLog;
using Integrator.Services.Exchange.OneC.Models.Import;
using Integrator.Services.Exchange.OneC.OneCToDb;

namespace Integrator.Services.Exchange.OneC.DbToOneC
{
    public class DbToOneCJob : IJob
	{
		public event Action<string> LogNormal = a => { };
		public event Action<string> LogError = a => { };

        /// <summary>
        /// Pause between passes, used after a write and when there is nothing to write or the file
        /// is busy.
        /// </summary>
        private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Longer back-off used only after an unexpected error in a pass.
        /// </summary>
        private static readonly TimeSpan SendErrorInterval = TimeSpan.FromSeconds(120);

        /// <summary>
        /// A pause follows every failed open, including the last one, so one check can block for up
        /// to 3 × 10 = 30 seconds before giving up for that pass.
        /// </summary>
        private static readonly TimeSpan TimeoutOpenFileGoods = TimeSpan.FromSeconds(10);
        private static readonly int NumberAttemptsOpenFileGoods = 3;

		private readonly IntegrationSettings _integrationSettings;
		private readonly Storage.Storage _storage;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public DbToOneCJob(IntegrationSettings integrationSettings, Storage.Storage storage)
        {
			_integrationSettings = integrationSettings;
			_storage = storage;
		}

		/// <summary>
		/// Set by BeginExportImpl for the lifetime of the loop and cleared when it ends, so Stop
		/// only cancels while the loop is running.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

		public void Start()
		{
			// _task is never reset, so a second Start throws even after the loop has finished.
			if (_task != null) throw new InvalidOperationException("Job already started");

			_task = BeginExportImpl();
		}

        private async Task BeginExportImpl()
		{
			try
			{
				// The source is disposed when the loop returns and then nulled in finally, so a
				// later Stop does not touch a disposed source.
				using (_cancellationTokenSource = new CancellationTokenSource())
				{
                    // Task.Run moves the whole loop off the caller's thread, so Start returns
                    // without waiting for the first pass.
                    await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token)).ConfigureAwait(false);
				}
			}
			catch(Exception e)
			{
                // Reached only by exceptions that escape DoBeginImport's own handlers, since
                // cancellation is swallowed there.
                _log.Error(e, "Очень неожиданная ошибка выгрузки данных для 1С");
				LogError("Очень неожиданная ошибка выгрузки данных для 1С: " + e.Message);
			}
			finally
			{
				_cancellationTokenSource = null;
			}
		}

        private async Task DoBeginImport(CancellationToken cancellationToken)
        {
            _log.Debug("Начало выгрузки данных для 1С " + _integrationSettings.FolderPath + " в файл " + _integrationSettings.GetImportFileName());
            LogNormal("Начало выгрузки данных для 1С " + _integrationSettings.FolderPath + " в файл " + _integrationSettings.GetImportFileName());
            try
            {
                // The target path is computed once before the loop, so it stays fixed for the
                // whole run.
                var filePath = Path.Combine(_integrationSettings.FolderPath, _integrationSettings.GetImportFileName());
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var import = LoadOneCImport();
                        // Null means no unsent row is queued.
                        if (import == null)
                        {
                            await Task.Delay(SendDelay, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // A busy file, or one without the processed marker, leaves the row unsent
                        // so the same oldest row is retried next pass.
                        if (!await TryOpenReadWrite(cancellationToken, filePath))
                        {
                            await Task.Delay(SendDelay, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // Order matters: sanitize, optionally strip device data, then drop reports
                        // older than InitialLoadDate. A null result means no report survived the
                        // filter.
                        var dataToWrite = RemoveDeviceDataIfNeeded(import);
                        string filteredData = FilterOldReports(dataToWrite);
                        if (filteredData != null)
                        {
                            var dataToWriteWithVersion = ImportData.SetVersion(filteredData, _integrationSettings.ProtocolVersion);
                            File.WriteAllText(filePath, dataToWriteWithVersion, FileImporterImpl.ReportEncoding);
                        }
                        // The row is marked sent even when nothing was written; otherwise
                        // LoadOneCImport would return this fully filtered row on every pass and
                        // block the queue.
                        SaveDataAsSent(import);
                        if (filteredData == null)
                        {
                            _log.Debug($"Данные записи {import.Id} не выгружены файл, т.к. смены старше даты отсечения");
                        } else
                        {

                            // Logs from the filtered data, so only the reports written are listed.
                            var data = XmlSerializer.XmlDeserialize<ImportData>(filteredData);
                            foreach (var report in data.SaleReports)
                            {
                                var printedDate = report.GetPrettyOpeningDate();
                                _log.Debug($"Данные о смене {report.ShiftNumber} от {printedDate} устройства {data.KKTSerialNumber} выгружены в файл {filePath}");
                                LogNormal($"Данные о смене {report.ShiftNumber} от {printedDate} устройства {data.KKTSerialNumber} выгружены в файл {filePath}");
                            }
                        }
                        await Task.Delay(SendDelay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that a stop request leaves through the outer handler instead
                        // of being logged as an error.
                        throw;
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Неожиданная ошибка выгрузки данных для 1С");
                        LogError("Ошибка выгрузки данных для 1С: " + e.Message);
                        // This delay also observes the token, so stopping during the back-off ends
                        // the loop through the outer catch.
                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // pass
            }
            _log.Debug("Выгрузка данных для 1С остановлена");
            LogNormal("Выгрузка данных для 1С остановлена");
        }

        private string FilterOldReports(string dataToWrite)
        {
            return ImportData.FilterOldReports(dataToWrite, _integrationSettings.InitialLoadDate);
        }

        private string RemoveDeviceDataIfNeeded(OneCImport import)
        {
            var sanitizedData = ImportData.SanitizeData(import.Data);
            // When WriteDeviceDataToReport is true the sanitized data is returned as is; otherwise
            // device data is removed from it.
            if (_integrationSettings.WriteDeviceDataToReport)
                return sanitizedData;
            return ImportData.RemoveDeviceData(sanitizedData);
        }

        private async Task<bool> TryOpenReadWrite(CancellationToken cancellationToken, string filePath)
        {
            int attempt = 0;
            while (attempt < NumberAttemptsOpenFileGoods)
            {
                // Checked before each attempt, so a stop request ends the retries with
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (File.Exists(filePath))
                    {
                        // FileShare.None makes the open fail while any other process holds the
                        // file, and that failure leads to the catch and another attempt.
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        using (var reader = new StreamReader(fs, FileImporterImpl.ReportEncoding))
                        {
                            // Only the first 2048 characters are read. For a shorter file the rest
                            // of the array stays '\0', which does not affect Contains, but a
                            // marker beyond that point is not found.
                            var array = new char[2048];
                            reader.ReadBlock(array, 0, array.Length);
                            var content = new string(array);
                            return content.Contains("Processed=");
                        }
                    } else
                    {
                        // A missing file means nothing is waiting to be consumed, so writing is
                        // allowed.
                        return true;
                    }
                }
                catch (Exception)
                {
                    // A cancelled delay throws out of this method, not into the next attempt.
                    await Task.Delay(TimeoutOpenFileGoods, cancellationToken).ConfigureAwait(false);
                }
                attempt++;
            }
            // All three attempts threw.
            return false;
        }

        private void SaveDataAsSent(OneCImport export)
		{
			lock (_storage)
			{
				// The passed entity is changed in place before the update.
				export.IsSent = true;
				export.SentAt = SystemTime.Now();
				_storage.Db.Update(export);
			}
		}

        private OneCImport LoadOneCImport()
		{
			// Picks the unsent row with the lowest Id, so rows are exported one per pass in
			// insertion order.
			lock (_storage)
                return _storage.Db.Table<OneCImport>().Where(x => x.IsSent == false).OrderBy(x => x.Id).FirstOrDefault();
		}

        public Task Stop()
		{
			// Returns null if Start was never called. After the loop has ended it just returns the
			// finished task.
			_cancellationTokenSource?.Cancel();
			return _task;
		}
	}
}
