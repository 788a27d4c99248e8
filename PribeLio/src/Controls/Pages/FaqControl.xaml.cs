using Client.Core.Controls;

namespace PribeLio.Controls.Pages
{
    /// <summary>
    /// Interaction logic for FaqControl.xaml
    /// </summary>
    public partial class FaqControl : PageControl
    {
        public FaqControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The questions page keeps no state of its own, so there is nothing to reset.
        /// </summary>
        public override void Reset()
        {
        }
    }
}
