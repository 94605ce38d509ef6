/*
 * Polls the integration API in a background loop for ShtrihM transactions after the highest Id
 * already stored, and inserts each batch into local storage. It waits 60 seconds between polls, or
 * 120 after most failures. Start launches the loop once on the thread pool, and Stop cancels it
 * through the shared token source and hands back its task. The starting Id comes from storage,
 * else from the server for the configured initial load date, else 0. A settings flag can wipe
 * stored imports first, after which the flag is cleared and saved. Progress and errors go both to
 * NLog and to the LogNormal and LogError events.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Integrator.Services.Integrator;
using Integrator.Settings;
using Integrator.Storage;
using NLog;
using OneCIntegrator.Models.ShtrihM;


namespace Integrator.Services.Exchange.ShtrihM.ServerToDb
{
	public class ServerToShtrihMDbJob : IJob
	{
		private readonly ApplicationSettings _settings;
		private readonly LoginSettings _loginSettings;
		private readonly IntegrationSettings _integrationSettings;
		private readonly Storage.Storage _storage;
		private readonly AppSettingsManager _settingsManager;
		private readonly IntegrationApiGateway _api;

		/// <summary>
		/// Set only while BeginExportImpl runs and null before and after, so Stop on a job that has
		/// not started or has finished cancels nothing.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		private Task _task;

		private static readonly TimeSpan LoadDelay = TimeSpan.FromSeconds(60);
		/// <summary>
		/// Used after API failures other than 400 and after unexpected exceptions; a 400 only waits
		/// the normal LoadDelay.
		/// </summary>
		private static readonly TimeSpan SendErrorInterval = TimeSpan.FromSeconds(120);

		private readonly Logger _log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Both events start with a no-op handler, so they can be invoked with no subscribers
		/// without a null check.
		/// </summary>
		public event Action<string> LogNormal = log => { };
		public event Action<string> LogError = log => { };

		public ServerToShtrihMDbJob(ApplicationSettings settings, LoginSettings loginSettings, IntegrationSettings integrationSettings, Storage.Storage storage, AppSettingsManager settingsManager)
		{
			_settings = settings;
			_loginSettings = loginSettings;
			_integrationSettings = integrationSettings;
			_storage = storage;
			_settingsManager = settingsManager;
			// The Uri constructor inside the gateway throws if ApiUrl is not an absolute URL, so a
			// bad setting fails here rather than at the first poll.
			_api = new IntegrationApiGateway(_settings.ApiUrl);
		}

		public void Start()
		{
			// _task is never reset, so an instance runs at most once, even after Stop.
			if (_task != null)
				throw new InvalidOperationException("Job already started");

			_task = BeginExportImpl();
		}

		private async Task BeginExportImpl()
		{
			try
			{
				// The source is disposed when the loop exits, and the finally then clears the
				// field so later Stop calls skip it.
				using (_cancellationTokenSource = new CancellationTokenSource())
				{
					// Task.Run moves the loop onto the thread pool, so Start returns without
					// waiting for the first request.
					await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token))
							  .ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				_log.Error(e, "Очень неожиданная ошибка загрузки данных для 1С с сервер");
				LogError("Очень неожиданная ошибка загрузки данных для 1С с сервер: " + e.Message);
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
						if (_integrationSettings.ShtrihM.ShouldClearStoredImportData)
						{
							_log.Debug("Очищаем загруженные с сервера данные для 1С");
							LogNormal("Очищаем загруженные с сервера данные для 1С");
							// Locks the shared Storage instance, the same object ShtrihMToDbJob
							// locks, so the two jobs never use the database at once.
							lock (_storage)
								_storage.Db.DeleteAll<Storage.ShtrihMImport>();
							// The flag is reset and saved only after the delete succeeds; if the
							// delete throws, the flag stays set and the next pass retries it.
							_integrationSettings.ShtrihM.ShouldClearStoredImportData = false;
							_settingsManager.Save(_integrationSettings);
							_log.Debug("Загруженные с сервера данные для 1С очищены");
							LogNormal("Загруженные с сервера данные для 1С очищены");
						}

						// Fallback chain. With an empty table and no InitialLoadDate, both lookups
						// give null and lastId is 0. Once any row is stored, the server lookup
						// never runs again.
						long lastId = LoadLastImportId() ?? await LoadInitialImportIdFromServer(cancellationToken) ?? 0;

						try
						{
							var data = await _api.LoadDataShtrihM(_loginSettings.GetKey(), lastId, cancellationToken)
												 .ConfigureAwait(false);
							// An empty batch waits and skips the later delay, so each pass waits
							// exactly once.
							if (data.Transactions == null || data.Transactions.Count == 0)
							{
								await Task.Delay(LoadDelay, cancellationToken).ConfigureAwait(false);
								continue;
							}

							// The next pass resumes from the highest Id in storage, not from the
							// response, so the order of this batch does not affect resumption.
							SaveData(data);
							var lastTransaction = data.Transactions.Last();
							_log.Debug($"Загружено {data.Transactions.Count} транзакций с сервера, последняя {lastTransaction.Id} от {lastTransaction.DateTime:dd.MM.yyyy HH:mm:ss}");

							// The debug log always records the batch, but the user-facing log
							// skips batches whose last transaction predates InitialLoadDate.
							if (IsAfterInitialLoadDate(lastTransaction))
								LogNormal($"Загружено {data.Transactions.Count} транзакций с сервера, последняя {lastTransaction.Id} от {lastTransaction.DateTime:dd.MM.yyyy HH:mm:ss}");
						}
						catch (ApiRequestFailedException e) when (e.StatusCode == 400)
						{
							_log.Error(e, "Загрузка данных для 1С с сервера завершилась ошибкой");
							LogError("Загрузка данных для 1С с сервера завершилась ошибкой");
						}

						await Task.Delay(LoadDelay, cancellationToken).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						// Rethrown so a cancelled request or delay leaves the loop instead of
						// being logged by the general handler below as an error.
						throw;
					}
					catch (ApiRequestFailedException e)
					{
						_log.Error(e, "Ошибка загрузки данных для 1С с сервера");
						if (e.StatusCode == 401)
							LogError("Ошибка загрузки данных для 1С с сервера: ошибка авторизации");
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
			}

			_log.Debug("Загрузка данных для 1С с сервера остановлена");
			LogNormal("Загрузка данных для 1С с сервера остановлена");
		}

		private bool IsAfterInitialLoadDate(ShtrihMImportTransaction import)
		{
			// With no InitialLoadDate, every transaction counts as after it.
			if (_integrationSettings.ShtrihM.InitialLoadDate != null)
				return _integrationSettings.ShtrihM.InitialLoadDate <= import.DateTime;
			return true;
		}

		private void SaveData(ShtrihMImportResponse data)
		{
			lock (_storage)
			{
				// The offset timestamp from the server is stored as local time.
				_storage.Db.InsertAll(data.Transactions.Select(x => new Storage.ShtrihMImport()
				{
					Id = x.Id,
					TransactionId = x.TransactionId,
					DateTime = x.DateTime.LocalDateTime,
					Type = x.Type,
					CashierCode = x.CashierCode,
					DeviceNumber = x.DeviceNumber,
					ShiftNumber = x.ShiftNumber,
					DocumentNumber = x.DocumentNumber,
					PosNumber = x.PosNumber,
					Field8 = x.Field8,
					Field9 = x.Field9,
					Field10 = x.Field10,
					Field11 = x.Field11,
					Field12 = x.Field12
				}), true);
			}
		}

		private long? LoadLastImportId()
		{
			// Returns null when the table is empty, which triggers the server fallback in the
			// loop.
			lock (_storage)
				return _storage.Db.Table<Storage.ShtrihMImport>()
							   .OrderByDescending(x => x.Id)
							   .FirstOrDefault()?.Id;
		}

		private async Task<long?> LoadInitialImportIdFromServer(CancellationToken cancellationToken)
		{
			// With no date configured, the loop falls through to starting from Id 0.
			if (!_integrationSettings.ShtrihM.InitialLoadDate.HasValue)
				return null;

			// ToUniversalTime treats a date of Unspecified kind as local time before conversion.
			return await _api.GetInitialShtrihMImportId(_loginSettings.GetKey(),
				_integrationSettings.ShtrihM.InitialLoadDate.Value.ToUniversalTime(),
				cancellationToken);
		}

		public Task Stop()
		{
			// Returns null if Start was never called; otherwise the caller can await the loop's
			// exit.
			_cancellationTokenSource?.Cancel();

			return _task;
		}
	}
}
