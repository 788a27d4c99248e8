using System.Net;
using System.Net.Sockets;
using System.Text;
using SDK.Backend;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using Xunit;

namespace SDK.Tests.Backend;

/// <summary>
/// The reply rules every backend job rests on, against a loopback listener that answers one
/// request with the given status and body.
/// </summary>
public class ResponseParserTests
{
    /// <summary>
    /// Runs the call against a listener that answers its one request with the status and body.
    /// </summary>
    private static async Task<T> Answered<T>(int status, string body, Func<ClientService, Task<T>> call)
    {
        var address = $"http://127.0.0.1:{TestSetup.FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        var answer = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });

        var response = await call(new ClientService(address, "1.0.0"));
        await answer;
        return response;
    }

    [Theory]
    [InlineData(200, "\"OK\"", ResponseStatus.Ok, HttpStatusCode.OK, "")]
    [InlineData(410, "{\"error\":\"gone\"}", ResponseStatus.Error, HttpStatusCode.Gone, "gone")]
    public async Task ReplyBecomesStatus(int status, string body, ResponseStatus expected, HttpStatusCode expectedCode, string expectedError)
    {
        var response = await Answered(status, body, client => client.CrashReportAsync(new CrashReportParameters { Message = "m" }));

        Assert.Equal((expected, expectedCode, expectedError), (response.ResponseStatus, response.StatusCode, response.Error));
    }

    [Fact]
    public async Task WrappedCollectionKeepsItsItems()
    {
        var response = await Answered(200, "{\"collection\":[{\"id\":\"monthly\",\"days\":30}]}", client => client.GetProductListAsync(new AuthorizedRequest("token")));

        Assert.Equal(ResponseStatus.Ok, response.ResponseStatus);
        Assert.Equal("monthly", Assert.Single(response.Collection).Id);
    }

    [Fact]
    public async Task TransportFailureGivesSocketCode()
    {
        var client = new ClientService($"http://127.0.0.1:{TestSetup.FreePort()}/", "1.0.0");

        var response = await client.TokenAsync(new TokenParameters("me@example.com", "refresh"));

        Assert.Equal(ResponseStatus.Error, response.ResponseStatus);
        Assert.Equal((HttpStatusCode)(-1), response.StatusCode);
        Assert.Equal(SocketError.ConnectionRefused, response.SocketCode);
    }
}
