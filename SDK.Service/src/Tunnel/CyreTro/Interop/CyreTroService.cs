using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using SDK.Service.Interop;
using SDK.Service.Interop.Win32;
using SDK.Service.Model.CrashReport;

namespace SDK.Service.Tunnel.CyreTro.Interop;

/// <summary>
/// Controls the CyreTro helper's Windows service, through which CyreTroTunnel talks over pipes.
/// </summary>
internal sealed class CyreTroService
{
    /// <summary>
    /// The name the helper service is installed under.
    /// </summary>
    internal const string ServiceName = "CyreTro";

    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

    private readonly ILogger<CyreTroService> logger;

    public CyreTroService(ILogger<CyreTroService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Read anew on every call.
    /// </summary>
    public ServiceControllerStatus Status
    {
        get
        {
            using var controller = new ServiceController(ServiceName);
            return controller.Status;
        }
    }

    /// <summary>
    /// Starts the helper service unless it runs, waits until it runs and returns its process id.
    /// </summary>
    public int StartIfNecessary()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status != ServiceControllerStatus.Running)
            {
                if (controller.Status != ServiceControllerStatus.StartPending)
                {
                    controller.Start();
                }

                controller.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
            }

            return GetProcessId(controller);
        }
        catch (Exception e)
        {
            logger.LogError(e, ErrorCodes.CyreTroCannotStartService);
            throw;
        }
    }

    /// <summary>
    /// Stops the helper service and waits until it has stopped. A failure is logged, not thrown.
    /// </summary>
    public void Stop()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status is ServiceControllerStatus.Stopped)
            {
                return;
            }

            if (controller.Status is not ServiceControllerStatus.StopPending)
            {
                controller.Stop();
            }

            controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
        }
        catch (Exception e)
        {
            logger.LogError(e, ErrorCodes.CyreTroCannotStopService);
        }
    }

    /// <summary>
    /// Ends the helper's process at once; the service manager then sees the service stopped.
    /// </summary>
    public void Kill()
    {
        using var controller = new ServiceController(ServiceName);
        var processId = GetProcessId(controller);
        if (processId != 0)
        {
            using var process = Process.GetProcessById(processId);
            process.Kill();
        }
    }

    /// <summary>
    /// 0 when the service has no process.
    /// </summary>
    private static int GetProcessId(ServiceController controller)
    {
        const int ScStatusProcessInfo = 0;
        var status = default(ServiceStatusProcess);
        if (!UnsafeNativeMethods.QueryServiceStatusEx(controller.ServiceHandle, ScStatusProcessInfo, ref status,
                Marshal.SizeOf<ServiceStatusProcess>(), out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return (int)status.DWProcessId;
    }
}
