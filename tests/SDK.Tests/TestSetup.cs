using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SDK.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The service reads its backend address once, so the end-to-end backend gets a free
    /// loopback port before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void PointBackendAtLoopback()
    {
        Environment.SetEnvironmentVariable("PRIBELIO_BACKEND_ADDRESS", $"http://127.0.0.1:{FreePort()}/");
    }

    /// <summary>
    /// A loopback port that was free a moment ago.
    /// </summary>
    internal static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
