/*
 * Code-behind that only loads the view's markup; no logic here.
 */
using System.Windows.Controls;

namespace Integrator.Presentation.Login
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
