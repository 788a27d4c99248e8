/*
 * Main window with a tray icon whose menu reflects and drives the VPN page's connection state. The
 * window takes its MainViewModel from the host and subscribes to the VPN page's property changes,
 * directly or once the page exists. Each TunnelState change is copied into a field on the window's
 * thread, and UpdateTrayVpnButton rebuilds the connect and disconnect items from it. Language
 * changes relabel the tray items. Dispose removes the subscriptions, hides the tray icon and
 * disposes the view model.
 */
using Client.Core.Model;
using Client.Core.Model.Lang;
using Client.Core.ViewModel;
using Client.Core.ViewModel.Helpers;
using Client.Core.ViewModel.Specified;
using Microsoft.Extensions.DependencyInjection;
using SDK.Core.Tunnel;
using System;
using System.Windows;
using System.Windows.Input;
using WinForms = System.Windows.Forms;


namespace PribeLio
{
    public partial class MainWindow : Window, IDisposable
    {
        private readonly WinForms.NotifyIcon trayIcon;
        private readonly WinForms.ToolStripMenuItem trayOpenMenuItem;
        private readonly WinForms.ToolStripMenuItem trayConnectMenuItem;
        private readonly WinForms.ToolStripMenuItem trayDisconnectMenuItem;
        private readonly WinForms.ToolStripMenuItem trayCloseMenuItem;
        private readonly MainViewModel viewModel;
        private bool disposedValue;
        /// <summary>
        /// Last TunnelState seen. UpdateTrayVpnButton reads it, including when the language
        /// changes.
        /// </summary>
        private SDK.Core.Tunnel.ConnectionState tunnelState;

        public MainWindow()
        {
            DataContext = viewModel = HostHelper.Host.Services.GetRequiredService<MainViewModel>();

            // The VPN page exists only after loading. While loading, the handler is attached later
            // by PagesScreenPropertyChanged.
            if (!viewModel.LoadScreen.IsLoading)
            {
                viewModel.PagesScreen.Vpn.PropertyChanged += VpnPropertyChanged;
            }
            else
            {
                // The VPN handler is attached from PagesScreenPropertyChanged once the Vpn
                // property is raised.
                viewModel.PagesScreen.PropertyChanged += PagesScreenPropertyChanged;
            }
            InitializeComponent();

            this.MouseDown += OnMouseDown;

            // A throwaway menu item whose default font is copied in bold for the Open item. It is
            // disposed when the constructor returns.
            using var fontSource = new WinForms.ToolStripMenuItem();
            trayOpenMenuItem = new WinForms.ToolStripMenuItem(LocalizedResources.GetString("TrayMenuItem.Open"),
                null,
                Open,
                "TrayMenuItem.Open")
            {
                Font = new System.Drawing.Font(fontSource.Font, System.Drawing.FontStyle.Bold),
            };
            // The connect and disconnect items share the name "SwitchConnect"; UpdateTrayVpnButton
            // keeps only one of them visible.
            trayConnectMenuItem = new WinForms.ToolStripMenuItem(LocalizedResources.GetString("TrayMenuItem.Connect"),
                null,
                ConnectVpn,
                "SwitchConnect");
            // Hidden at start, because tunnelState starts as the enum's default value, before any
            // state change arrives.
            trayDisconnectMenuItem = new WinForms.ToolStripMenuItem(LocalizedResources.GetString("TrayMenuItem.Disconnect"),
                null,
                DisconnectVpn,
                "SwitchConnect")
            {
                Visible = false,
            };
            trayCloseMenuItem = new WinForms.ToolStripMenuItem(LocalizedResources.GetString("TrayMenuItem.Close"),
                null,
                CloseTray,
                "TrayMenuItem.Close");
            trayIcon = new WinForms.NotifyIcon
            {
                Icon = PribeLio.Resources.Resource.Icon,
                Visible = true,
                ContextMenuStrip = new WinForms.ContextMenuStrip
                {
                    Items = { trayOpenMenuItem, trayConnectMenuItem, trayDisconnectMenuItem, trayCloseMenuItem }
                }
            };

            trayIcon.MouseDoubleClick += Open;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    trayIcon.MouseDoubleClick -= Open;
                    LocalizedResources.LanguageChanged -= LanguageChanged;
                    // Hiding the icon before disposing it removes it from the notification area.
                    trayIcon.Visible = false;
                    trayIcon.Dispose();

                    viewModel.PagesScreen.PropertyChanged -= PagesScreenPropertyChanged;
                    // The Vpn page may never have been created if loading did not finish.
                    if (viewModel.PagesScreen.Vpn != null)
                    {
                        viewModel.PagesScreen.Vpn.PropertyChanged -= VpnPropertyChanged;
                    }

                    viewModel.Dispose();
                }
                disposedValue = true;
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Restoring from the taskbar or tray while hidden shows the window again.
            if (WindowState == WindowState.Normal && !this.IsVisible)
            {
                Show();
            }
            else if (WindowState == WindowState.Maximized)
            {
                // Maximizing is undone at once, so the window only ever shows at its normal size.
                WindowState = WindowState.Normal;
            }
            base.OnStateChanged(e);
        }

        private void PagesScreenPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a non-null Vpn is subscribed; the PagesScreen handler itself stays attached
            // until Dispose.
            if (e.PropertyName == nameof(viewModel.PagesScreen.Vpn) && viewModel.PagesScreen.Vpn != null)
            {
                viewModel.PagesScreen.Vpn.PropertyChanged += VpnPropertyChanged;
            }
        }

        private void VpnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(viewModel.PagesScreen.Vpn.TunnelState))
            {
                // Dispatcher.Invoke runs the field update and the WinForms menu changes on the
                // window's thread, whichever thread raised the event.
                Dispatcher.Invoke(() =>
                {
                    tunnelState = viewModel.PagesScreen.Vpn.TunnelState;
                    UpdateTrayVpnButton();
                });
            }
        }

        private void LanguageChanged(object? sender, EventArgs e)
        {
            trayOpenMenuItem.Text = LocalizedResources.GetString("TrayMenuItem.Open");
            // Re-localizes the connect and disconnect items from the current state, since their
            // text depends on it.
            UpdateTrayVpnButton();
            trayCloseMenuItem.Text = LocalizedResources.GetString("TrayMenuItem.Close");
        }

        private void UpdateTrayVpnButton()
        {
            switch (tunnelState)
            {
                // Disconnected and Failed both restore an enabled Connect item and hide
                // Disconnect.
                case ConnectionState.Disconnected:
                case ConnectionState.Failed:
                    trayConnectMenuItem.Text = LocalizedResources.GetString("TrayMenuItem.Connect");
                    trayConnectMenuItem.Visible = true;
                    trayConnectMenuItem.Enabled = true;

                    trayDisconnectMenuItem.Visible = false;
                    break;
                case ConnectionState.Connected:
                    trayConnectMenuItem.Visible = false;

                    trayDisconnectMenuItem.Visible = true;
                    trayDisconnectMenuItem.Text = LocalizedResources.GetString("TrayMenuItem.Disconnect");
                    trayDisconnectMenuItem.Enabled = true;
                    break;
                // Transitional states only relabel and disable the item already shown; visibility
                // stays as the previous state left it. States not listed leave the menu unchanged.
                case ConnectionState.Connecting:
                    trayConnectMenuItem.Text = LocalizedResources.GetString("TrayMenuItem.Connecting");
                    trayConnectMenuItem.Enabled = false;
                    break;
                case ConnectionState.Disconnecting:
                    trayDisconnectMenuItem.Text = LocalizedResources.GetString("TrayMenuItem.Disconnecting");
                    trayDisconnectMenuItem.Enabled = false;
                    break;
            }
        }

        private void ConnectVpn(object? sender, EventArgs e)
        {
            // The tray menu can be used before the VPN page exists; clicks then do nothing.
            if (viewModel.PagesScreen.Vpn != null)
            {
                viewModel.PagesScreen.Vpn.ConnectCommand.Execute(null);
            }
        }

        private void DisconnectVpn(object? sender, EventArgs e)
        {
            if (viewModel.PagesScreen.Vpn != null)
            {
                viewModel.PagesScreen.Vpn.DisconnectCommand.Execute(null);
            }
        }

        private void CloseTray(object? sender, EventArgs e)
        {
            this.Close();
        }

        private void Open(object? sender, EventArgs e)
        {
            // Show alone leaves a minimized window minimized, so the state is restored and the
            // window brought to the front too.
            Show();
            WindowState = WindowState.Normal;
            Visibility = Visibility.Visible;
            Activate();
        }
        private void OnMouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Dragging anywhere with the left button moves the window.
                DragMove();
            }
        }

        private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any resize is overridden: width is fixed at 720 and height comes from the view
            // model's WindowsHeight.
            Width = 720;
            Height = viewModel.WindowsHeight;
        }
    }
}
