/*
 * Settings page whose constructor loads its XAML content; Reset is empty, so resetting the page
 * changes nothing here.
 */
using Client.Core.Controls;
using System.Windows;
using System.Windows.Controls;

namespace PribeLio.Controls.Pages
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : PageControl
    {
        #region Methods : Public

        public SettingsControl()
        {
            InitializeComponent();
        }

        public override void Reset()
        {
        }

        #endregion
    }
}
