/*
 * Backs the login screen. The Connect command reads the entered API key, logs in through the
 * gateway, saves the returned account id with the key in settings and switches to the settings
 * view. IsConnecting is raised for the whole attempt and cleared in every outcome. Failures reach
 * the user through the shell notifier, with one message for a rejected key (401) and another for
 * any other error.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Integrator.Infrastructure;
using Integrator.Services.Integrator;
using Integrator.Settings;
using NLog;

namespace Integrator.Presentation.Login
{
    public class LoginViewModel
    {
        private readonly IAppShell _notifier;
        private readonly IntegrationApiGateway _api;
        private readonly AppSettingsManager _settingsManager;
        private readonly AppController _appController;
        public Observable<bool> IsConnecting { get; }

        public Observable<string> ApiKey { get; }

        public LoginViewModel(IAppShell notifier, IntegrationApiGateway api,
            AppSettingsManager settingsManager, AppController appController)
        {
            _notifier = notifier;
            _api = api;
            _settingsManager = settingsManager;
            _appController = appController;
            IsConnecting = new Observable<bool>(false);
            ApiKey = new Observable<string>(string.Empty);
        }

        /// <summary>
        /// A new command object is built on each read of this property.
        /// </summary>
        public ICommand Connect => new DelegatingCommand(ConnectImpl);

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every exception is caught inside because an async void method has no caller that could
        /// observe it.
        /// </summary>
        private async void ConnectImpl()
        {
            IsConnecting.Value = true;
            // The delay starts before the request and is awaited in every branch, so the busy
            // state lasts at least Constants.UserFriendlyFlickerDelay even when the server answers
            // or fails at once.
            Task delay = Task.Delay(Constants.UserFriendlyFlickerDelay);

            try
            {
                // The key is read once, so the value sent to the server is the same value that
                // gets saved.
                string apiKey = ApiKey;
                LoginResponse response = await _api.Login(apiKey);

                // Saving runs on a worker thread, which keeps settings persistence off the calling
                // thread.
                await Task.Run(() =>
                {
                    var loginSettings = new LoginSettings(response.AccountId, apiKey);
                    _settingsManager.Save(loginSettings);
                });

                await delay;

                _appController.ShowSettingsView();
            }
            catch (ApiRequestFailedException e) when (e.StatusCode == 401)
            {
                await delay;

                _log.Error("Ошибка авторизации, неверно указан ключ");
                _notifier.Notify("Ошибка авторизации, неверно указан ключ");
            }
            catch (Exception e)
            {
                await delay;

                _log.Error(e, "Ошибка входа в систему");
                _notifier.Notify("Нет связи с сервером");
            }
            finally
            {
                IsConnecting.Value = false;
            }
        }
    }
}
