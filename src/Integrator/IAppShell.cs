/*
 * Lets view models post a message, show a UserControl and run code on the UI thread.
 */
using System;
using System.Windows.Controls;

namespace Integrator
{
    public interface IAppShell
    {
        void Notify(string message);

        void Show(UserControl view);

        void InvokeOnUIThread(Action action);
    }
}
