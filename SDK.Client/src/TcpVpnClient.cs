using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDK.Client.Events;
using SDK.Client.IPC;
using SDK.Core;
using SDK.Core.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Requests;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.IPC.Responses;
using SDK.Core.IPC.Responses.Configuration;
using SDK.Core.IPC.Responses.Model;
using SDK.Core.IPC.Responses.VPN;
using SDK.Core.Token;
using SDK.Core.Tunnel;

namespace SDK.Client;

/// <summary>
/// Talks to the service over loopback TCP: each command is one stamped request on its own
/// connection, and events arrive on a callback connection that is kept open and reopened when it
/// drops.
/// </summary>
public sealed class TcpVpnClient : IVpnClient
{
    private const string ConfigurationController = "Configuration";
    private const string VpnController = "VPN";
    private const int ConnectTimeout = 3000;
    private const int CommandTimeout = 60000;
    private const int CallbackTimeout = 5000;
    private const int ReconnectDelay = 1000;

    private readonly ILogger<TcpVpnClient> logger;
    private readonly ClientNotificationProxy proxy = new();
    private readonly CancellationTokenSource disposing = new();
    private ConnectConfiguration? configuration;
    private Task? callbackLoop;

    public TcpVpnClient(ILogger<TcpVpnClient> logger)
    {
        this.logger = logger;
        proxy.IPCStateChanged += (sender, e) => IPCStateChanged?.Invoke(this, e);
        proxy.ConnectionStateChanged += (sender, e) => ConnectionStateChanged?.Invoke(this, e);
        proxy.TrafficChanged += (sender, e) => TrafficChanged?.Invoke(this, e);
    }

    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

    public event EventHandler<TrafficChangedEventArgs>? TrafficChanged;

    public event EventHandler<IPCStateChangedEventArgs>? IPCStateChanged;

    public event EventHandler<UpdateAccessTokenEventArgs>? AccessTokenUpdated;

    public event EventHandler<SignOutEventArgs>? SignedOut;

    public event EventHandler<SocketErrorEventArgs>? InternetConnectionErrorOccured;

    public event EventHandler<ErrorOccuredEventArgs>? ErrorOccured;

    public event EventHandler<CrashReportEventArgs>? CrashReportRequested;

    public IPCState IPCState => proxy.IPCState;

    public ConnectionState ConnectionState => proxy.ConnectionState;

    private int MainPort => configuration?.MainPort ?? GlobalSettings.CommandPort;

    private int CallbackPort => configuration?.CallbackPort ?? GlobalSettings.CallbacksPort;

    public MethodResponse Handshake() => HandshakeAsync().GetAwaiter().GetResult();

    public async Task<MethodResponse> HandshakeAsync()
    {
        var (result, failure) = await Send<MethodResponse>(ConfigurationController, "Handshake", new EmptyRequest()).ConfigureAwait(false);
        return result ?? new MethodResponse(ResponseResult.FAILURE, failure);
    }

    public AuthorizationResponse Authorize(AuthorizationRequest request) => AuthorizeAsync(request).GetAwaiter().GetResult();

    public Task<AuthorizationResponse> AuthorizeAsync(AuthorizationRequest request) => SendAuthorization("Authorize", request);

    public AuthorizationResponse SignIn(AuthRequest request) => SignInAsync(request).GetAwaiter().GetResult();

    public Task<AuthorizationResponse> SignInAsync(AuthRequest request) => SendAuthorization("SignIn", request);

    public EmptyResponse SignOut() => SignOutAsync().GetAwaiter().GetResult();

    public async Task<EmptyResponse> SignOutAsync()
    {
        var (result, _) = await Send<EmptyResponse>(ConfigurationController, "SignOut", new EmptyRequest()).ConfigureAwait(false);
        return result ?? new EmptyResponse();
    }

    public AuthorizationResponse RefreshToken() => RefreshTokenAsync().GetAwaiter().GetResult();

    public Task<AuthorizationResponse> RefreshTokenAsync() => SendAuthorization("RefreshToken", RefreshTokenRequest.Empty);

    public AuthorizationResponse StartTrial() => StartTrialAsync().GetAwaiter().GetResult();

    public Task<AuthorizationResponse> StartTrialAsync() => SendAuthorization("StartTrial", new EmptyRequest());

    public AuthorizationResult Connect(ConnectConfiguration connectConfiguration) => ConnectAsync(connectConfiguration).GetAwaiter().GetResult();

    /// <summary>
    /// Opens the callback channel, then sends Init and answers the service's current session, or
    /// null when it holds none.
    /// </summary>
    public async Task<AuthorizationResult> ConnectAsync(ConnectConfiguration connectConfiguration)
    {
        Check.NotNull(connectConfiguration, nameof(connectConfiguration));
        configuration = connectConfiguration;
        callbackLoop ??= Task.Run(() => RunCallbacks(disposing.Token));
        return await Init().ConfigureAwait(false);
    }

    public StartVpnResponse StartVpn(StartVpnRequest request) => StartVpnAsync(request).GetAwaiter().GetResult();

    public async Task<StartVpnResponse> StartVpnAsync(StartVpnRequest request)
    {
        var (result, _) = await Send<StartVpnResponse>(VpnController, "StartVpn", request).ConfigureAwait(false);
        return result ?? new StartVpnResponse { ResponseResult = ResponseResult.FAILURE };
    }

    public StopVpnResponse StopVpn() => StopVpnAsync().GetAwaiter().GetResult();

    public async Task<StopVpnResponse> StopVpnAsync()
    {
        var (result, _) = await Send<StopVpnResponse>(VpnController, "StopVpn", StopVpnRequest.Empty).ConfigureAwait(false);
        return result ?? new StopVpnResponse { ResponseResult = ResponseResult.FAILURE };
    }

    public void Dispose()
    {
        disposing.Cancel();
        disposing.Dispose();
    }

    private async Task<AuthorizationResult> Init()
    {
        var cfg = configuration!;
        var request = new InitRequest(Environment.ProcessId, cfg.WireGuardBinPath, cfg.CyreTroBinPath, cfg.AppVersion, cfg.InstallationUID);
        var (result, _) = await Send<AuthorizationResult>(ConfigurationController, "Init", request).ConfigureAwait(false);
        return result;
    }

    private async Task<AuthorizationResponse> SendAuthorization(string method, Message request)
    {
        var (result, _) = await Send<AuthorizationResponse>(ConfigurationController, method, request).ConfigureAwait(false);
        return result ?? new AuthorizationResponse { ResponseResult = ResponseResult.FAILURE };
    }

    /// <summary>
    /// Sends one command and reads its answer; a failure gives a null result and its text.
    /// </summary>
    private async Task<(T? Result, string Failure)> Send<T>(string controller, string method, object argument)
    {
        var request = new JObject
        {
            ["Id"] = Guid.NewGuid(),
            ["TimeStamp"] = DateTime.UtcNow,
            [controller] = new JObject { [method] = JToken.FromObject(argument) }
        };

        try
        {
            using var tcpClient = new TcpClient();
            using (var cts = new CancellationTokenSource(ConnectTimeout))
                await tcpClient.ConnectAsync(IPAddress.Loopback, MainPort, cts.Token).ConfigureAwait(false);

            using var messenger = new TcpClientMessenger(tcpClient, CommandTimeout, CommandTimeout, logger);
            await messenger.Write(request.ToString(Formatting.None)).ConfigureAwait(false);
            var response = JsonMessageConverter.DeserializeObject<RootResponse>(await messenger.Read(default).ConfigureAwait(false));

            if (response.ResponseResult != ResponseResult.SUCCESS)
                return (default, response.FailureText);

            return (response.Controllers.TryGetValue(controller, out var node) && node[method] is { } value ? value.ToObject<T>() : default, string.Empty);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "[TcpVpnClient] {Controller}.{Method} failed", controller, method);
            return (default, e.Message);
        }
    }

    private async Task RunCallbacks(CancellationToken token)
    {
        var wasUp = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var tcpClient = new TcpClient();
                await tcpClient.ConnectAsync(IPAddress.Loopback, CallbackPort, token).ConfigureAwait(false);
                using var messenger = new TcpClientMessenger(tcpClient, CallbackTimeout, CallbackTimeout, logger);

                var hello = new EventRequest { Handshake = new EmptyRequest() };
                await messenger.Write(hello).ConfigureAwait(false);
                var echo = await ReadEvent(messenger, token).ConfigureAwait(false);
                if (echo.Handshake?.Id != hello.Handshake.Id)
                    throw new InvalidOperationException("The service did not echo the handshake.");

                proxy.SetIPCState(IPCState.Up);
                // A service that came back lost the client's configuration, so it is sent again.
                if (wasUp)
                    _ = Init();
                wasUp = true;

                while (!token.IsCancellationRequested)
                {
                    var evt = await ReadEvent(messenger, token).ConfigureAwait(false);
                    if (evt.Handshake != null)
                    {
                        await messenger.Write(new EventRequest { Handshake = new EmptyRequest { Id = evt.Handshake.Id } }).ConfigureAwait(false);
                        continue;
                    }

                    await messenger.Write(new EventRequest { Confirmation = new ConfirmationRequest { EventId = evt.Id } }).ConfigureAwait(false);
                    Raise(evt);
                }
            }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                logger.LogDebug(e, "[TcpVpnClient] The callback channel is down");
            }
            catch (OperationCanceledException)
            {
                return;
            }

            proxy.SetIPCState(IPCState.Down);
            try
            {
                await Task.Delay(ReconnectDelay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private static async Task<RootEvent> ReadEvent(TcpClientMessenger messenger, CancellationToken token)
    {
        return JsonMessageConverter.DeserializeObject<RootEvent>(await messenger.Read(token).ConfigureAwait(false));
    }

    private void Raise(RootEvent evt)
    {
        if (evt.ConnectionStateChangedEvent is { } state)
            proxy.SetConnectionStateExternal(state);
        if (evt.TrafficChangedEvent is { } traffic)
            proxy.SetTraffic(traffic.Rx, traffic.Tx);
        if (evt.UpdateAccessTokenEvent is { } token)
            AccessTokenUpdated?.Invoke(this, new UpdateAccessTokenEventArgs(token));
        if (evt.SignOutEvent is { } signOut)
            SignedOut?.Invoke(this, new SignOutEventArgs(signOut.Reason));
        if (evt.InternetConnectionErrorEvent is { } internet)
            InternetConnectionErrorOccured?.Invoke(this, new SocketErrorEventArgs(internet.Error));
        if (evt.ErrorOccuredEvent is { } error)
            ErrorOccured?.Invoke(this, new ErrorOccuredEventArgs(error.Status));
        if (evt.CrashReportEvent is { } crash)
            CrashReportRequested?.Invoke(this, new CrashReportEventArgs(crash.Level, crash.ErrorCode, new ClientException(crash.Message, crash.StackTrace)));
    }
}
