/*
 * Runs as a single-instance WPF application. A named mutex detects a running copy, and this copy
 * then exits with code 1. Otherwise the main window opens, and closing it ends the process.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;


namespace Integrator
{
	public partial class App : Application
	{
		private System.Threading.Mutex _mutex;

		protected override void OnStartup(StartupEventArgs e)
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

			var appHash = "syvaRio.Integrator." + "{" + "8F8438B5-814A-4ABB-B2D4-47A985AC22D1" + "}";

			// The mutex is not owned initially, so isCreatedNew alone shows whether the name
			// already exists. The field keeps the handle alive until OnExit.
			_mutex = new Mutex(false, appHash, out var isCreatedNew);

			if (!isCreatedNew)
			{
				Shutdown(1);
				return;
			}

			ShutdownMode = ShutdownMode.OnMainWindowClose;
			base.OnStartup(e);

			MainWindow = new MainWindow();
			MainWindow.Show();
		}

		protected override void OnExit(ExitEventArgs e)
		{
			_mutex?.Dispose();
			base.OnExit(e);
		}

		/// <summary>
		/// Logs folder under the user's local application data, resolved once when the class
		/// initializes.
		/// </summary>
		public static readonly string LogsDir =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "syvaRio", "Integrator",
				"Logs");
	}
}
