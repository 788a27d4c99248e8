/*
 * Code-behind whose constructor only loads this user control's XAML content.
 */
using System.Windows.Controls;

namespace PribeLio.Controls.Pages
{
    public partial class ActionAwaiterControl : UserControl
    {
        public ActionAwaiterControl()
        {
            InitializeComponent();
        }
    }
}
