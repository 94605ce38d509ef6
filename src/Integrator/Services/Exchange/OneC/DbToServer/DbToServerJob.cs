/*
 * Runs a background loop that uploads queued 1C export records from local storage to the
 * integration API. Start launches the loop once. Each pass takes up to five unsent records in id
 * order, sends them one by one, marks them sent and then waits 60 seconds; API and other errors
 * are logged and followed by a 120 second wait. Storage reads and writes lock the storage object.
 * Stop cancels the token and returns the running task so callers can await shutdown, and progress
 * is reported through LogNormal and LogError.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Integrator.Services.Integrator;
using Integrator.Settings;
using Integrator.Storage;
using Integrator.Utils;
using NLog;

namespace Integrator.Services.Exchange.OneC.DbToServer
{
    public class DbToServerJob : IJob
    {
        private readonly ApplicationSettings _settings;
        private readonly LoginSettings _loginSettings;
        private readonly Storage.Storage _storage;
        private readonly IntegrationApiGateway _api;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only while the loop runs and cleared when it exits, so Stop before Start or after
        /// completion has nothing to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Pause after a completed pass; a pass that fails waits the longer SendErrorInterval
        /// instead.
        /// </summary>
        private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan SendErrorInterval = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Empty default handlers let the events be invoked without a null check.
        /// </summary>
        public event Action<string> LogNormal = a => { };
        public event Action<string> LogError = a => { };

        private Task _task;

        public DbToServerJob(ApplicationSettings settings, LoginSettings loginSettings, Storage.Storage storage)
        {
            _settings = settings;
            _loginSettings = loginSettings;
            _storage = storage;

            _api = new IntegrationApiGateway(_settings.ApiUrl);
        }

        public void Start()
        {
            // A second call throws even after the first run has finished, because _task is never
            // reset.
            if(_task != null) throw new InvalidOperationException("Job already started");

            _task = BeginExportImpl();
        }

        private async Task BeginExportImpl()
        {
            try
            {
                using (_cancellationTokenSource = new CancellationTokenSource())
                {
                    // The loop runs on the thread pool, and the using block disposes the token
                    // source once the loop ends.
                    await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Очень неожиданная ошибка отправки данных 1С на сервер");
                LogError("Очень неожиданная ошибка отправки данных 1С на сервер: " + ex.Message);
            }
            finally
            {
                // Cleared after disposal, so a later Stop sees null and skips cancelling.
                _cancellationTokenSource = null;
            }
        }

        private async Task DoBeginImport(CancellationToken cancellationToken)
        {
            _log.Debug($"Запуск отправки 1С данных на сервер {_settings.ApiUrl} для аккаунта {_loginSettings.AccountId}");
            LogNormal($"Запуск отправки 1С данных на сервер {_settings.ApiUrl} для аккаунта {_loginSettings.AccountId}");

            try
            {
                // Cancellation is checked once per pass; inside a pass it surfaces as
                // OperationCanceledException from the waits, which ends the loop through the outer
                // catch.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Loads at most five records, and any others wait for later passes. For
                        // example, 12 unsent records go out as 5, 5 and 2 over three passes, 60
                        // seconds apart.
                        var exports = LoadOneCExports();

                        foreach (var export in exports)
                        {
                            try
                            {
                                // An export is marked sent after the upload succeeds, or once the
                                // server rejects it as a bad request (400), so it no longer holds the
                                // queue; on any other failure it stays unsent and is retried in a
                                // later pass.
                                await _api.SendData(_loginSettings.GetKey(), export.Guid, export.Data, cancellationToken).ConfigureAwait(false);
                                SaveDataAsSent(export);

                                _log.Debug($"Данные {export.Id} принятые {export.CreatedAt} отправлены на сервер");
                                LogNormal($"Данные {export.Id} принятые {export.CreatedAt} отправлены на сервер");
                            }
                            catch (ApiRequestFailedException e) when(e.StatusCode == 400)
                            {
                                _log.Error(e, $"Отправка 1С данных {export.Id}({export.Guid}) от {export.CreatedAt} завершилась ошибкой");
                                LogError($"Отправка 1С данных {export.Id}({export.Guid}) от {export.CreatedAt} завершилась ошибкой");
                                SaveDataAsSent(export);
                            }
                        }

                        await Task.Delay(SendDelay, cancellationToken).ConfigureAwait(false);

                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the outer catch ends the loop; otherwise the general handler
                        // would treat cancellation as an error and wait.
                        throw;
                    }
                    catch (ApiRequestFailedException e)
                    {
                        _log.Error(e, "Ошибка отправки 1С данных на сервер");
                        if (e.StatusCode == 401)
                        {
                            LogError("Ошибка отправки 1С данных на сервер: ошибка авторизации");
                        }
                        else
                        {
                            LogError($"Ошибка отправки 1С данных на сервер: {e.StatusCode}, {e.ResponsePhrase}");
                        }

                        // A failure other than 400 on one record abandons the rest of the pass,
                        // and those still-unsent records are loaded again after this wait.
                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Неожиданная ошибка отправки 1С данных на сервер");
                        LogError("Неожиданная ошибка отправки 1С данных на сервер: " + ex.Message);

                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {

            }

            _log.Debug("Отправка 1С данных на сервер остановлена");
            LogNormal("Отправка 1С данных на сервер остановлена");

        }

        private void SaveDataAsSent(OneCExport export)
        {
            // Locks on the storage instance, so other code that locks the same object is held off
            // during the update.
            lock (_storage)
            {
                export.IsSent = true;
                export.SentAt = SystemTime.Now();

                _storage.Db.Update(export);
            }
        }

        private OneCExport[] LoadOneCExports()
        {
            lock (_storage)
            {
                // The unsent filter, the id ordering and the five-row limit are all part of the
                // table query.
                return _storage.Db
                    .Table<OneCExport>()
                    .Where(x => x.IsSent == false)
                    .OrderBy(x => x.Id)
                    .Take(5)
                    .ToArray();
            }
        }

        public Task Stop()
        {
            // Returns the loop's task so the caller can await a full stop; before Start this is
            // null.
            _cancellationTokenSource?.Cancel();
            return _task;
        }
    }
}
