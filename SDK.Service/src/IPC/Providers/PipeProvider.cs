/*
 * Forwards tunnel and token events to a client as named callback messages, and starts and stops
 * the command and callback TCP servers on the ports from GlobalSettings. Each handler wraps its
 * payload in a RootEvent under a fixed name and sends it through callbackServer. Tunnel events are
 * subscribed when the provider is constructed, while a token storage is attached later through
 * RegisterTokenStorage, which replaces any earlier one. Dispose detaches both event sources and
 * then disposes both servers.
 */
using Microsoft.Extensions.DependencyInjection;
using SDK.Core;
using SDK.Core.IPC.Events;
using SDK.Core.Token;
using SDK.Core.Tunnel;
using SDK.Service.IPC.TCP;
using SDK.Service.Model;
using SDK.Service.Tunnel;
using System;

namespace SDK.Service.IPC.Providers
{
    internal sealed class PipeProvider : IDisposable
    {
        private readonly TcpServer commandServer;
        private readonly CallbackTcpServer callbackServer;
        private readonly TunnelNotificationProxy tunnelNotificationProxy;
        private bool disposedValue;
        /// <summary>
        /// Null until RegisterTokenStorage is called, and set back to null by
        /// DeRegisterTokenStorage.
        /// </summary>
        private TokenStorage? tokenStorage;

        public PipeProvider(IServiceProvider serviceProvider)
        {
            commandServer = serviceProvider.GetRequiredService<TcpServer>();
            callbackServer = serviceProvider.GetRequiredService<CallbackTcpServer>();
            tunnelNotificationProxy = serviceProvider.GetRequiredService<TunnelNotificationProxy>();

            // Subscribing here attaches the tunnel handlers as soon as the provider exists,
            // without waiting for Start.
            RegisterNotificationProxy();
        }

        public void RegisterTokenStorage(TokenStorage storage)
        {
            // Detaches the previous storage first so its handlers don't stay attached; registering
            // the same instance twice still leaves one subscription per event.
            DeRegisterTokenStorage();

            tokenStorage = storage;
            tokenStorage.SignedOut += SignedOut;
            tokenStorage.AccessTokenUpdated += AccessTokenUpdated;
            tokenStorage.SocketErrorOccured += SocketErrorOccured;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        internal void Start()
        {
            // The command server is started before the callback server, each on its own port.
            commandServer.Start(GlobalSettings.CommandPort);
            callbackServer.Start(GlobalSettings.CallbacksPort);
        }

        internal void Stop()
        {
            // Only the servers are stopped here, so the event handlers stay attached until
            // Dispose.
            commandServer.Stop();
            callbackServer.Stop();
        }

        private void RegisterNotificationProxy()
        {
            tunnelNotificationProxy.StateChanged += TunnelStateChanged;
            tunnelNotificationProxy.TrafficChanged += TunnelTrafficChanged;
            tunnelNotificationProxy.ErrorOccured += TunnelErrorOccured;
            tunnelNotificationProxy.CrashReport += TunnelCrashReport;
        }

        private void TunnelCrashReport(object? sender, CrashReportEventArgs e)
        {
            var evt = new RootEvent();
            // The exception is optional, so the message and stack trace are null when none was
            // reported.
            evt.Assign("CrashReportEvent", new CrashReportEvent(e.Level, e.ErrorCode, e.Exception?.Message, e.Exception?.StackTrace));
            callbackServer.Send(evt);
        }

        private void DeRegisterNotificationProxy()
        {
            if (tunnelNotificationProxy != null)
            {
                tunnelNotificationProxy.StateChanged -= TunnelStateChanged;
                tunnelNotificationProxy.TrafficChanged -= TunnelTrafficChanged;
                tunnelNotificationProxy.ErrorOccured -= TunnelErrorOccured;
                tunnelNotificationProxy.CrashReport -= TunnelCrashReport;
            }
        }

        private void TunnelStateChanged(object? sender, ConnectionStateChangedEventArgs e)
        {
            var evt = new RootEvent();
            evt.Assign("ConnectionStateChangedEvent", new ConnectionStateChangedEvent(e.ConnectionState));
            callbackServer.Send(evt);

            // Any state other than Connected also sends a zeroed traffic event after the state
            // event; for example, a move to a disconnected state gives the client the state event
            // followed by TrafficChangedEvent(0, 0).
            if (e.ConnectionState != ConnectionState.Connected)
            {
                var trafficEvt = new RootEvent();
                trafficEvt.Assign("TrafficChangedEvent", new TrafficChangedEvent(0, 0));
                callbackServer.Send(trafficEvt);
            }
        }

        private void TunnelTrafficChanged(object? sender, TrafficChangedEventArgs e)
        {
            // Traffic samples are dropped unless the proxy reports Connected, which keeps the
            // zeroed counters sent by TunnelStateChanged from being replaced while not connected.
            if (tunnelNotificationProxy.ConnectionState != ConnectionState.Connected)
            {
                return;
            }

            var evt = new RootEvent();
            evt.Assign("TrafficChangedEvent", new TrafficChangedEvent(e.RX, e.TX));
            callbackServer.Send(evt);
        }

        private void TunnelErrorOccured(object? sender, ErrorOccuredEventArgs e)
        {
            var evt = new RootEvent();
            evt.Assign("ErrorOccuredEvent", new ErrorOccuredEvent(e.Status));
            callbackServer.Send(evt);
        }

        private void AccessTokenUpdated(object? sender, UpdateAccessTokenEventArgs e)
        {
            var evt = new RootEvent();
            evt.Assign("UpdateAccessTokenEvent", new UpdateAccessTokenEvent(e.Result));
            callbackServer.Send(evt);
        }

        private void SignedOut(object? sender, SignOutEventArgs e)
        {
            var evt = new RootEvent();
            evt.Assign("SignOutEvent", new SignOutEvent(e.Reason));
            callbackServer.Send(evt);
        }

        private void SocketErrorOccured(object? sender, SocketErrorEventArgs e)
        {
            var evt = new RootEvent();
            // Socket errors from the token storage reach the client under the internet connection
            // error name.
            evt.Assign("InternetConnectionErrorEvent", new InternetConnectionErrorEvent(e.SocketError));
            callbackServer.Send(evt);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first one.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Handlers are detached before the servers are disposed.
                    DeRegisterNotificationProxy();
                    DeRegisterTokenStorage();
                    commandServer.Dispose();
                    callbackServer.Dispose();
                }
                
                disposedValue = true;
            }
        }

        private void DeRegisterTokenStorage()
        {
            if (tokenStorage != null)
            {
                tokenStorage.SignedOut -= SignedOut;
                tokenStorage.AccessTokenUpdated -= AccessTokenUpdated;
                tokenStorage.SocketErrorOccured -= SocketErrorOccured;
                // Clearing the field turns a second call into a no-op.
                tokenStorage = null;
            }
        }
    }
}
