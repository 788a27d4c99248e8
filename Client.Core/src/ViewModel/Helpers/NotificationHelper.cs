/*
 * Chooses the notification implementation once, on first access. On Windows 10 build 17763 or
 * later it uses the UWP helper; on earlier versions it uses stacked custom windows.
 */
using System;
namespace Client.Core.ViewModel.Helpers
{
    internal static class NotificationHelper
    {
        private static INotificationHelper helper;
        public static INotificationHelper Helper
        {
            get
            {
                helper ??= Environment.OSVersion.Version >= Version.Parse("10.0.17763.0") ? new UwpNotificationHelper()
                    : new CustomNotificationHelper();
                return helper;
            }
        }
    }
}
