/*
 * Code-behind that only loads this view's markup and adds no behaviour.
 */
using System.Windows.Controls;

namespace Integrator.Presentation.SyncSettings
{
    public partial class SyncSettingsView : UserControl
    {
        public SyncSettingsView()
        {
            InitializeComponent();
        }
    }
}
