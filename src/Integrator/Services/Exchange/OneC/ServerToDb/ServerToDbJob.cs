/*
 * Polls the integration API for 1C import data and inserts each received batch as an unsent
 * OneCImport row, which DbToOneCJob later writes out. The id sent with each request is the Guid of
 * the newest stored row. When the table is empty, the id comes from a server lookup by
 * InitialLoadDate, so each request continues from the last batch saved. A settings flag can make
 * the loop wipe the table first, which restarts the sequence from the initial id. Start and Stop
 * follow the same single-run pattern as the other jobs: one token source lives for the loop's
 * lifetime.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Integrator.Services.Exchange.OneC.Models.Import;
using Integrator.Services.Integrator;
using Integrator.Settings;
using Integrator.Storage;
using Integrator.Utils;
using NLog;

namespace Integrator.Services.Exchange.OneC.ServerToDb
{
	public class ServerToDbJob: IJob
	{
		public event Action<string> LogNormal = a => { };
		public event Action<string> LogError = a => { };

		/// <summary>
		/// Normal polling pause, also used when the server has nothing new.
		/// </summary>
		private static readonly TimeSpan LoadDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Longer pause used after an API failure other than 400 or an unexpected error.
        /// </summary>
        private static readonly TimeSpan SendErrorInterval = TimeSpan.FromSeconds(120);

		private readonly ApplicationSettings _settings;
		private readonly LoginSettings _loginSettings;
        private readonly IntegrationSettings _integrationSettings;
		private readonly Storage.Storage _storage;
        private readonly AppSettingsManager _settingsManager;
        private readonly IntegrationApiGateway _api;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public ServerToDbJob(ApplicationSettings settings, LoginSettings loginSettings, IntegrationSettings integrationSettings, Storage.Storage storage, AppSettingsManager settingsManager)
		{
			_settings = settings;
            _loginSettings = loginSettings;
            _integrationSettings = integrationSettings;
			_storage = storage;
            _settingsManager = settingsManager;
            // The gateway is built once from ApiUrl, so a later change to that setting is not seen
            // by this job.
            _api = new IntegrationApiGateway(_settings.ApiUrl);
		}

		private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

		public void Start()
		{
			if (_task != null) throw new InvalidOperationException("Job already started");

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
                _log.Error(e, "Очень неожиданная ошибка загрузки данных для 1С с сервера");
				LogError("Очень неожиданная ошибка загрузки данных для 1С с сервера: " + e.Message);
			}
			finally
			{
				_cancellationTokenSource = null;
			}
		}

        private async Task DoBeginImport(CancellationToken cancellationToken)
        {
            _log.Debug($"Запуск загрузки данных для 1С с сервера {_settings.ApiUrl} для аккаунта {_loginSettings.AccountId}");
            LogNormal($"Запуск загрузки данных для 1С с сервера {_settings.ApiUrl} для аккаунта {_loginSettings.AccountId}");
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Checked on every pass. Emptying the table makes LoadLastImportId return
                        // null, so the id is fetched again from the server below.
                        if (_integrationSettings.ShouldClearStoredImportData)
                        {
                            _log.Debug("Очищаем загруженные с сервера данные для 1С");
                            LogNormal("Очищаем загруженные с сервера данные для 1С");

                            lock (_storage)
                                _storage.Db.DeleteAll<OneCImport>();

                            _integrationSettings.ShouldClearStoredImportData = false;
                            _settingsManager.Save(_integrationSettings);

                            _log.Debug("Загруженные с сервера данные для 1С очищены");
                            LogNormal("Загруженные с сервера данные для 1С очищены");
                        }

                        // Newest stored Guid first, then the server's initial id. This is still
                        // null when InitialLoadDate is unset, and that null is passed to LoadData.
                        var importId = LoadLastImportId() ?? await LoadInitialImportIdFromServer(cancellationToken);

                        try
                        {
                            (Guid loadedImportId, ImportData data) =
                                await _api.LoadData(_loginSettings.GetKey(), importId, _integrationSettings.InitialLoadDate, cancellationToken).ConfigureAwait(false);

                            // No data means nothing new; the loop waits and polls again with the
                            // same id.
                            if (data == null)
                            {
                                await Task.Delay(LoadDelay, cancellationToken).ConfigureAwait(false);
                                continue;
                            }

                            // The whole batch is stored with loadedImportId, which the next pass
                            // sends as importId. The date check below only limits logging, not
                            // what is saved.
                            SaveData(data, loadedImportId);

                            foreach (var report in data.SaleReports)
                            {
                                var printedDate = report.GetPrettyOpeningDate();
                                // Reports opened before InitialLoadDate are saved but not logged.
                                if (!IsAfterInitialLoadDate(report))
                                    continue;
                                LogNormal($"Данные о смене {report.ShiftNumber} от {printedDate} устройства {data.KKTSerialNumber} загружены с сервера");
                            }
                        }
                        catch (ApiRequestFailedException e) when (e.StatusCode == 400)
                        {
                            // A 400 is handled here and followed by the normal delay; other API
                            // status codes go to the outer handler and its longer pause.
                            _log.Error(e, "Загрузка данных для 1С с сервера завершилась ошибкой");
                            LogError("Загрузка данных для 1С с сервера завершилась ошибкой");
                        }

                        await Task.Delay(LoadDelay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so cancellation ends the loop instead of being logged.
                        throw;
                    }
                    catch (ApiRequestFailedException e)
                    {
                        _log.Error(e, "Ошибка загрузки данных для 1С с сервера");

                        // A 401 is reported as an authorization error without the status phrase.
                        if (e.StatusCode == 401)
                            LogError($"Ошибка загрузки данных для 1С с сервера: ошибка авторизации");
                        else
                            LogError($"Ошибка загрузки данных для 1С с сервера: {e.StatusCode}, {e.ResponsePhrase}");

                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Неожиданная ошибка загрузки данных для 1С с сервера");
                        LogError("Неожиданная ошибка загрузки данных для 1С с сервера: " + e.Message);
                        await Task.Delay(SendErrorInterval, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // pass
            }
            _log.Debug("Загрузка данных для 1С с сервера остановлена");
            LogNormal("Загрузка данных для 1С с сервера остановлена");
        }

        private bool IsAfterInitialLoadDate(ImportDataSaleReport report)
        {
            try
            {
                // No InitialLoadDate accepts every report. The comparison is inclusive, so a
                // report opened exactly at that date counts.
                return _integrationSettings.InitialLoadDate == null || _integrationSettings.InitialLoadDate <= report.GetOpeningDate();
            }
            catch (Exception e)
            {
                _log.Error(e, "Ошибка разбора даты отчета " + report.OpeningDate);
                // An unparsable date is treated as after the cut-off, so the report is still
                // logged.
                return true;
            }
        }

		private void SaveData(ImportData data, Guid id)
		{
			lock (_storage)
			{
				// Rows start unsent. Data is ImportData serialized again, not the raw response.
				_storage.Db.Insert(new OneCImport
				{
                    Guid = id,
					IsSent = false,
					CreatedAt = SystemTime.Now(),
					Data = XmlSerializer.XmlSerialize(data)
				});
			}
		}

        private Guid? LoadLastImportId()
		{
			lock (_storage)
            {
                // The newest row is chosen by Id, not CreatedAt.
                var importData = _storage.Db.Table<OneCImport>()
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();
                return importData == null ? null : importData.Guid;
            }
		}

        private Task<Guid?> LoadInitialImportIdFromServer(CancellationToken cancellationToken)
        {
            if (_integrationSettings.InitialLoadDate == null)
                return Task.FromResult<Guid?>(null);
            // The date is converted to UTC before it is sent.
            return _api.GetInitialOneCImportId(_loginSettings.GetKey(), _integrationSettings.InitialLoadDate.Value.ToUniversalTime(), cancellationToken);
        }

		public Task Stop()
		{
			// Returns null if Start was never called.
			_cancellationTokenSource?.Cancel();
			return _task;
		}
	}
}
