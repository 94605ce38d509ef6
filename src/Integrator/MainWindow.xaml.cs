/*
 * Main window that serves as the application's shell. It hosts one view at a time, runs actions
 * and notifications on its UI thread, and stays reachable through a tray icon. Closing the window
 * only hides it; the tray menu can reopen it or shut the application down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Integrator.Assets;
using Integrator.Presentation;
using Forms = System.Windows.Forms;

namespace Integrator
{
    public partial class MainWindow : Window, IAppShell
    {
        private readonly Forms.NotifyIcon _notifyIcon;

        public MainWindow()
        {
            InitializeComponent();
            Title = $"syvaRio интегратор {GetType().Assembly.GetName().Version}";
            _notifyIcon = CreateNotificationIcon();
            // The startup workflow runs after the tray icon exists, and it calls Show on this
            // window to put up the first screen.
            new StartupWorkflow(this).Run();
        }

        private Forms.NotifyIcon CreateNotificationIcon()
        {
            // The icon is loaded from the Tray.ico resource, located through the AppAssets type.
            Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon
            {
                ContextMenuStrip = new Forms.ContextMenuStrip(),
                Icon = new System.Drawing.Icon(typeof(AppAssets), "Tray.ico"),
                Text = "syvaRio integrator",
                Visible = true
            };

            var item = ToolStripMenuItemWithHandler("Открыть", (o, e) => { OpenWindow(); });
            notifyIcon.ContextMenuStrip.Items.Add(item);

            // Disposes the icon first so it leaves the tray, then ends the application; this menu
            // item is the exit path, because closing the window only hides it.
            var closeItem = ToolStripMenuItemWithHandler("Закрыть", (o, e) => { notifyIcon.Dispose(); Application.Current.Shutdown(); });
            notifyIcon.ContextMenuStrip.Items.Add(closeItem);

            // A single click opens the window; only the left button does.
            notifyIcon.MouseClick += new Forms.MouseEventHandler(notifyIcon_MouseClick);

            return notifyIcon;
        }

        private void OpenWindow()
        {
            Visibility = Visibility.Visible;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        }

        private Forms.ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, EventHandler eventHandler)
        {
            var item = new Forms.ToolStripMenuItem(displayText);
            if (eventHandler != null)
            {
                item.Click += eventHandler;
            }

            return item;
        }

        private void notifyIcon_MouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Left)
                return;

            OpenWindow();
        }

        #region IAppShell Members

        /// <summary>
        /// Showing the view that is already displayed does nothing; any other view replaces all
        /// current children of the grid.
        /// </summary>
        public void Show(UserControl view)
        {
            if (grid.Children.Contains(view))
            {
                return;
            }

            grid.Children.Clear();
            grid.Children.Add(view);
        }

        /// <summary>
        /// Runs the action at once on the UI thread; from other threads it queues the action and
        /// returns without waiting, so callers cannot assume it has run.
        /// </summary>
        public void InvokeOnUIThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Dispatcher.InvokeAsync(action);
        }

        public void Notify(string message)
        {
            if (Dispatcher.CheckAccess())
            {
                notification.ShowNotify(message);
                return;
            }

            Dispatcher.InvokeAsync(() =>
            {
                notification.ShowNotify(message);
            });
        }

        #endregion

        /// <summary>
        /// Cancelling the close keeps the window alive but hidden, so the tray icon remains the way
        /// back to it.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
    }
}
