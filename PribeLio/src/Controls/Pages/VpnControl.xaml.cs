/*
 * A page control whose Reset closes the VPN location selector through its view model's command.
 */
using System.Windows;
using System.Windows.Controls;

using Client.Core.ViewModel;

namespace PribeLio.Controls.Pages
{
    /// <summary>
    /// Interaction logic for VpnControl.xaml
    /// </summary>
    public partial class VpnControl : Client.Core.Controls.PageControl
    {
        public VpnControl()
        {
            InitializeComponent();
        }

        #region Additional Commands

        public override void Reset()
        {
            // Invoke runs the command synchronously on the control's dispatcher thread.
            // DataContext must be a VpnViewModel, otherwise this throws.
            Dispatcher.Invoke(() =>
            {
                (DataContext as VpnViewModel).CloseLocationSelectorCommand.Execute(null);
            });
        }
        #endregion
    }
}
