/*
 * Sets up, inspects and removes a Windows service that runs the WireGuard executable with a
 * configuration file, using service-control-manager calls. Add stores the config path and derives
 * the service name from the tunnel name. It then stops and deletes any service already holding
 * that name, creates the service, configures it and starts it. Remove and ReadAdapterData reuse
 * these static names, so they act on the service set up by the most recent Add. ReadAdapterData
 * combines the service state with the adapter, opened by the config file's base name, and sums
 * traffic across peers.
 */
using NLog;
using SDK.Service.Interop;
using SDK.Service.Interop.Win32;
using SDK.Service.Tunnel.WireGuard;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Helper class to add, remove and update WireGuard services on the system.
///     Only supports one instance of the service at once.
/// </summary>
[SuppressMessage("Minor Code Smell", "S2743:Static fields should not be used in generic types", Justification = "SDK")]
internal static class Service
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     Gets the name of the wire guard service.
    /// </summary>
    /// <value>
    ///     The name of the wire guard service.
    /// </value>
    internal static string WireguardServiceName { get; private set; } = string.Empty;

    /// <summary>
    ///     Gets the configuration path.
    /// </summary>
    /// <value>
    ///     The configuration path.
    /// </value>
    internal static string ConfigPath { get; private set; } = string.Empty;

    internal static Adapter GetAdapter()
    {
        // The adapter name is the config file name without its extension, so "C:\cfg\wg0.conf"
        // opens adapter "wg0".
        return new Adapter(Path.GetFileNameWithoutExtension(ConfigPath));
    }

    internal static int Add(string wireguardLocation, string configPath, string tunnelName)
    {
        Logger.Log(LogLevel.Info, $"{nameof(Add)} is called. {nameof(wireguardLocation)}: {wireguardLocation}. {nameof(configPath)}: {configPath}. {nameof(tunnelName)}: {tunnelName}.");

        ConfigPath = configPath;
        // Both paths are quoted so spaces survive. The service command line is the executable
        // followed by the config path as its argument.
        var lpPath = $"\"{wireguardLocation}\" \"{ConfigPath}\"";
        var displayName = $"{tunnelName} tunnel";
        var description = $"{tunnelName} tunnel";
        // For example, tunnelName "My VPN" gives the display name "My VPN tunnel" and the service
        // name "My$VPN$tunnel".
        WireguardServiceName = displayName.Replace(" ", "$", StringComparison.InvariantCulture);
        // The service manager reads dependencies as names separated and terminated by null
        // characters, so the service starts after Nsi and TcpIp.
        const string dependencies = "Nsi\0TcpIp\0";

        var scmHndl = UnsafeNativeMethods.OpenSCManager(null, null, ScmAccessRights.AllAccess);
        if (scmHndl == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            // Any service already registered under this name is stopped, waiting for it, and
            // deleted before creation. If the name can still be opened afterwards, that service is
            // configured and started instead of a new one being created.
            var service = UnsafeNativeMethods.OpenService(scmHndl, WireguardServiceName, ServiceAccessRights.AllAccess);
            if (service != IntPtr.Zero)
            {
                try
                {
                    Remove(service, true);
                }
                finally
                {
                    UnsafeNativeMethods.CloseServiceHandle(service);
                }
            }

            service = UnsafeNativeMethods.OpenService(scmHndl, WireguardServiceName, ServiceAccessRights.AllAccess);
            if (service == IntPtr.Zero)
            {
                service = UnsafeNativeMethods.CreateService(
                    scmHndl,
                    WireguardServiceName,
                    displayName,
                    ServiceAccessRights.AllAccess,
                    ServiceType.Win32OwnProcess,
                    ServiceStartType.Demand,
                    ServiceError.Normal,
                    lpPath,
                    null,
                    IntPtr.Zero,
                    dependencies,
                    null,
                    null);
            }

            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                // The service gets an unrestricted SID type and the description, then starts with
                // no arguments. Any failing step throws with the last Win32 error, and the finally
                // block closes the handle.
                var sidType = ServiceSidType.Unrestricted;
                if (!UnsafeNativeMethods.ChangeServiceConfig2(service, ServiceConfigType.SidInfo, ref sidType))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var sd = new ServiceDescription { LPDescription = description };
                if (!UnsafeNativeMethods.ChangeServiceConfig2(service, ServiceConfigType.Description, ref sd))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if (!UnsafeNativeMethods.StartService(service, 0, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The returned number is the service handle's value; the finally block closes that
                // handle before the method returns.
                return (int)service;
            }
            finally
            {
                UnsafeNativeMethods.CloseServiceHandle(service);
            }
        }
        finally
        {
            UnsafeNativeMethods.CloseServiceHandle(scmHndl);
        }
    }

    /// <summary>
    /// Opens the service named by the last Add. A zero handle from OpenService is passed on, and
    /// the private Remove returns at once for it.
    /// </summary>
    internal static void Remove(bool waitForStop)
    {
        Logger.Log(LogLevel.Info, $"{nameof(Remove)} is called.");

        var scmHndl = UnsafeNativeMethods.OpenSCManager(null, null, ScmAccessRights.AllAccess);
        try
        {
            if (scmHndl == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var service = UnsafeNativeMethods.OpenService(scmHndl, WireguardServiceName, ServiceAccessRights.AllAccess);
            try
            {
                Remove(service, waitForStop);
            }
            finally
            {
                UnsafeNativeMethods.CloseServiceHandle(service);
            }
        }
        finally
        {
            UnsafeNativeMethods.CloseServiceHandle(scmHndl);
        }
    }

    /// <summary>
    /// Returns null if the service cannot be opened or its status query fails. It returns state
    /// only when the service is Stopped or the adapter cannot be opened, and otherwise adds the
    /// traffic totals and latest handshake.
    /// </summary>
    internal static AdapterData? ReadAdapterData()
    {
        AdapterData? adapterData = null;
        var scmHndl = UnsafeNativeMethods.OpenSCManager(null, null, ScmAccessRights.AllAccess);
        if (scmHndl == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var service = UnsafeNativeMethods.OpenService(scmHndl, WireguardServiceName, ServiceAccessRights.AllAccess);
        if (service == IntPtr.Zero)
        {
            UnsafeNativeMethods.CloseServiceHandle(scmHndl);
            return adapterData;
        }

        Adapter? adapter = null;
        try
        {
            ServiceStatus serviceStatus = default;
            if (UnsafeNativeMethods.QueryServiceStatus(service, ref serviceStatus))
            {
                adapterData = new AdapterData
                {
                    ServiceState = serviceStatus.DWCurrentState,
                };

                if (serviceStatus.DWCurrentState == ServiceState.Stopped)
                {
                    return adapterData;
                }

                try
                {
                    adapter = Service.GetAdapter();
                }
                catch
                {
                    return adapterData;
                }
            }
        }
        finally
        {
            UnsafeNativeMethods.CloseServiceHandle(service);
            UnsafeNativeMethods.CloseServiceHandle(scmHndl);
        }

        // adapter is set only after adapterData has been created, so adapterData is non-null
        // inside this block.
        if (adapter != null)
        {
            try
            {
                long rx = 0;
                long tx = 0;
                var devConfig = adapter.GetConfiguration();
                if (devConfig.Peers != null)
                {
                    foreach (var configPeer in devConfig.Peers)
                    {
                        // Keeps the latest handshake across peers. Because the starting value is
                        // DateTime.MinValue, any real handshake replaces it.
                        if (adapterData.HandshakeTime < configPeer.LastHandshake)
                        {
                            adapterData.HandshakeTime = configPeer.LastHandshake;
                        }

                        // Unsigned peer counters are cast to long and summed, so peers with 100
                        // and 250 received bytes give Rx 350.
                        rx += (long)configPeer.RxBytes;
                        tx += (long)configPeer.TxBytes;
                    }
                }

                adapterData.Tx = tx;
                adapterData.Rx = rx;
                return adapterData;
            }
            catch (Exception ex)
            {
                // A failed configuration read is logged, and the state-only data is still
                // returned.
                Service.Logger.Error(ex, $"[{nameof(Service)}.{nameof(ReadAdapterData)}] Failed");
            }
        }

        return adapterData;
    }

    /// <summary>
    /// A Stopped service goes straight to deletion. With waitForStop, a service in a pending state
    /// is polled once a second, up to 180 polls (about 3 minutes), until it is Running or Stopped.
    /// A stop is then sent and the service is polled the same way until it is Stopped. Without
    /// waitForStop, the stop request and the delete follow back to back.
    /// </summary>
    private static void Remove(IntPtr service, bool waitForStop)
    {
        if (service == IntPtr.Zero)
        {
            return;
        }

        ServiceStatus status = default;
        UnsafeNativeMethods.QueryServiceStatus(service, ref status);

        if (status.DWCurrentState != ServiceState.Stopped)
        {
            if (status.DWCurrentState != ServiceState.Running)
            {
                var timeout = 0;
                while (waitForStop
                    && timeout < 180
                    && UnsafeNativeMethods.QueryServiceStatus(service, ref status)
                    && status.DWCurrentState != ServiceState.Running
                    && status.DWCurrentState != ServiceState.Stopped)
                {
                    Thread.Sleep(1000);
                    timeout++;
                }
            }

            UnsafeNativeMethods.ControlService(service, ServiceControl.Stop, ref status);
            var stopTimeout = 0;
            while (waitForStop
                && stopTimeout < 180
                && UnsafeNativeMethods.QueryServiceStatus(service, ref status)
                && status.DWCurrentState != ServiceState.Stopped)
            {
                Thread.Sleep(1000);
                stopTimeout++;
            }
        }

        UnsafeNativeMethods.DeleteService(service);
    }
}
