/*
 * Runs a sync session. The constructor reads the application, login and integration settings and
 * opens one storage file per account. It then builds four jobs, choosing the ShtrihM or 1C class
 * for each by exchange type, subscribes to their log events and starts them. Log lines are added
 * to Log on the UI thread. Logout and settings editing both go through
 * StopServicesAndExecuteAction, which detaches logging, stops every job, disposes the storage and
 * only then runs the follow-up action.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Integrator.Infrastructure;
using Integrator.Presentation.Login;
using Integrator.Services.Exchange;
using Integrator.Services.Exchange.OneC.DbToOneC;
using Integrator.Services.Exchange.OneC.DbToServer;
using Integrator.Services.Exchange.OneC.OneCToDb;
using Integrator.Services.Exchange.OneC.ServerToDb;
using Integrator.Services.Exchange.ShtrihM.DbToServer;
using Integrator.Services.Exchange.ShtrihM.DbToShtrihM;
using Integrator.Services.Exchange.ShtrihM.ServerToDb;
using Integrator.Services.Exchange.ShtrihM.ShtrihMToDb;
using Integrator.Settings;
using Integrator.Storage;

namespace Integrator.Presentation.Syncing
{
    public class SyncingViewModel
    {
        private readonly IAppShell _appShell;
        private readonly AppSettingsManager _settingsManager;
        private readonly AppController _appController;
        
        /// <summary>
        /// Shared by all four jobs; it is created before them and disposed only after all of them
        /// have stopped.
        /// </summary>
        private readonly Storage.Storage _storage;
        private readonly IJob _oneCToDb;
        private readonly IJob _dbToOneC;
        private readonly IJob _dbToServer;
        private readonly IJob _serverToDb;

        public string LogsDir { get; } = App.LogsDir;
        
        public string FolderPath { get; }

        /// <summary>
        /// True while a stop is in progress; it guards StopServicesAndExecuteAction against running
        /// twice.
        /// </summary>
        public Observable<bool> IsStopping { get; }

        public ObservableCollection<LogMessage> Log { get; }

        public SyncingViewModel(IAppShell appShell, AppSettingsManager settingsManager, AppController appController)
        {
            _appShell = appShell;
            _settingsManager = settingsManager;
            _appController = appController;

            var appSettings = _settingsManager.LoadOrDefault<ApplicationSettings>();
            var loginSettings = _settingsManager.LoadOrDefault<LoginSettings>();
            var settings = _settingsManager.LoadOrDefault<IntegrationSettings>();

            Log = new ObservableCollection<LogMessage>();

            // For ShtrihM the shown folder is the directory of its export file; otherwise it is
            // the 1C exchange folder.
            FolderPath = settings.ExchangeType == ExchangeTypes.ShtrihM ? Path.GetDirectoryName(settings.ShtrihM.ExportFilePath) : settings.FolderPath;

            IsStopping = new Observable<bool>(false);

            // This must run before the job factories, which pass _storage into each job; otherwise
            // they would get null.
            _storage = GetStorage(loginSettings);

            // Each job is subscribed before Start, so even its first messages reach the log.
            _oneCToDb = CreateOneCToDb(settings);
            _oneCToDb.LogNormal += LogNormal;
            _oneCToDb.LogError += LogError;
            _oneCToDb.Start();

            _dbToOneC = CreateDbToOneCJob(settings);
            _dbToOneC.LogNormal += LogNormal;
            _dbToOneC.LogError += LogError;
            _dbToOneC.Start();

            _dbToServer = CreateDbToServerJob(settings, appSettings, loginSettings);
            _dbToServer.LogNormal += LogNormal;
            _dbToServer.LogError += LogError;
            _dbToServer.Start();

            _serverToDb = CreateServerToDbJob(settings, appSettings, loginSettings);
            _serverToDb.LogNormal += LogNormal;
            _serverToDb.LogError += LogError;
            _serverToDb.Start();
        }

        /// <summary>
        /// For ShtrihM the job gets the ShtrihM ExportFilePath and ExportFlagFilePath as its import
        /// and flag files. Otherwise a 1C job gets the exchange folder, the two export file names
        /// and a FileImporterImpl bound to the storage.
        /// </summary>
        private IJob CreateOneCToDb(IntegrationSettings settings)
        {
            if (settings.ExchangeType == ExchangeTypes.ShtrihM)
            {
                return new ShtrihMToDbJob(new ShtrihMExchangeSettings
                {
                    ImportFilePath = settings.ShtrihM.ExportFilePath,
                    FlagFilePath = settings.ShtrihM.ExportFlagFilePath
                }, _storage);
            }
            else
            {
                var exchangeSettings = new OneCExchangeSettings
                {
                    FolderPath = settings.FolderPath,
                    FileGoodsName = settings.GetExportFileName(),
                    FileGoodsName2 = settings.GetExportFileName2()
                };

                var importer = new FileImporterImpl(_storage);

                return new OneCToDbJob(exchangeSettings, importer);
            }
        }

        /// <summary>
        /// Every factory follows the same rule: ShtrihM selects the ShtrihM class, and any other
        /// exchange type selects the 1C one.
        /// </summary>
        private IJob CreateDbToOneCJob(IntegrationSettings settings)
        {
            if (settings.ExchangeType == ExchangeTypes.ShtrihM)
            {
                return new DbToShtrihMJob(settings.ShtrihM, _storage);
            }
            else
            {
                return new DbToOneCJob(settings, _storage);
            }
        }

        private IJob CreateDbToServerJob(IntegrationSettings settings, ApplicationSettings appSettings, LoginSettings loginSettings)
        {
            if (settings.ExchangeType == ExchangeTypes.ShtrihM)
            {
                return new ShtrihMDbToServerJob(appSettings, loginSettings, _storage);
            }
            else
            {
                return new DbToServerJob(appSettings, loginSettings, _storage);
            }
        }

        private IJob CreateServerToDbJob(IntegrationSettings settings, ApplicationSettings appSettings, LoginSettings loginSettings)
        {
            if (settings.ExchangeType == ExchangeTypes.ShtrihM)
            {
                return new ServerToShtrihMDbJob(appSettings, loginSettings, settings, _storage, _settingsManager);
            }
            else
            {
                return new ServerToDbJob(appSettings, loginSettings, settings, _storage, _settingsManager);
            }
        }

        private void LogError(string message)
        {
            SaveMessage(message, isError: true);
        }

        private void LogNormal(string message)
        {
            SaveMessage(message, isError: false);
        }

        /// <summary>
        /// Events may be raised on any thread, so the add goes through InvokeOnUIThread to change
        /// the bound collection on the UI thread. DateTime.Now is read inside the lambda, so the
        /// dd.MM.yyyy HH:mm prefix shows when the UI ran the add.
        /// </summary>
        private void SaveMessage(string message, bool isError)
        {
            _appShell.InvokeOnUIThread(() =>
            {
                Log.Add(new LogMessage
                {
                    IsError = isError,
                    Text = $"{DateTime.Now:dd.MM.yyyy HH:mm} {message}"
                });
            });
        }

        /// <summary>
        /// CreateDirectory does nothing if Data already exists; the file is named AccountId.db, so
        /// each account keeps its own data file.
        /// </summary>
        private Storage.Storage GetStorage(LoginSettings settings)
        {
            var appDataFolder = AppSettingsManager.ApplicationFilesDirectory;
            string storageFolder = Path.Combine(appDataFolder, "Data");
            Directory.CreateDirectory(storageFolder);
            string storageFile = Path.Combine(storageFolder, settings.AccountId + ".db");
            return Storage.Storage.OpenAt(path: storageFile);
        }

        public ICommand Logout
        {
            get { return new DelegatingCommand(LogoutImpl); }
        }

        /// <summary>
        /// The method is async void so the command can await the stop; logout runs only after the
        /// jobs have stopped and the storage is disposed.
        /// </summary>
        private async void LogoutImpl()
        {
            await StopServicesAndExecuteAction(() => new LogoutCommand(_settingsManager, _appController).Execute(null));
        }

        public ICommand EditSettings
        {
            get { return new DelegatingCommand(EditSettingsImpl); }
        }

        private async void EditSettingsImpl()
        {
            await StopServicesAndExecuteAction(() => _appController.ShowSettingsView());
        }

        private async Task StopServicesAndExecuteAction(Action action)
        {
            // IsStopping converts implicitly to bool. A second click during a stop returns at once
            // instead of stopping the jobs and disposing the storage twice.
            if (IsStopping)
            {
                return;
            }

            IsStopping.Value = true;

            try
            {
                // Handlers are removed first, so jobs that are winding down add no more lines to
                // Log.
                _dbToServer.LogNormal -= LogNormal;
                _dbToServer.LogError -= LogError;

                _serverToDb.LogNormal -= LogNormal;
                _serverToDb.LogError -= LogError;

                _oneCToDb.LogNormal -= LogNormal;
                _oneCToDb.LogError -= LogError;

                _dbToOneC.LogNormal -= LogNormal;
                _dbToOneC.LogError -= LogError;

                // The stops run concurrently. The delay keeps the stopping state up for at least
                // UserFriendlyFlickerDelay even when the jobs stop at once. If any task faults,
                // WhenAll rethrows after all have finished, so the storage is not disposed and the
                // action is skipped.
                await Task.WhenAll(_oneCToDb.Stop(),
                                   _dbToOneC.Stop(),
                                   _dbToServer.Stop(),
                                   _serverToDb.Stop(),
                                   Task.Delay(Constants.UserFriendlyFlickerDelay));

                // Disposed only after every job has stopped, since all of them share it.
                _storage.Dispose();

                action();
            }
            finally
            {
                // Reset even on failure, so the guard does not block later attempts.
                IsStopping.Value = false;
            }
        }
    }
}
