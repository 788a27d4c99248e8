using System.Windows.Controls;

namespace PribeLio.Controls
{
    /// <summary>
    /// Interaction logic for LoadScreenControl.xaml
    /// </summary>
    public partial class LoadScreenControl : UserControl
    {
        /// <summary>
        /// All layout and bindings are defined in XAML; no code-behind logic.
        /// </summary>
        public LoadScreenControl()
        {
            InitializeComponent();
        }
    }
}
