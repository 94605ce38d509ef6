/*
 * Watches for a flag file and, once it appears, parses the import file into a goods catalog. It
 * stores the catalog as one JSON row, rewrites the start of the file and deletes the flag. Start
 * runs the loop once on the thread pool and Stop cancels it through the shared token source.
 * Without a flag the loop waits FilePollingInterval; after an import or any error it waits
 * PollingErrorInterval. Progress and failures go both to NLog and to the LogNormal and LogError
 * events.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Integrator.Storage;
using Integrator.Utils;
using NLog;

namespace Integrator.Services.Exchange.ShtrihM.ShtrihMToDb
{
	public class ShtrihMToDbJob : IJob
	{
		/// <summary>
		/// Code page 1251 is used for reading the import file, writing it back and the error log.
		/// </summary>
		public static readonly Encoding ReportEncoding = Encoding.GetEncoding(1251);

		private readonly Logger _log = LogManager.GetCurrentClassLogger();
		private readonly ShtrihMExchangeSettings _settings;
		private readonly Storage.Storage _storage;

		private CancellationTokenSource _cancellationTokenSource;
		private Task _task;

		public event Action<string> LogNormal = _ => { };
		public event Action<string> LogError = _ => { };

		public ShtrihMToDbJob(ShtrihMExchangeSettings settings, Storage.Storage storage)
		{
			_settings = settings;
			_storage = storage;
		}

		public void Start()
		{
			if (_task != null)
				throw new InvalidOperationException("Job already started");

			_task = BeginImportImpl();
		}

		private async Task BeginImportImpl()
		{
			try
			{
				// Disposed when the loop ends; the finally then clears the field so Stop does
				// nothing on a finished job.
				using (_cancellationTokenSource = new CancellationTokenSource())
				{
					await Task.Run(() => DoBeginImport(_cancellationTokenSource.Token))
							  .ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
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
			_log.Debug("Начало загрузки 1С данных из " + _settings.ImportFilePath + ", файл-флаг " + _settings.FlagFilePath);
			LogNormal("Начало загрузки 1С данных из " + _settings.ImportFilePath + ", файл-флаг " + _settings.FlagFilePath);

			try
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						if (!File.Exists(_settings.FlagFilePath))
						{
							await Task.Delay(_settings.FilePollingInterval, cancellationToken)
									  .ConfigureAwait(false);
							continue;
						}

						try
						{
							_log.Debug("Начинаем загрузку 1C данных из " + _settings.ImportFilePath + " по файлу-флагу " + _settings.FlagFilePath);
							LogNormal("Начинаем загрузку 1C данных из " + _settings.ImportFilePath + " по файлу-флагу " + _settings.FlagFilePath);
							ReadFile(_settings.ImportFilePath);
							_log.Debug("Загрузка 1C данных успешно завершена");
							LogNormal("Загрузка 1C данных успешно завершена");
						}
						finally
						{
							DeleteFileFlagIfNecessary(_settings.FlagFilePath);
						}

						// After a processed flag, the loop waits the error interval (60 s by
						// default) rather than the shorter polling interval.
						await Task.Delay(_settings.PollingErrorInterval, cancellationToken)
								  .ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						throw;
					}
					catch (Exception e)
					{
						_log.Error(e, "Неожиданная ошибка загрузки 1С данных");
						LogError("Неожиданная ошибка загрузки 1С данных: " + e.Message);

						await Task.Delay(_settings.PollingErrorInterval, cancellationToken)
								  .ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}

			_log.Debug("Загрузка 1С данных остановлена");
			LogNormal("Загрузка 1С данных остановлена");
		}

		/// <summary>
		/// Failures are only logged, never thrown, so a delete error inside the finally cannot
		/// replace an exception coming from ReadFile.
		/// </summary>
		private void DeleteFileFlagIfNecessary(string fileFlagPath)
		{
			try
			{
				if (File.Exists(fileFlagPath))
				{
					File.Delete(fileFlagPath);
					_log.Debug("Удален файл-флаг загрузки справочника " + fileFlagPath);
					LogNormal("Удален файл-флаг загрузки справочника " + fileFlagPath);
				}
			}
			catch (Exception e)
			{
				_log.Error(e, "Не удалось удалить файл-флаг загрузки справочника " + fileFlagPath);
				LogError("Не удалось удалить файл-флаг загрузки справочника " + fileFlagPath + ": " + e.Message);
			}
		}

		private void ReadFile(string importFilePath)
		{
			// ReadWrite access with FileShare.Read lets other processes read but not write while
			// the file is open. The reader and writer share this stream and its position.
			using (var fileStream = new FileStream(importFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
			using (var reader = new StreamReader(fileStream, ReportEncoding))
			using (var writer = new StreamWriter(fileStream, ReportEncoding))
			using (var errorLog = new ErrorLog(importFilePath, ReportEncoding))
			{
				// Lines written back end in CRLF.
				writer.NewLine = "\r\n";
				var parser = new global::App.GoodsUploading.Exchange.ShtrihM.FileImportParser();
				var data = parser.Process(reader, errorLog);

				//Перед сохранением устройству невозможно отдавать данные	
				Save(data);
				//только после выгрузки заполняем файл обратно
				fileStream.Seek(0, SeekOrigin.Begin);
				// The file is read again from the start to get the first line unchanged.
				var firstLine = reader.ReadLine();
				fileStream.Seek(0, SeekOrigin.Begin);
				writer.WriteLine(firstLine);
				// The file is not truncated: the first line is rewritten in place and '@' replaces
				// the first character of the second line, leaving the rest as it was.
				writer.Write('@');
				writer.Flush();
				// Flush(true) also asks the OS to write its buffers to disk, so the marker
				// survives before success is reported.
				fileStream.Flush(true);
				_log.Debug($"Загружено {data.Groups.Count} групп и {data.Products.Count} товаров");
				LogNormal($"Загружено {data.Groups.Count} групп и {data.Products.Count} товаров");
			}
		}

		private void Save(OneCIntegrator.Models.ShtrihM.Export.ShtrihMGoodsCatalog data)
		{
			lock (_storage)
			{
				// The whole catalog is stored as one row with a new Guid and the current time.
				_storage.Db.BeginTransaction();
				try
				{
					_storage.Db.Insert(new ShtrihMExport
									   {
										   Guid = Guid.NewGuid(),
										   CreatedAt = SystemTime.Now(),
										   Data = JsonSerializer.JsonSerialize(data)
									   });
					_storage.Db.Commit();
				}
				finally
				{
					// Still being in a transaction means Insert or Commit threw, so the row is
					// rolled back and the exception propagates.
					if (_storage.Db.IsInTransaction)
						_storage.Db.Rollback();
				}
			}
		}

		public Task Stop()
		{
			// Returns null if Start was never called.
			_cancellationTokenSource?.Cancel();

			return _task;
		}
	}
}
