/*
 * Defines the client contract for controlling a VPN service over an inter-process channel. Callers
 * read the channel and tunnel states and subscribe to events for state, traffic, token, sign-out,
 * network-error, error and crash-report notifications. They issue requests in paired blocking and
 * task-returning forms. Implementations are disposable through IDisposable.
 */
using System;
using System.Threading.Tasks;
using SDK.Client.Events;
using SDK.Client.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.IPC.Responses;
using SDK.Core.IPC.Responses.Configuration;
using SDK.Core.IPC.Responses.Model;
using SDK.Core.IPC.Responses.VPN;
using SDK.Core.Token;
using SDK.Core.Tunnel;

namespace SDK.Client
{
    public interface IVpnClient : IDisposable
    {
        event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        event EventHandler<TrafficChangedEventArgs>? TrafficChanged;

        event EventHandler<IPCStateChangedEventArgs>? IPCStateChanged;

        event EventHandler<UpdateAccessTokenEventArgs>? AccessTokenUpdated;

        event EventHandler<SignOutEventArgs>? SignedOut;

        event EventHandler<Core.SocketErrorEventArgs>? InternetConnectionErrorOccured;

        event EventHandler<ErrorOccuredEventArgs>? ErrorOccured;

        event EventHandler<CrashReportEventArgs>? CrashReportRequested;

        IPCState IPCState { get; }

        ConnectionState ConnectionState { get; }

        /// <summary>
        /// Every blocking method below has a Task-returning twin with the same input and result
        /// type.
        /// </summary>
        MethodResponse Handshake();

        Task<MethodResponse> HandshakeAsync();

        AuthorizationResponse Authorize(AuthorizationRequest request);

        Task<AuthorizationResponse> AuthorizeAsync(AuthorizationRequest request);

        AuthorizationResponse SignIn(AuthRequest request);

        Task<AuthorizationResponse> SignInAsync(AuthRequest request);

        /// <summary>
        /// Sign-out, token refresh and trial start take no arguments.
        /// </summary>
        EmptyResponse SignOut();

        Task<EmptyResponse> SignOutAsync();

        AuthorizationResponse RefreshToken();

        Task<AuthorizationResponse> RefreshTokenAsync();

        AuthorizationResponse StartTrial();

        Task<AuthorizationResponse> StartTrialAsync();

        /// <summary>
        /// Unlike the other calls, Connect returns the authorization result itself rather than a
        /// response wrapper, and takes a connection configuration.
        /// </summary>
        AuthorizationResult Connect(ConnectConfiguration connectConfiguration);

        Task<AuthorizationResult> ConnectAsync(ConnectConfiguration connectConfiguration);

        StartVpnResponse StartVpn(StartVpnRequest request);

        Task<StartVpnResponse> StartVpnAsync(StartVpnRequest request);

        StopVpnResponse StopVpn();

        Task<StopVpnResponse> StopVpnAsync();
    }
}
