/*
 * Code-behind for the login screen whose constructor only loads the control's XAML-defined
 * content.
 */
using Client.Core.Controls;
using System.Windows.Controls;

namespace PribeLio.Controls
{
    /// <summary>
    /// Interaction logic for LoginScreenControl.xaml
    /// </summary>
    public partial class LoginScreenControl : UserControl
    {
        public LoginScreenControl()
        {
            InitializeComponent();
        }
    }
}
