using System.Windows;

namespace PribeLio.Controls.Pages
{
    public partial class SettingsControl
    {
        #region Methods

        #endregion
    }
}
