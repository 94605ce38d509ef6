/*
 * Switches the shell between the login, sync settings and syncing screens. Each switch pairs a
 * fresh view with a new view model, and that view model receives this controller so it can move on
 * to another screen.
 */
using Integrator.Presentation.Login;
using Integrator.Presentation.Syncing;
using Integrator.Services.Integrator;
using Integrator.Settings;
using Integrator.Presentation.SyncSettings;

namespace Integrator
{
    public class AppController
    {
        private readonly IAppShell _appShell;
        private readonly IntegrationApiGateway _api;
        private readonly AppSettingsManager _settingsManager;

        /// <summary>
        /// The same shell, gateway and settings manager are handed to every view model it creates.
        /// </summary>
        public AppController(IAppShell appShell, IntegrationApiGateway api, AppSettingsManager settingsManager)
        {
            _appShell = appShell;
            _api = api;
            _settingsManager = settingsManager;
        }

        /// <summary>
        /// Each call builds new instances, so no earlier screen state is kept; the shell replaces
        /// whatever view it was showing.
        /// </summary>
        public void ShowLoginView()
        {
            var viewModel = new LoginViewModel(_appShell, _api, _settingsManager, this);
            var view = new LoginView { DataContext = viewModel };
            _appShell.Show(view);
        }

        public void ShowSettingsView()
        {
            var viewModel = new SyncSettingsViewModel(_appShell, _settingsManager, this);
            var view = new SyncSettingsView { DataContext = viewModel };
            _appShell.Show(view);
        }

        public void ShowWorkingView()
        {
            var viewModel = new SyncingViewModel(_appShell, _settingsManager, this);
            var view = new SyncingView { DataContext = viewModel };
            _appShell.Show(view);
        }
    }
}
