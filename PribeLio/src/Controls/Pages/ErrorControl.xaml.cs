/*
 * Page control that loads its XAML content and has nothing to restore when reset.
 */
using Client.Core.Controls;

namespace PribeLio.Controls.Pages
{
    /// <summary>
    /// Interaction logic for ErrorControl.xaml
    /// </summary>
    public partial class ErrorControl : PageControl
    {
        public ErrorControl()
        {
            InitializeComponent();
        }

        public override void Reset()
        {
        }
    }
}
