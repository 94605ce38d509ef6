/*
 * Code-behind that loads the view's markup and adds nothing else.
 */
using System.Windows.Controls;

namespace Integrator.Presentation.Syncing
{
    public partial class SyncingView : UserControl
    {
        public SyncingView()
        {
            InitializeComponent();
        }
    }
}
