/*
 * Logs out by deleting the stored login and integration settings and then returning to the login
 * view; the command can always execute, and this class never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;
using Integrator.Settings;

namespace Integrator.Presentation
{
    public class LogoutCommand : ICommand
    {
        private readonly AppSettingsManager _settingsManager;
        private readonly AppController _appController;

        /// <summary>
        /// Starts with an empty handler, so the event is never null.
        /// </summary>
        public event EventHandler CanExecuteChanged = (a, c) => {};

        public LogoutCommand(AppSettingsManager settingsManager, AppController appController)
        {
            _settingsManager = settingsManager;
            _appController = appController;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _settingsManager.Delete<LoginSettings>();
            _settingsManager.Delete<IntegrationSettings>();

            _appController.ShowLoginView();
        }
    }
}
