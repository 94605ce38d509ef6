/*
 * Runs a background loop that exports stored cash-register transactions from the Integrator
 * database into per-device [N].rep report files for 1С, repeating every SendDelay. In flag-file
 * mode, each [N].flr file in the folder is parsed into a query. The matching transactions of
 * device N are written through ShtrihMReportWriter, and the flag is removed afterwards. In the
 * other mode, all new transactions are grouped by device and appended to their reports. Progress
 * is kept in ShtrihMCursor rows, which hold the last exported transaction Id and the last report
 * number; these are read before each write and saved after it. Start launches the loop once; Stop
 * cancels it and returns the same task to await.
 */
using Integrator.Services.Exchange.ShtrihM.Models.Import;
using Integrator.Settings;
using Integrator.Storage;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Integrator.Services.Exchange.ShtrihM.DbToShtrihM
{
    /// <summary>
    /// Задача обмена данными между БД Интегратора и кассами ШтрихМ
    /// Принимает из БД транзакции и записывает их в файлы отчетов для 1С
    /// </summary>
    public class DbToShtrihMJob : IJob
    {
        /// <summary>
        /// Pause between passes. One pass exports at most MaxPageSize rows, so in on-demand mode a
        /// backlog of 120000 new rows needs three passes and about two minutes of delays.
        /// </summary>
        private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Longer pause after a pass fails. The failed work, such as a flag file that was not
        /// answered, is simply tried again on the next pass.
        /// </summary>
        private static readonly TimeSpan SendErrorInterval = TimeSpan.FromSeconds(120);

        private readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

        private readonly ShtrihMIntegrationSettings _settings;
        /// <summary>
        /// Every read and write below holds lock(_storage), so database access is serialized with
        /// any other code that locks the same Storage instance.
        /// </summary>
        private readonly global::Integrator.Storage.Storage _storage;

        /// <summary>
        /// Set inside BeginExportImpl for the life of the loop and cleared when the loop ends, so
        /// Stop has nothing to cancel before Start or after the loop has finished.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<string> LogNormal = _ => { };
        public event Action<string> LogError = _ => { };

        /// <summary>
        /// Максимальное количество транзакций, загружаемых из БД за один раз
        /// </summary>
        private const int MaxPageSize = 50000;

        public DbToShtrihMJob(ShtrihMIntegrationSettings settings, global::Integrator.Storage.Storage storage)
        {
            _settings = settings;
            _storage = storage;
        }

        /// <summary>
        /// Only one start per instance: _task is never reset, so a second Start throws even after
        /// Stop has completed.
        /// </summary>
        public void Start()
        {
            if (_task != null)
                throw new InvalidOperationException("Job already started");

            // BeginExportImpl runs synchronously up to its first await, so the cancellation source
            // already exists when Start returns and an immediate Stop can cancel it.
            _task = BeginExportImpl();
        }

        private async Task BeginExportImpl()
        {
            try
            {
                // The source is disposed when the loop task ends, and the finally block nulls the
                // field after that, so a later Stop sees null rather than a disposed source.
                using (_cancellationTokenSource = new CancellationTokenSource())
                {
                    // Task.Run moves the whole loop, including its synchronous file and database
                    // work, off the caller's thread.
                    await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token)).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Only errors that escape DoBeginImport's own handlers land here, for example one
                // thrown by a LogNormal subscriber outside the loop; after that the export stays
                // stopped.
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
            if (_settings.ImportMode == ShtrihExchangeModes.OnFlagFile)
            {
                _log.Debug("Начало выгрузки данных для 1С в папку " + _settings.ImportFolderPath + " в файл [N].rep по файл-флагу [N].flr");
                LogNormal("Начало выгрузки данных для 1С в папку " + _settings.ImportFolderPath + " в файл [N].rep по файл-флагу [N].flr");
            }
            else
            {
                _log.Debug("Начало выгрузки данных для 1С в папку " + _settings.ImportFolderPath + " в файл [N].rep");
                LogNormal("Начало выгрузки данных для 1С в папку " + _settings.ImportFolderPath + " в файл [N].rep");
            }

            try
            {
                // Cancellation is checked only here and in the two delays. A pass already in
                // progress, including its file reads and retries, runs to its end before the loop
                // stops.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (_settings.ImportMode == ShtrihExchangeModes.OnFlagFile)
                        {
                            await CheckFlagFilesAndUnloadTransactionIfNecessary(_settings.ImportFolderPath);
                        }
                        else
                        {
                            UnloadTransactionIfNecessary(_settings.ImportFolderPath);
                        }

                        await Task.Delay(SendDelay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that a cancelled delay leaves the loop through the outer
                        // handler instead of being logged as an export error.
                        throw;
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Неожиданная ошибка выгрузки данных для 1С");
                        LogError("Ошибка выгрузки данных для 1С: " + e.Message);

                        // An error in one pass is logged and the loop carries on after
                        // SendErrorInterval. This delay can also be cancelled, which exits through
                        // the outer handler.
                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // OK
            }

            _log.Debug("Выгрузка данных для 1С остановлена");
            LogNormal("Выгрузка данных для 1С остановлена");
        }

        private async Task CheckFlagFilesAndUnloadTransactionIfNecessary(string folderPath)
        {
            // файл-флаг [N].flr задает, какие транзакции устройства N выгрузить в файл [N].rep
            foreach (var flag in Directory.GetFiles(folderPath, "*.flr"))
            {
                // If a flag still cannot be read or parsed after the retries, the exception ends
                // this pass before any later flag in the folder is handled.
                FlagFileQuery query = await ReadFlagQuery(flag).ConfigureAwait(false);

                string deviceNumber = Path.GetFileNameWithoutExtension(flag);
                string fileName = Path.Combine(folderPath, deviceNumber + ".rep");
                // When the device has no cursor row yet, both counters start at 0, so its first
                // new report gets number 1 and an n query starts from the first Id above 0.
                ShtrihMCursor cursor = LoadCursor(deviceNumber);
                long lastTransactionId = cursor?.LastTransactionId ?? 0;
                int lastReportId = cursor?.LastReportId ?? 0;

                // The number passed is one past the last report used, and it goes into the header
                // only when the writer finds the file new. Example: LastReportId 7 gives header
                // number 8, and lastReportId becomes 8 below so the saved cursor matches the
                // header.
                using (ShtrihMReportWriter writer = new ShtrihMReportWriter(fileName, 0, lastReportId + 1))
                {
                    // Appending is allowed only for n queries. Any other query against a report
                    // that already has content throws, and the flag stays in place to be tried
                    // again after SendErrorInterval.
                    if (!writer.IsNewReport && query.Type != QueryType.n)
                        throw new InvalidOperationException("Невозможно записать запрошенные транзакции, файл отчета существует");

                    if (writer.IsNewReport)
                    {
                        // для нового файла этот номер нужен
                        lastReportId++;
                    }

                    // For n, rows start after the saved cursor Id; every other query type ignores
                    // the cursor.
                    ShtrihMImport[] transactions = LoadTransactions(deviceNumber, lastTransactionId, query);
                    // When nothing new matches an n query, the flag is not deleted and is checked
                    // again on the next pass. The report header that was just written is kept, but
                    // the cursor is not saved. A range query is answered even when nothing
                    // matches, as the report it leaves would refuse it on the next pass.
                    if (transactions.Length == 0 && query.Type == QueryType.n)
                        continue;

                    // WriteToFile may drop rows older than InitialLoadDate, but the cursor below
                    // still uses the last loaded Id, so those rows are passed over for good rather
                    // than revisited.
                    WriteToFile(writer, transactions);

                    // курсор транзакций сдвигаем только для запроса n
                    SaveCursor(deviceNumber, query.Type == QueryType.n ? transactions.Last().Id : lastTransactionId, lastReportId);

                    _log.Debug($"Выгружено {transactions.Length} транзакций для устройства {deviceNumber}");
                    LogNormal($"Выгружено {transactions.Length} транзакций для устройства {deviceNumber}");
                }

                // The flag is deleted only after the using block has flushed and closed the
                // report.
                DeleteFileFlagIfNecessary(flag, deviceNumber);
            }
        }

        /// <summary>
        /// A single cursor row under a fixed key tracks all devices together, so the transaction Id
        /// and the report counter are shared. Example: with LastReportId 4 and new rows for two
        /// devices whose reports are both new, the first report gets header number 5, the second
        /// gets 6, and 6 is saved.
        /// </summary>
        private void UnloadTransactionIfNecessary(string folderPath)
        {
            string deviceNumber = "__OnDemand__"; // ставим фиктивный device number для сохранения state
            ShtrihMCursor cursor = LoadCursor(deviceNumber);
            long lastTransactionId = cursor?.LastTransactionId ?? 0;
            int lastReportId = cursor?.LastReportId ?? 0;

            // At most MaxPageSize rows across all devices are loaded per pass, in Id order; the
            // rest follow in later passes.
            ShtrihMImport[] transactions = LoadNewTransactions(lastTransactionId);
            // GroupBy keeps each device's rows in Id order, so dataToSend.Last() is the group's
            // highest Id. Groups are visited in the order of each device's first row.
            foreach (var group in transactions.GroupBy(x => x.DeviceNumber))
            {
                string groupDeviceNumber = group.Key;
                string fileName = Path.Combine(folderPath, groupDeviceNumber + ".rep");

                // Unlike flag mode, an existing report is always appended to here, whatever its
                // content.
                using (ShtrihMReportWriter writer = new ShtrihMReportWriter(fileName, 0, lastReportId + 1))
                {
                    if (writer.IsNewReport)
                        lastReportId++;

                    ShtrihMImport[] dataToSend = group.ToArray();

                    WriteToFile(writer, dataToSend);

                    // The cursor is saved after each device group, at the highest Id written so
                    // far, so it never moves back. If a later group fails, the groups already
                    // written are not exported again.
                    lastTransactionId = Math.Max(lastTransactionId, dataToSend.Last().Id);
                    SaveCursor(deviceNumber, lastTransactionId, lastReportId);

                    _log.Debug($"Выгружено {dataToSend.Length} транзакций для устройства {groupDeviceNumber}");
                    LogNormal($"Выгружено {dataToSend.Length} транзакций для устройства {groupDeviceNumber}");
                }
            }
        }

        /// <summary>
        /// The callers take cursor Ids from the unfiltered array, so they still advance past rows
        /// dropped here. If every row is dropped, a new report keeps only its header.
        /// </summary>
        private void WriteToFile(ShtrihMReportWriter writer, ShtrihMImport[] transactions)
        {
            // если указан InitialLoadDate, будем пропускать транзакции до него
            if (_settings.InitialLoadDate.HasValue)
                transactions = transactions.Where(x => x.DateTime >= _settings.InitialLoadDate.Value).ToArray();

            writer.WriteToFile(transactions);
        }

        /// <summary>
        /// Makes up to five attempts one second apart, about four seconds of waiting in all. The
        /// catch also covers FlagFileFormatViolationException, so a malformed flag is read and
        /// parsed again before the last error is rethrown.
        /// </summary>
        private async Task<FlagFileQuery> ReadFlagQuery(string flag)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    // The flag is read with the same ReportEncoding used for the reports.
                    string content = File.ReadAllText(flag, ShtrihMReportWriter.ReportEncoding);
                    var parser = new FlagFileQueryParser();
                    return parser.Parse(content);
                }
                catch (Exception)
                {
                    if (attempt == 5)
                        throw;

                    // иногда нам файл недоступен некоторое время, так что переодически пробуем открыть файл
                    attempt++;
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        /// <summary>
        /// Runs once the query is answered. A failed delete is only logged, so the same flag is
        /// acted on again in the next pass.
        /// </summary>
        private void DeleteFileFlagIfNecessary(string fileFlagPath, string deviceNumber)
        {
            // после успешной выгрузки мы удаляем файл-флаг
            try
            {
                if (File.Exists(fileFlagPath))
                {
                    File.Delete(fileFlagPath);
                    _log.Debug("Удален файл-флаг выгрузки документов " + fileFlagPath + " для устройства " + deviceNumber);
                    LogNormal("Удален файл-флаг выгрузки документов " + fileFlagPath + " для устройства " + deviceNumber);
                }
            }
            catch (Exception ex)
            {
                // если не получилось его удалить - не повезло...
                _log.Error(ex, "Не удалось удалить файл-флаг выгрузки документов " + fileFlagPath + " для устройства " + deviceNumber);
                LogError("Не удалось удалить файл-флаг выгрузки документов " + fileFlagPath + " для устройства " + deviceNumber);
            }
        }

        /// <summary>
        /// Returns rows of every device above the shared cursor, ordered by Id and capped at
        /// MaxPageSize.
        /// </summary>
        private ShtrihMImport[] LoadNewTransactions(long lastTransactionId)
        {
            lock (_storage)
            {
                return _storage.Db.Table<ShtrihMImport>()
                    .Where(x => x.Id > lastTransactionId)
                    .OrderBy(x => x.Id)
                    .Take(MaxPageSize)
                    .ToArray();
            }
        }

        /// <summary>
        /// Every case except all filters on the device and orders by Id before the MaxPageSize cap,
        /// so when a range holds more rows than the cap, the lowest Ids come back first. Bounds are
        /// inclusive: t with 100;200 returns Ids 100 through 200 of that device.
        /// </summary>
        private ShtrihMImport[] LoadTransactions(string deviceNumber, long lastTransactionId, FlagFileQuery query)
        {
            lock (_storage)
            {
                switch (query.Type)
                {
                    case QueryType.n:
                        // транзакции с id > lastTransactionId
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber && x.Id > lastTransactionId)
                            .OrderBy(x => x.Id)
                            .Take(MaxPageSize)
                            .ToArray();
                    case QueryType.all:
                        // все транзакции устройства
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber)
                            .Take(MaxPageSize)
                            .ToArray();

                    case QueryType.c:
                        // транзакции с номером документа в диапазоне
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber && x.DocumentNumber >= query.Param1Int && x.DocumentNumber <= query.Param2Int)
                            .OrderBy(x => x.Id)
                            .Take(MaxPageSize)
                            .ToArray();

                    case QueryType.s:
                        // транзакции с номером смены в диапазоне
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber && x.ShiftNumber >= query.Param1Int && x.ShiftNumber <= query.Param2Int)
                            .OrderBy(x => x.Id)
                            .Take(MaxPageSize)
                            .ToArray();

                    case QueryType.d:
                        // транзакции с датой документа в диапазоне (с точностью до секунд)
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber && x.DateTime >= query.Param1Date && x.DateTime <= query.Param2Date)
                            .OrderBy(x => x.Id)
                            .Take(MaxPageSize)
                            .ToArray();

                    case QueryType.cd:
                        // транзакции с номером документа и датой в указанных диапазонах
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber && x.DocumentNumber >= query.Param1Int && x.DocumentNumber <= query.Param2Int
                                && x.DateTime >= query.Param1Date && x.DateTime <= query.Param2Date)
                            .OrderBy(x => x.Id)
                            .Take(MaxPageSize)
                            .ToArray();

                    case QueryType.t:
                        // транзакции с id в диапазоне
                        return _storage.Db.Table<ShtrihMImport>()
                            .Where(x => x.DeviceNumber == deviceNumber && x.Id >= query.Param1Int && x.Id <= query.Param2Int)
                            .OrderBy(x => x.Id)
                            .Take(MaxPageSize)
                            .ToArray();

                    // The parser accepts r flags, so they end here; the exception propagates to
                    // the per-pass handler in DoBeginImport.
                    case QueryType.r:
                        // интервал закрытий смен/отчетов
                        // не поддерживается
                        throw new NotImplementedException("Тип выгрузки по отчетам не поддерживается");

                    default:
                        throw new NotImplementedException($"Неизвестный тип выгрузки {query.Type}");
                }
            }
        }

        /// <summary>
        /// Find returns null when the device has no cursor row yet; callers treat that as Id 0 and
        /// report 0.
        /// </summary>
        private ShtrihMCursor LoadCursor(string deviceNumber)
        {
            lock (_storage)
            {
                return _storage.Db.Find<ShtrihMCursor>(deviceNumber);
            }
        }

        /// <summary>
        /// Update-then-insert inside one database transaction acts as an upsert keyed on the device
        /// number. Update returns the number of rows changed, and 0 means no row existed yet.
        /// </summary>
        private void SaveCursor(string deviceNumber, long transactionId, int lastReportId)
        {
            lock (_storage)
            {
                _storage.Db.BeginTransaction();
                try
                {
                    var cursor = new ShtrihMCursor
                    {
                        DeviceNumber = deviceNumber,
                        LastTransactionId = transactionId,
                        LastReportId = lastReportId,
                    };

                    if (_storage.Db.Update(cursor) == 0)
                    {
                        _storage.Db.Insert(cursor);
                    }

                    _storage.Db.Commit();
                }
                catch (Exception)
                {
                    _storage.Db.Rollback();
                    // Rethrown after the rollback so that the current pass fails and is retried
                    // after SendErrorInterval.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the loop task so the caller can await the end of the current pass; before Start
        /// it returns null.
        /// </summary>
        public Task Stop()
        {
            _cancellationTokenSource?.Cancel();
            return _task;
        }
    }
}
