/*
 * Client entry point for connect, disconnect and ping calls to the backend. Initialize must run
 * first: it parses the address into a Uri and builds the proxy that every call forwards to. Until
 * then, each call throws NotInitializedException. The synchronous methods block on their async
 * versions.
 */
using System;
using System.Threading.Tasks;
using SDK.Backend.Infrastructure;
using SDK.Backend.Model;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

namespace SDK.Backend
{
    public class TunnelService : ITunnelService
    {
        private readonly string appVersion;
        /// <summary>
        /// Stays null until Initialize runs; calling Initialize again replaces it with a proxy for
        /// the new address.
        /// </summary>
        private TunnelServiceProxy tunnelServiceProxy;

        public TunnelService(string appVersion)
        {
            this.appVersion = appVersion;
        }

        public void Initialize(string backendAddress)
        {
            // The Uri constructor throws on a null or malformed address before the assignment
            // below, so any earlier proxy stays in place.
            Uri backendUri = new(backendAddress);

            tunnelServiceProxy = new TunnelServiceProxy(backendUri, this.appVersion);
        }

        public ConnectResponse Connect(ConnectParameters connectParameters)
        {
            // Blocks the caller until the task finishes; GetResult rethrows the original exception
            // rather than an AggregateException.
            return this.ConnectAsync(connectParameters).GetAwaiter().GetResult();
        }

        public Task<ConnectResponse> ConnectAsync(ConnectParameters connectParameters)
        {
            // The state check comes before the argument check, so an uninitialized service throws
            // NotInitializedException even when the parameters are null.
            if (this.tunnelServiceProxy == null)
            {
                throw new NotInitializedException();
            }

            Check.NotNull(connectParameters, nameof(connectParameters));

            return this.tunnelServiceProxy.Connect(connectParameters);
        }

        public DisconnectResponse Disconnect(DisconnectParameters disconnectParameters)
        {
            return this.DisconnectAsync(disconnectParameters).GetAwaiter().GetResult();
        }

        public Task<DisconnectResponse> DisconnectAsync(DisconnectParameters disconnectParameters)
        {
            if (this.tunnelServiceProxy == null)
            {
                throw new NotInitializedException();
            }

            Check.NotNull(disconnectParameters, nameof(disconnectParameters));

            return this.tunnelServiceProxy.Disconnect(disconnectParameters);
        }

        public PingResponse Ping(PingParameters pingParameters)
        {
            return this.PingAsync(pingParameters).GetAwaiter().GetResult();
        }

        public Task<PingResponse> PingAsync(PingParameters pingParameters)
        {
            if (this.tunnelServiceProxy == null)
            {
                throw new NotInitializedException();
            }

            Check.NotNull(pingParameters, nameof(pingParameters));

            return this.tunnelServiceProxy.Ping(pingParameters);
        }
    }
}
