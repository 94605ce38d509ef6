/*
 * Builds the settings manager, API gateway and controller, then picks the first screen from saved
 * settings. With no login settings it shows login; with login settings but no integration settings
 * it shows sync settings; with both it shows the syncing view.
 */
using Integrator.Services.Integrator;
using Integrator.Settings;

namespace Integrator
{
    public class StartupWorkflow
    {
        private readonly IAppShell _shell;

        public StartupWorkflow(IAppShell shell)
        {
            _shell = shell;
        }

        public void Run()
        {
            var settingsManager = new AppSettingsManager();
            // The gateway's address comes from the saved application settings, or from their
            // defaults when none are saved.
            var apiGateway = new IntegrationApiGateway(settingsManager.LoadOrDefault<ApplicationSettings>().ApiUrl);
            var controller = new AppController(_shell, apiGateway, settingsManager);

            if (IsLoggedIn(settingsManager))
            {
                if (IsConfigured(settingsManager))
                {
                    controller.ShowWorkingView();
                }
                else
                {
                    controller.ShowSettingsView();
                }
            }
            else
            {
                controller.ShowLoginView();
            }
        }

        /// <summary>
        /// Only presence is checked, so any saved LoginSettings counts as logged in, whatever it
        /// contains.
        /// </summary>
        private bool IsLoggedIn(AppSettingsManager settingsManager)
        {
            return settingsManager.LoadOrNull<LoginSettings>() != null;
        }

        private bool IsConfigured(AppSettingsManager settingsManager)
        {
            return settingsManager.LoadOrNull<IntegrationSettings>() != null;
        }
    }
}
