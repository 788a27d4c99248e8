/*
 * Client for the tunnel backend's connect, disconnect and ping calls. Each is a POST to a fixed
 * path resolved against BackendAddress, with the parameters object as the JSON body and its
 * AccessToken as bearer. Connect parses a full object response and lets exceptions propagate.
 * Disconnect and Ping accept an "OK" body and turn any exception into an Error response.
 */
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

namespace SDK.Backend;

internal sealed class TunnelServiceProxy : ServiceProxy
{
    private const string ConnectEndpoint = "/api/client/connect";
    private const string DisconnectEndpoint = "/api/client/disconnect";
    private const string PingEndpoint = "/api/client/ping";
    private readonly string appVersion;

    /// <summary>
    /// appVersion reaches the server as X-Client-Version, but only on requests whose access token
    /// is non-empty.
    /// </summary>
    public TunnelServiceProxy(Uri backendAddress, string appVersion)
        : base(backendAddress)
    {
        this.appVersion = appVersion;
    }

    public async Task<ConnectResponse> Connect(ConnectParameters connectParameters)
    {
        var requestUri = new Uri(BackendAddress, ConnectEndpoint);

        HttpResponseMessage httpResponseMessage = await PostAsync(requestUri, connectParameters, connectParameters.AccessToken, appVersion)
                                                      .ConfigureAwait(false);
        
        return await ParseObjectResponse<ConnectResponse>(httpResponseMessage).ConfigureAwait(false);
    }

    public async Task<DisconnectResponse> Disconnect(DisconnectParameters disconnectParameters)
    {
        // Any exception, from building the URI, sending or parsing, is swallowed and reported only
        // as ResponseStatus Error.
        try
        {
            var requestUri = new Uri(BackendAddress, DisconnectEndpoint);

            HttpResponseMessage httpResponseMessage = await PostAsync(requestUri, disconnectParameters, disconnectParameters.AccessToken,appVersion)
                                                          .ConfigureAwait(false);

            return await ParseEmptyResponse<DisconnectResponse>(httpResponseMessage).ConfigureAwait(false);
        }
        catch
        {
            return new DisconnectResponse {ResponseStatus = ResponseStatus.Error};
        }

    }

    public async Task<PingResponse> Ping(PingParameters pingParameters)
    {
        // Same catch-all handling as Disconnect: any failure becomes an Error response instead of
        // an exception.
        try
        {
            var requestUri = new Uri(BackendAddress, PingEndpoint);

            HttpResponseMessage httpResponseMessage = await PostAsync(requestUri, pingParameters, pingParameters.AccessToken,appVersion)
                                                          .ConfigureAwait(false);

            return await ParseEmptyResponse<PingResponse>(httpResponseMessage).ConfigureAwait(false);
        }
        catch
        {
            return new PingResponse {ResponseStatus = ResponseStatus.Error};
        }
    }
}
