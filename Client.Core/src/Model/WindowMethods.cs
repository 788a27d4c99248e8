using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Client.Core.Model;

internal static class WindowMethods
{
    private const uint WM_SHOWWINDOW = 0x0018;
    private const int SW_PARENTOPENING = 3;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_APPWINDOW = 0x00040000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    /// <summary>
    /// Restore (9) and then show (5), so a minimized window comes back. WM_SHOWWINDOW with
    /// SW_PARENTOPENING then tells the window it is being shown.
    /// </summary>
    internal static void ShowWindowInternal(IntPtr windowP)
    {
        NativeMethods.ShowWindow(windowP, 9);
        NativeMethods.ShowWindow(windowP, 5);
        NativeMethods.SendMessage(windowP, WM_SHOWWINDOW, IntPtr.Zero, new IntPtr(SW_PARENTOPENING));
    }

    internal static void SetForegroundWindow(IntPtr windowP)
    {
        NativeMethods.SetForegroundWindow(windowP);
    }

    /// <summary>
    /// Returns the first top-level window of the process whose title matches exactly, whose class
    /// starts with HwndWrapper (the WPF host class), and which has WS_EX_APPWINDOW. Returns
    /// IntPtr.Zero if none matches.
    /// </summary>
    internal static IntPtr GetWindowHandle(int processId, string title)
    {
        var result = IntPtr.Zero;

        NativeMethods.EnumWindowsProc callback = (hwnd, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (processId != pid)
                return true;

            var className = new StringBuilder(256);
            if (!NativeMethods.GetClassName(hwnd, className, 256))
                return true;

            // The extra character leaves room for the terminating null that GetWindowText writes.
            var windowText = new StringBuilder(NativeMethods.GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, windowText, windowText.Capacity);
            var cls = className.ToString();

            if (title != windowText.ToString() ||
                !cls.StartsWith(@"HwndWrapper", StringComparison.Ordinal) || !IsApplicationWindow(hwnd))
                return true;

            result = hwnd;

            // Returning false stops the enumeration at the first match.
            return false;
        };

        NativeMethods.EnumDesktopWindows(IntPtr.Zero, callback);

        return result;
    }

    private static bool IsApplicationWindow(IntPtr hwnd) => (NativeMethods.GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_APPWINDOW) != 0;
}
