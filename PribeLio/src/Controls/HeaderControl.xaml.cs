using System.Windows.Controls;

namespace PribeLio.Controls
{
    /// <summary>
    /// Interaction logic for HeaderControl.xaml
    /// </summary>
    public partial class HeaderControl : UserControl
    {
        /// <summary>
        /// All layout and bindings are defined in XAML; no code-behind logic.
        /// </summary>
        public HeaderControl()
        {
            InitializeComponent();
        }
    }
}
