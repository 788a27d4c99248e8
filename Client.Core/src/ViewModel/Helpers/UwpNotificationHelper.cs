/*
 * Shows Windows toast notifications for connecting, disconnecting, errors and successes. Each
 * method builds a toast with a circular logo, chosen as protected or unprotected. It splits
 * localized text on CRLF, sets the first line as a left-aligned header and adds the remaining
 * lines as plain text. Clicking any toast brings the main window back.
 */
using System;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using Client.Core.ViewModel.Specified;
using Client.Core.Model.Lang;
using System.Resources;
using System.IO;
using System.Globalization;
using SDK.Backend.Model.Response;

namespace Client.Core.ViewModel.Helpers
{
	internal sealed class UwpNotificationHelper : INotificationHelper
	{
		/// <summary>
		/// Runs once before first use, so the click handler is registered once however many helpers
		/// exist; it marshals to the UI thread, restores a minimized main window and activates it.
		/// </summary>
		static UwpNotificationHelper()
		{
			ToastNotificationManagerCompat.OnActivated += (e) =>
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
					{
						Application.Current.MainWindow.WindowState = WindowState.Normal;
					}

					Application.Current.MainWindow.Activate();
				});
			};
		}

		public void Connected(CountryViewModel<Location> country, string ip)
		{
			// The logo path resolves against the current working directory, not the executable's
			// folder.
			var builder = new ToastContentBuilder()
				.AddAppLogoOverride(new Uri(Path.GetFullPath("Resources\\Protected.png"), UriKind.Absolute), ToastGenericAppLogoCrop.Circle);

			// Invariant culture formats the localized template with the country name as argument 0
			// and the IP as argument 1.
			string[] lines = string.Format(CultureInfo.InvariantCulture, LocalizedResources.GetString("Notifications.Connected"), country.Name, ip).Split("\r\n");

			builder = builder.AddText(lines[0], AdaptiveTextStyle.Header, hintAlign: AdaptiveTextAlign.Left);

			// Starts at 1 because element 0 is already the header; text without CRLF yields only a
			// header.
			for (int i = 1; i < lines.Length; i++)
				builder = builder.AddText(lines[i]);

			builder.Show();
		}

		public void Disconnected()
		{
			var builder = new ToastContentBuilder()
				.AddAppLogoOverride(new Uri(Path.GetFullPath("Resources\\Unprotected.png"), UriKind.Absolute), ToastGenericAppLogoCrop.Circle);

			string[] lines = LocalizedResources.GetString("Notifications.Disconnected").Split("\r\n");

			builder = builder.AddText(lines[0], AdaptiveTextStyle.Header, hintAlign: AdaptiveTextAlign.Left);

			for (int i = 1; i < lines.Length; i++)
				builder = builder.AddText(lines[i]);

			builder.Show();
		}

		public void Error(string messageKey)
		{
			var builder = new ToastContentBuilder()
				.AddAppLogoOverride(new Uri(Path.GetFullPath("Resources\\Unprotected.png"), UriKind.Absolute), ToastGenericAppLogoCrop.Circle);

			string[] lines = LocalizedResources.GetString(messageKey).Split("\r\n");

			builder = builder.AddText(lines[0], AdaptiveTextStyle.Header, hintAlign: AdaptiveTextAlign.Left);

			for (int i = 1; i < lines.Length; i++)
				builder = builder.AddText(lines[i]);

			builder.Show();
		}

		public void Success(string messageKey)
		{
			var builder = new ToastContentBuilder()
				.AddAppLogoOverride(new Uri(Path.GetFullPath("Resources\\Protected.png"), UriKind.Absolute), ToastGenericAppLogoCrop.Circle);

			string[] lines = LocalizedResources.GetString(messageKey).Split("\r\n");

			builder = builder.AddText(lines[0], AdaptiveTextStyle.Header, hintAlign: AdaptiveTextAlign.Left);

			for (int i = 1; i < lines.Length; i++)
				builder = builder.AddText(lines[i]);

			builder.Show();
		}
	}
}
