/*
 * Base class declaring the PropertyChanged event that INotifyPropertyChanged requires.
 */
using System.ComponentModel;

namespace Integrator.Presentation.SyncSettings
{
    public class NotifyPropertyChanged: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
