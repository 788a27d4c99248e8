using Microsoft.Extensions.Logging.Abstractions;
using SDK.Core.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Pipes;
using SDK.Core.IPC.Requests;
using System.IO.Pipes;
using Xunit;

namespace SDK.Tests.Core;

public class PipeMessengerTests
{
    [Fact]
    public async Task TwoWrittenMessagesComeBackAsTwoReads()
    {
        var name = "pribelio-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();
        using var writer = new PipeTypedMessenger<NamedPipeClientStream>(new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous), NullLogger.Instance);
        await writer.Stream.ConnectAsync(5000);
        await accepted;

        var first = new EventRequest { Handshake = new EmptyRequest() };
        var second = new EventRequest { Confirmation = new ConfirmationRequest { EventId = Guid.NewGuid() } };
        await writer.Write(first);
        await writer.Write(second);

        using var reader = new PipeMessenger<NamedPipeServerStream>(server, 5000, 5000);
        var one = JsonMessageConverter.DeserializeObject<EventRequest>(await reader.Read());
        var two = JsonMessageConverter.DeserializeObject<EventRequest>(await reader.Read());

        Assert.Equal(first.Handshake.Id, one.Handshake!.Id);
        Assert.Equal(second.Confirmation.EventId, two.Confirmation!.EventId);
        Assert.Null(two.Handshake);
    }

    [Fact]
    public async Task ReadWithoutDataTimesOut()
    {
        var name = "pribelio-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await accepted;

        using var reader = new PipeMessenger<NamedPipeServerStream>(server, 200, 200);
        await Assert.ThrowsAsync<TimeoutException>(() => reader.Read());
    }
}
