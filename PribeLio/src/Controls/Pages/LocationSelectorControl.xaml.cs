using System.Windows.Controls;

namespace PribeLio.Controls.Pages
{
    /// <summary>
    /// Interaction logic for LocationSelectorControl.xaml
    /// </summary>
    public partial class LocationSelectorControl : UserControl
    {
        /// <summary>
        /// All layout and bindings are defined in XAML; no code-behind logic.
        /// </summary>
        public LocationSelectorControl()
        {
            InitializeComponent();
        }
    }
}
