/*
 * Uploads locally stored ShtrihMExport rows to the integration API. Each pass takes up to five of
 * the oldest unsent rows by Id and sends them one by one with the account key and the row's Guid.
 * Each row is marked as sent in storage, then the loop waits a minute. A failure other than a 400
 * aborts the rest of the pass, and those rows are picked up again later. Start and Stop share a
 * token source that lives only while the loop runs.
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

namespace Integrator.Services.Exchange.ShtrihM.DbToServer
{
	public class ShtrihMDbToServerJob: IJob
	{
		public event Action<string> LogNormal = a => { };
		public event Action<string> LogError = a => { };

        /// <summary>
        /// Pause after each completed pass, including a pass with nothing to send.
        /// </summary>
        private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Longer pause after an API failure other than 400 or an unexpected error.
        /// </summary>
        private static readonly TimeSpan SendErrorInterval = TimeSpan.FromSeconds(120);

		private readonly ApplicationSettings _settings;
		private readonly LoginSettings _loginSettings;
		private readonly Storage.Storage _storage;
		private readonly IntegrationApiGateway _api;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

		public ShtrihMDbToServerJob(ApplicationSettings settings, LoginSettings loginSettings, Storage.Storage storage)
		{
			_settings = settings;
            _loginSettings = loginSettings;
            _storage = storage;
            // The gateway is built once from ApiUrl when the job is constructed.
            _api = new IntegrationApiGateway(_settings.ApiUrl);
		}

		private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

		public void Start()
		{
			if (_task != null)
				throw new InvalidOperationException("Job already started");

			_task = BeginExportImpl();
		}

        private async Task BeginExportImpl()
		{
			try
			{
				using (_cancellationTokenSource = new CancellationTokenSource())
				{
                    await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token)).ConfigureAwait(false);
				}
			}
			catch(Exception e)
			{
                _log.Error(e, "Очень неожиданная ошибка отправки данных 1С на сервер");
				LogError("Очень неожиданная ошибка отправки данных 1С на сервер: " + e.Message);
			}
			finally
			{
				_cancellationTokenSource = null;
			}
		}

        private async Task DoBeginImport(CancellationToken cancellationToken)
        {
            _log.Debug($"Запуск отправки 1С данных на сервер {_settings.ApiUrl} для аккаунта {_loginSettings.AccountId}");
            LogNormal($"Запуск отправки 1С данных на сервер {_settings.ApiUrl} для аккаунта {_loginSettings.AccountId}");
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var exports = LoadShtrihMExports();
                        // Rows are sent one at a time. Rows already marked before a failure stay
                        // sent, and the unsent rest are the first ones taken on the next pass.
                        foreach (var export in exports)
                        {
                            try
                            {
                                // An export is marked as sent after the upload returns, or once the
                                // server rejects it as a bad request (400), so it no longer holds
                                // the queue; any other failure leaves it unsent and it is retried
                                // on a later pass.
                                await _api.SendDataShtrihM(_loginSettings.GetKey(), export.Guid, export.Data, cancellationToken).ConfigureAwait(false);

                                SaveDataAsSent(export);

                                _log.Debug($"Данные {export.Id} принятые {export.CreatedAt} отправлены на сервер");
                                LogNormal($"Данные {export.Id} принятые {export.CreatedAt} отправлены на сервер");
                            }
                            catch (ApiRequestFailedException e) when (e.StatusCode == 400)
                            {
                                _log.Error(e, $"Отправка 1С данных {export.Id}({export.Guid}) от {export.CreatedAt} завершилась ошибкой");
                                LogError($"Отправка 1С данных {export.Id}({export.Guid}) от {export.CreatedAt} завершилась ошибкой");
                                SaveDataAsSent(export);
                            }
                        }

                        // At most five rows go per pass, so a backlog drains at about five rows
                        // per minute plus send time.
                        await Task.Delay(SendDelay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so cancellation ends the loop through the outer handler.
                        throw;
                    }
                    catch (ApiRequestFailedException e)
                    {
                        _log.Error(e, "Ошибка отправки 1С данных на сервер");

                        // A 401 is reported as an authorization error without the status phrase.
                        if (e.StatusCode == 401)
                            LogError($"Ошибка отправки 1С данных на сервер: ошибка авторизации");
                        else
                            LogError($"Ошибка отправки 1С данных на сервер: {e.StatusCode}, {e.ResponsePhrase}");

                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Неожиданная ошибка отправки 1С данных на сервер");
                        LogError("Неожиданная ошибка отправки 1С данных на сервер: " + e.Message);
                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // pass
            }
            _log.Debug("Отправка 1С данных на сервер остановлена");
            LogNormal("Отправка 1С данных на сервер остановлена");
        }

        private void SaveDataAsSent(ShtrihMExport export)
		{
			lock (_storage)
			{
				export.IsSent = true;
				export.SentAt = SystemTime.Now();
				_storage.Db.Update(export);
			}
		}

		/// <summary>
		/// Take(5) caps a pass at five rows, ordered by Id so older rows are sent first.
		/// </summary>
		private ShtrihMExport[] LoadShtrihMExports()
		{
			lock (_storage)
			{
                return _storage.Db.Table<ShtrihMExport>()
                    .Where(x => x.IsSent == false)
                    .OrderBy(x => x.Id)
                    .Take(5)
                    .ToArray();
			}
		}

		public Task Stop()
		{
			// Returns null if Start was never called. After the loop has ended it returns the
			// finished task.
			_cancellationTokenSource?.Cancel();
			return _task;
		}
	}
}
