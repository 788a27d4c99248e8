using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SDK.Core.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Providers;
using SDK.Core.IPC.Requests;
using SDK.Service.IPC.TCP;
using Xunit;

namespace SDK.Tests.Service;

/// <summary>
/// The command and callback servers on a free loopback port of their own.
/// </summary>
public class TcpServerTests
{
    private static async Task<TcpClient> ConnectTo(int port)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        while (true)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                client.Dispose();
                await Task.Delay(50);
            }
        }
    }

    private static bool CanListenOn(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public async Task CommandServerStopFreesItsPort()
    {
        var port = TestSetup.FreePort();
        var server = new TcpServer(new ControllerProvider(new ServiceCollection().BuildServiceProvider()), NullLogger<TcpServer>.Instance);
        server.Start(port);
        (await ConnectTo(port)).Dispose();

        server.Stop();

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(2);
        while (!CanListenOn(port) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.True(CanListenOn(port));
    }

    [Fact]
    public async Task CallbackServerTakesASendAfterStopWhileAClientWaits()
    {
        var port = TestSetup.FreePort();
        var server = new CallbackTcpServer(NullLogger<CallbackTcpServer>.Instance);
        server.Start(port);
        using var client = await ConnectTo(port);
        using var messenger = new TcpClientMessenger(client, 3000, 3000, NullLogger.Instance);
        await messenger.Write(new EventRequest { Handshake = new EmptyRequest() });
        await messenger.Read(default);
        // The client idles, so the server waits for a message or probes the client when stopped.
        await Task.Delay(150);

        server.Stop();

        var evt = new RootEvent();
        evt.Assign("SignOutEvent", new SignOutEvent(default));
        server.Send(evt);
    }
}
