/*
 * Polls the configured folder for the goods export under its one or two names and passes every
 * file it can open exclusively to the importer in one call, then waits a minute and repeats until
 * stopped. Start launches the loop once on a pool thread. Stop cancels the loop and returns its
 * task, so the caller can await the end. Files stay locked through the import and are closed
 * afterwards even if it throws. A failed pass is logged and followed by a two-minute wait instead
 * of one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    /// <summary>
    /// Background loop that hands the accounting system's goods export files to FileImporterImpl.
    /// </summary>
    public class OneCToDbJob : IJob
    {
        /// <summary>
        /// Empty handlers let the job raise these events with no subscriber and no null check.
        /// </summary>
        public event Action<string> LogNormal = a => { };
        public event Action<string> LogError = a => { };

        private static readonly TimeSpan LoadDelay = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan LoadErrorInterval = TimeSpan.FromSeconds(120);

        private readonly OneCExchangeSettings _settings;
        private readonly FileImporterImpl _importer;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

        public OneCToDbJob(OneCExchangeSettings settings, FileImporterImpl importer)
        {
            _settings = settings;
            _importer = importer;
        }

        public void Start()
        {
            // A second Start throws even after the loop has ended, since _task is never cleared.
            if (_task != null) throw new InvalidOperationException("Job already started");

            _task = BeginImportImpl();
        }

        private async Task BeginImportImpl()
        {
            try
            {
                // Stop reads the source from this field; it is disposed when the loop ends, and
                // the finally clears it, so a late Stop cancels nothing.
                using (_cancellationTokenSource = new CancellationTokenSource())
                {
                    await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token)).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Only reached by exceptions thrown outside the per-pass handling, such as
                // Path.Combine failing on a null folder in the start-up logging.
                _log.Error(e, "Очень неожиданная ошибка загрузки 1С данных");
                LogError("Очень неожиданная ошибка загрузки 1С данных: " + e.Message);
            }
            finally
            {
                _cancellationTokenSource = null;
            }
        }

        private async Task DoBeginImport(CancellationToken cancellationToken)
        {
            _log.Debug("Начало загрузки 1С данных из " + Path.Combine(_settings.FolderPath, _settings.FileGoodsName));
            LogNormal("Начало загрузки 1С данных из " + Path.Combine(_settings.FolderPath, _settings.FileGoodsName));

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var files = OpenFiles();
                        try
                        {
                            if (files.Count > 0)
                            {
                                _importer.Import(files);
                                _log.Debug("Загрузка 1C данных завершена");
                                LogNormal("Загрузка 1C данных завершена");
                            }
                        }
                        finally
                        {
                            // Streams are closed even when Import throws, so the next pass can
                            // lock the files again.
                            foreach (var file in files)
                                file.Stream.Dispose();
                        }

                        // A cancel during this wait throws OperationCanceledException; the inner
                        // catch rethrows it, so the outer catch ends the loop instead of logging
                        // an error.
                        await Task.Delay(LoadDelay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Неожиданная ошибка загрузки 1С данных");
                        LogError("Неожиданная ошибка загрузки 1С данных: " + e.Message);

                        await Task.Delay(LoadErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // pass
            }

            _log.Debug("Загрузка 1С данных остановлена");
            LogNormal("Загрузка 1С данных остановлена");
        }

        /// <summary>
        /// A file that another process still holds is left for the next pass.
        /// </summary>
        private List<OpenedFile> OpenFiles()
        {
            var files = new List<OpenedFile>();
            // Distinct drops the second name when both settings are equal, so one file is not
            // opened twice under FileShare.None.
            foreach (var name in new[] { _settings.FileGoodsName, _settings.FileGoodsName2 }.Distinct())
            {
                var path = Path.Combine(_settings.FolderPath, name);
                // A missing file is skipped silently; a null name instead makes Path.Combine
                // throw, and that fails the whole pass.
                if (!File.Exists(path))
                    continue;

                try
                {
                    files.Add(new OpenedFile
                    {
                        Path = path,
                        Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)
                    });
                }
                catch (IOException e)
                {
                    _log.Debug(e, "Файл 1С данных " + path + " пока недоступен");
                }
            }

            return files;
        }

        public Task Stop()
        {
            // Before Start, both the source and the task are null; after the loop ends, only the
            // finished task is returned.
            _cancellationTokenSource?.Cancel();
            return _task;
        }
    }
}
