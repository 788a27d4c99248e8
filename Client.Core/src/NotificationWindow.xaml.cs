using System;
using System.Windows;
using Client.Core.Model.Lang;

namespace Client.Core
{
    /// <summary>
    /// Pop-up notification used where toast notifications are not available. Its DataContext is
    /// a NotificationViewModel; a click closes it.
    /// </summary>
    internal sealed partial class NotificationWindow : Window, IDisposable
    {
        public NotificationWindow()
        {
            InitializeComponent();
            Header.Title.Text = LocalizedResources.GetString("Window.Title");
        }

        /// <summary>
        /// Called once the window is closed; drops the view model so the window keeps no
        /// reference to it.
        /// </summary>
        public void Dispose()
        {
            DataContext = null;
        }
    }
}
