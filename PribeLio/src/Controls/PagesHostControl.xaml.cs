using System.Windows.Controls;

namespace PribeLio.Controls
{
    /// <summary>
    /// Interaction logic for PagesHostControl.xaml
    /// </summary>
    public partial class PagesHostControl : UserControl
    {
        /// <summary>
        /// All layout and bindings are defined in XAML; no code-behind logic.
        /// </summary>
        public PagesHostControl()
        {
            InitializeComponent();
        }
    }
}
