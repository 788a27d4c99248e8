/*
 * Shows small notification windows stacked upward from the bottom-right corner of the screen work
 * area. Each public method creates a NotificationWindow on the UI thread with an icon and a
 * localized message, then hooks its Loaded and Closed events. Loaded places the window above the
 * ones already shown and adds it to the shared list, closing the oldest once more than three are
 * open. Closed removes the window from that list and moves the remaining windows down. Both
 * handlers lock the same object around the list.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Client.Core.Model.Lang;
using Client.Core.ViewModel;
using Client.Core.ViewModel.Specified;
using SDK.Backend.Model.Response;

namespace Client.Core.ViewModel.Helpers
{
    internal sealed class CustomNotificationHelper : INotificationHelper
    {
        /// <summary>
        /// Both window handlers lock on this before reading or changing activeNotifications.
        /// </summary>
        private readonly object lockObject = new();
        /// <summary>
        /// Windows in the order they loaded; index 0 is the oldest and sits lowest on screen, and
        /// each index maps to one slot up from the bottom.
        /// </summary>
        private readonly List<Window> activeNotifications = new();
        /// <summary>
        /// Once the list holds more than this many windows, the one at index 0 is closed.
        /// </summary>
        private const int MAXNOTIFICATIONS = 3;

        public void Connected(CountryViewModel<Location> country, string ip)
        {
            // The window must be created and shown on the UI thread. Invoke runs the lambda there
            // and blocks the calling thread until it returns.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new NotificationWindow();
                window.DataContext = new NotificationViewModel(window)
                {
                    Icon = Path.GetFullPath("Resources\\Protected.png"),
                    Message = string.Format(CultureInfo.InvariantCulture, LocalizedResources.GetString("Notifications.Connected"), country.Name, ip),
                };
                // Layout and list membership happen in Loaded, when the window's Width and Height
                // are available. Closed undoes both.
                window.Loaded += WindowLoaded;
                window.Closed += WindowClosed;
                window.Show();
            });
        }

        public void Disconnected()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new NotificationWindow();
                window.DataContext = new NotificationViewModel(window)
                {
                    Icon = Path.GetFullPath("Resources\\Unprotected.png"),
                    Message = LocalizedResources.GetString("Notifications.Disconnected"),
                };
                window.Loaded += WindowLoaded;
                window.Closed += WindowClosed;
                window.Show();
            });
        }

        public void Error(string messageKey)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new NotificationWindow();
                window.DataContext = new NotificationViewModel(window)
                {
                    Icon = Path.GetFullPath("Resources\\Unprotected.png"),
                    Message = LocalizedResources.GetString(messageKey),
                };
                window.Loaded += WindowLoaded;
                window.Closed += WindowClosed;
                window.Show();
            });
        }

        public void Success(string messageKey)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new NotificationWindow();
                window.DataContext = new NotificationViewModel(window)
                {
                    Icon = Path.GetFullPath("Resources\\Protected.png"),
                    Message = LocalizedResources.GetString(messageKey),
                };
                window.Loaded += WindowLoaded;
                window.Closed += WindowClosed;
                window.Show();
            });
        }

        private void WindowClosed(object? sender, EventArgs e)
        {
            lock (lockObject)
            {
                if (sender is NotificationWindow window)
                {
                    window.Dispose();
                    // A window that closes before Loaded runs was never added, so it has no slot
                    // to free.
                    if (activeNotifications.Contains(window))
                    {
                        activeNotifications.Remove(window);
                        var area = SystemParameters.WorkArea;
                        for (var i = 0; i < activeNotifications.Count; i++)
                        {
                            // Each remaining window is placed in the slot for its new index, using
                            // the closed window's height for every slot. With a work area bottom
                            // of 1040 and a height of 100, index 0 goes to Top 920 and index 1 to
                            // Top 800.
                            activeNotifications[i].Top = area.Bottom - ((window.Height + 20d) * (i + 1));
                        }
                    }
                }
            }
        }

        private void WindowLoaded(object? sender, RoutedEventArgs? e)
        {
            lock (lockObject)
            {
                if (sender is Window window)
                {
                    var area = SystemParameters.WorkArea;
                    // Each window keeps a 20-unit gap from the right edge of the work area.
                    window.Left = area.Right - window.Width - 20d;
                    // The new window takes the slot after the last one. With two windows already
                    // shown and a height of 100, Top is Bottom minus 3 × 120.
                    window.Top = area.Bottom - ((window.Height + 20d) * (activeNotifications.Count + 1));

                    activeNotifications.Add(window);
                    if (activeNotifications.Count > MAXNOTIFICATIONS)
                    {
                        // Closing the oldest window raises WindowClosed, which removes it from the
                        // list and moves the others down one slot.
                        activeNotifications[0].Close();
                    }
                }
            }
        }
    }
}
