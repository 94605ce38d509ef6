/*
 * Shows a message and hides it four seconds after the latest ShowNotify call, so a new message
 * restarts the wait instead of stacking on the old one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Integrator
{
    /// <summary>
    /// A message shown over the window for a few seconds.
    /// </summary>
    public partial class NotificationWindow : UserControl
    {
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

        public NotificationWindow()
        {
            InitializeComponent();
            // The handler stops the timer on its first tick, so each show hides once.
            _timer.Tick += (o, e) =>
            {
                _timer.Stop();
                Visibility = Visibility.Collapsed;
            };
        }

        public void ShowNotify(string text)
        {
            message.Text = text;
            Visibility = Visibility.Visible;
            _timer.Stop();
            _timer.Start();
        }
    }
}
