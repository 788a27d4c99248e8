/*
 * Builds site links from GlobalSettings.Domain and opens addresses in the default browser. Each
 * path starts with "/", so it replaces any path in Domain and keeps only the scheme and host. The
 * sign-up and sign-in links also carry the installation id as a query value.
 */
using System;
using System.Diagnostics;
using Client.Core.Model;
using SDK.Core;

namespace Client.Core.ViewModel.Helpers
{
    internal static class UriHelper
    {
        internal static string SignUp => new Uri(new Uri(GlobalSettings.Domain), $"/auth/sign-up?platform_type=windows&installation_id={Settings.InstallationUUID}").ToString();
        internal static string SignIn => new Uri(new Uri(GlobalSettings.Domain), $"/user-management/downloads?platform_type=windows&installation_id={Settings.InstallationUUID}").ToString();
        internal static string MyAccount => new Uri(new Uri(GlobalSettings.Domain), "/user-management/account").ToString();
        internal static string ChoosePlan => new Uri(new Uri(GlobalSettings.Domain), "/pricing").ToString();

        internal static void OpenInBrowser(string address)
        {
            // With UseShellExecute, the operating system opens the URL with its default handler
            // instead of trying to run it as a program.
            var psi = new ProcessStartInfo(address) { UseShellExecute = true };
            _ = Process.Start(psi);
        }
    }
}
