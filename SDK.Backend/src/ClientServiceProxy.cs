/*
 * Turns each client operation into an HTTP call against fixed endpoint paths and converts the
 * reply into a typed response. Requests go through the GetAsync, PostAsync and Parse helpers
 * inherited from ServiceProxy. Most methods catch failures and return a response whose
 * ResponseStatus is Error instead of throwing. The token, product, license and trial calls also
 * record an HTTP status code or socket error code, using -1 as the status when no HTTP reply was
 * received. Feedback works differently: it builds its own multipart request, returns the raw
 * HttpResponseMessage and lets exceptions reach the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using SDK.Backend.Extensions;
using SDK.Backend.Model.Response;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using ResponseStatus = SDK.Backend.Responses.ResponseStatus;

namespace SDK.Backend;

internal sealed class ClientServiceProxy : ServiceProxy
{
    private const string SignInEndPoint = "/api/client/signin";
    private const string SignUpEndPoint = "/api/client/signup";
    private const string LocationsEndPoint = "/api/client/locations";
    private const string CredentialsEndPoint = "/api/client/credentials";
    private const string TokenEndPoint = "/api/client/token";
    private const string SupportRequestEndPoint = "/api/client/support/request";
    private const string ProductListEndPoint = "/api/client/product";
    private const string ProductListByUserIdEndPoint = "/api/client/license-by-user";
    private const string ApplyTrialLicenseEndPoint = "/api/client/apply-trial-license";
    private const string CrashReportEndPoint = "/api/client/crashlog";

    /// <summary>
    /// Query-string names for paging. The list calls below always send limit 100 and offset 0, so
    /// they request only the first page of up to 100 items.
    /// </summary>
    private const string Limit = "limit";
    private const string Offset = "offset";

    /// <summary>
    /// As a property, this is evaluated on each access, so a changed environment variable applies
    /// to the next call. A malformed value makes new Uri throw, and GeoIp's catch turns that into
    /// an Error response.
    /// </summary>
    private static Uri GeoIpServiceAddress => new Uri(Environment.GetEnvironmentVariable("PRIBELIO_GEOIP_ADDRESS") ?? "https://api.geo-service.example/");
    private const string GeoIpEndpoint = "/api/client/geoip";

    /// <summary>
    /// Version string passed to the request helpers by most calls; GeoIp and CrashReport use a
    /// local assembly version instead.
    /// </summary>
    private readonly string appVersion;

    internal ClientServiceProxy(Uri backendAddress, string appVersion) : base(backendAddress)
    {
        this.appVersion = appVersion;
    }

    public async Task<GeoIpResponse> GeoIp()
    {
        try
        {
            var appVersion = typeof(TunnelServiceProxy).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            var uri = new Uri(GeoIpServiceAddress, GeoIpEndpoint);
            // Unlike the backend calls, this GET goes to the separate geo service and sends no
            // access token.
            var response = await GetAsync(uri, appVersion).ConfigureAwait(false);
            return await ParseEmptyResponse<GeoIpResponse>(response).ConfigureAwait(false);
        }
        catch
        {
            return new GeoIpResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<SignInResponse> SignIn(SignInParameters signInParameters)
    {
        try
        {
            var uri = new Uri(BackendAddress, SignInEndPoint);
            // Uses the PostAsync overload without an access token, because sign-in runs before the
            // client holds one.
            var response = await PostAsync(uri, signInParameters, appVersion).ConfigureAwait(false);
            return await ParseObjectResponse<SignInResponse>(response).ConfigureAwait(false);
        }
        catch
        {
            return new SignInResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<SignInResponse> SignUp(SignInParameters signInParameters)
    {
        try
        {
            var uri = new Uri(BackendAddress, SignUpEndPoint);
            // Same request shape as SignIn; only the endpoint differs, and the reply is parsed
            // into the same SignInResponse type.
            var response = await PostAsync(uri, signInParameters, appVersion).ConfigureAwait(false);
            return await ParseObjectResponse<SignInResponse>(response).ConfigureAwait(false);
        }
        catch
        {
            return new SignInResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<LocationsResponse> Locations(LocationsParameters locationsParameters)
    {
        try
        {
            var uri = new Uri(BackendAddress, LocationsEndPoint);
            // The access token goes through GetAsync instead of the query string.
            var response = await GetAsync(uri, locationsParameters.AccessToken, appVersion).ConfigureAwait(false);
            return await ParseCollectionResponse<LocationsResponse, Model.Response.Location>(response)
                .ConfigureAwait(false);
        }
        catch
        {
            return new LocationsResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<CredentialsResponse> Credentials(CredentialsParameters credentialsParameters)
    {
        try
        {
            var uri = new Uri(BackendAddress, CredentialsEndPoint);
            
            // The parameter object's [QueryParameter] properties become query-string values; the
            // access token is sent separately through GetAsync.
            var paramsDict = GetObjectParams(credentialsParameters);
            // Reassigned because BuildUrlParameters returns a new Uri; Uri instances are
            // immutable.
            uri = uri.BuildUrlParameters(paramsDict);

            var response =
                await GetAsync(uri, credentialsParameters.AccessToken, appVersion).ConfigureAwait(false);
            
            return await ParseCollectionResponse<CredentialsResponse, Model.Response.Credentials>(response)
                .ConfigureAwait(false);
        }
        catch
        {
            return new CredentialsResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<TokenResponse> Token(TokenParameters parameters)
    {
        try
        {
            var uri = new Uri(BackendAddress, TokenEndPoint);
            var response = await PostAsync(uri, parameters, appVersion).ConfigureAwait(false);
            return await ParseObjectResponse<TokenResponse>(response).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            if (!e.StatusCode.HasValue)
            {
                if (e.InnerException is System.Net.Sockets.SocketException socketException)
                {
                    return new TokenResponse
                    {
                        ResponseStatus = ResponseStatus.Error,
                        StatusCode = (System.Net.HttpStatusCode)(-1),
                        SocketCode = socketException.SocketErrorCode
                    };
                }
                
                return new TokenResponse
                {
                    ResponseStatus = ResponseStatus.Error,
                    StatusCode = (System.Net.HttpStatusCode)(-1),
                    SocketCode = System.Net.Sockets.SocketError.SocketError
                };
            }
            // A status code on the exception means the server replied with a failure status; that
            // status is kept and the socket code is set to the generic SocketError.
            return new TokenResponse
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = e.StatusCode.Value,
                SocketCode = System.Net.Sockets.SocketError.SocketError
            };
        }
        catch (System.Net.Sockets.SocketException socketException)
        {
            return new TokenResponse
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = (System.Net.HttpStatusCode)(-1),
                SocketCode = socketException.SocketErrorCode
            };
        }
        catch (Exception)
        {
            return new TokenResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    /// <inheritdoc cref="IClientService.FeedbackAsync(string,string,string,string,string,string)" />
    public async Task<HttpResponseMessage> Feedback(string projectId,
        string installationId,
        string subject,
        string message,
        string email,
        string? file)
    {
        // A fresh HttpClient is used per call and disposed when the method returns. SendAsync
        // buffers the response content by default, so the returned message stays readable
        // afterwards.
        using var client = new HttpClient();

        var uri = new Uri(BackendAddress, SupportRequestEndPoint);
        // The project id travels in the query string; every other field goes in the multipart
        // body.
        uri = uri.AddParameter("project_id", projectId);

        using var msg = new HttpRequestMessage(HttpMethod.Post, uri);

        // The email value fills both the "name" and "email" parts. "version" is taken from the
        // assembly running this code, not from the appVersion field.
        using var content = new MultipartFormDataContent
        {
            {new StringContent(email), "name"},
            {new StringContent(email), "email"},
            {new StringContent(installationId), "installation_id"},
            {new StringContent(subject), "caption"},
            {new StringContent(message), "message"},
            {new StringContent("windows"), "platform"},
            {new StringContent(Assembly.GetExecutingAssembly().GetName().Version?.ToString()?? "1.0.0.0"), "version"}
        };

        // An attachment is added only when a path is given and the file exists. Otherwise the form
        // is sent without one and no error is raised.
        if (!string.IsNullOrEmpty(file))
        {
            if (File.Exists(file))
            {
                try
                {
                    var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(file).ConfigureAwait(false));
                    // The extension is upper-cased, so matching ignores case: "report.Log" gives
                    // ".LOG" and maps to text/plain. Any extension not listed, or no extension,
                    // becomes application/octet-stream.
                    var mediaType = Path.GetExtension(file).ToUpperInvariant() switch
                    {
                        ".JPG" or ".JPEG" => "image/jpeg",
                        ".PNG" => "image/png",
                        ".GIF" => "image/gif",
                        ".ZIP" => "application/zip",
                        ".TXT" or ".LOG" => "text/plain",
                        _ => "application/octet-stream"
                    };

                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
                    // Only the file name, not the full path, is sent as the part's file name.
                    content.Add(fileContent, "attachment", Path.GetFileName(file));
                }
                catch (Exception e)
                {
                    // Any read or header failure is rethrown as an IOException that keeps the
                    // original message and inner exception.
                    throw new IOException(e.Message, e);
                }
            }
        }

        msg.Content = content;

        // This method has no try/catch around the request, so network and HTTP failures propagate
        // to the caller instead of becoming Error responses.
        return await client.SendAsync(msg).ConfigureAwait(false);
    }

    public async Task<CollectionResponse<Model.Response.Product>> GetProductList(AuthorizedRequest parameters)
    {
        try
        {
            var uri = new Uri(BackendAddress, ProductListEndPoint);

            uri = uri.AddParameter(Limit, "100");
            uri = uri.AddParameter(Offset, "0");

            var response = await GetAsync(uri, parameters.AccessToken, appVersion).ConfigureAwait(false);
            // ParseArrayResponse already returns a CollectionResponse, so no wrapper response type
            // is needed here.
            return await ParseArrayResponse<Model.Response.Product>(response).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            if (!e.StatusCode.HasValue)
            {
                if (e.InnerException is System.Net.Sockets.SocketException socketException)
                {
                    return new CollectionResponse<Model.Response.Product>
                    {
                        ResponseStatus = ResponseStatus.Error,
                        StatusCode = (System.Net.HttpStatusCode)(-1),
                        SocketCode = socketException.SocketErrorCode
                    };
                }
                
                return new CollectionResponse<Model.Response.Product>
                {
                    ResponseStatus = ResponseStatus.Error,
                    StatusCode = (System.Net.HttpStatusCode)(-1),
                    SocketCode = System.Net.Sockets.SocketError.SocketError
                };
            }
            return new CollectionResponse<Model.Response.Product>
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = e.StatusCode.Value,
                SocketCode = System.Net.Sockets.SocketError.SocketError
            };
        }
        catch (System.Net.Sockets.SocketException socketException)
        {
            return new CollectionResponse<Model.Response.Product>
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = (System.Net.HttpStatusCode)(-1),
                SocketCode = socketException.SocketErrorCode
            };
        }
        catch (Exception)
        {
            return new CollectionResponse<Model.Response.Product>
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<CollectionResponse<Model.Response.License>> GetActiveLicenses(AuthorizedRequest parameters)
    {
        try
        {
            // Licenses are read from the license-by-user endpoint, using the same paging
            // parameters and token handling as GetProductList.
            var uri = new Uri(BackendAddress, ProductListByUserIdEndPoint);

            uri = uri.AddParameter(Limit, "100");
            uri = uri.AddParameter(Offset, "0");

            var response = await GetAsync(uri, parameters.AccessToken, appVersion).ConfigureAwait(false);
            var collection = await ParseArrayResponse<Model.Response.License>(response).ConfigureAwait(false);
            return collection;
        }
        catch (HttpRequestException e)
        {
            if (!e.StatusCode.HasValue)
            {
                if (e.InnerException is System.Net.Sockets.SocketException socketException)
                {
                    return new CollectionResponse<Model.Response.License>
                    {
                        ResponseStatus = ResponseStatus.Error,
                        StatusCode = (System.Net.HttpStatusCode)(-1),
                        SocketCode = socketException.SocketErrorCode
                    };
                }
                
                return new CollectionResponse<Model.Response.License>
                {
                    ResponseStatus = ResponseStatus.Error,
                    StatusCode = (System.Net.HttpStatusCode)(-1),
                    SocketCode = System.Net.Sockets.SocketError.SocketError
                };
            }
            return new CollectionResponse<Model.Response.License>
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = e.StatusCode.Value,
                SocketCode = System.Net.Sockets.SocketError.SocketError
            };
        }
        catch (System.Net.Sockets.SocketException socketException)
        {
            return new CollectionResponse<Model.Response.License>
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = (System.Net.HttpStatusCode)(-1),
                SocketCode = socketException.SocketErrorCode
            };
        }
        catch (Exception)
        {
            return new CollectionResponse<Model.Response.License>
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<LicenseResponse> ApplyTrial(TrialRequest parameters)
    {
        // Checked before the try block, so a null argument throws to the caller instead of
        // becoming an Error response.
        if (parameters == null)
        {
            throw new ArgumentNullException(nameof(parameters), "Parameters are null");
        }
        try
        {
            var uri = new Uri(BackendAddress, ApplyTrialLicenseEndPoint);
            // The four-argument PostAsync overload sends the request object together with its
            // access token.
            var response = await PostAsync(uri, parameters, parameters.AccessToken, appVersion).ConfigureAwait(false);
            return await ParseObjectResponse<LicenseResponse>(response).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            if (!e.StatusCode.HasValue)
            {
                if (e.InnerException is System.Net.Sockets.SocketException socketException)
                {
                    return new LicenseResponse()
                    {
                        ResponseStatus = ResponseStatus.Error,
                        StatusCode = (System.Net.HttpStatusCode)(-1),
                        SocketCode = socketException.SocketErrorCode
                    };
                }
                
                return new LicenseResponse()
                {
                    ResponseStatus = ResponseStatus.Error,
                    StatusCode = (System.Net.HttpStatusCode)(-1),
                    SocketCode = System.Net.Sockets.SocketError.SocketError
                };
            }
            return new LicenseResponse()
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = e.StatusCode.Value,
                SocketCode = System.Net.Sockets.SocketError.SocketError
            };
        }
        catch (System.Net.Sockets.SocketException socketException)
        {
            return new LicenseResponse()
            {
                ResponseStatus = ResponseStatus.Error,
                StatusCode = (System.Net.HttpStatusCode)(-1),
                SocketCode = socketException.SocketErrorCode
            };
        }
        catch (Exception)
        {
            return new LicenseResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }

    public async Task<EmptyResponse> CrashReport(CrashReportParameters parameters)
    {
        try
        {
            // Like GeoIp, this sends the assembly version instead of the appVersion field.
            var appVersion = typeof(TunnelServiceProxy).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            var uri = new Uri(BackendAddress, CrashReportEndPoint);
            // Without an access token the overload that sends no token is used, so a crash can be
            // reported before sign-in. With a token, the authorized overload is used.
            var response = parameters.AccessToken == null 
                ? await PostAsync(uri, parameters, appVersion).ConfigureAwait(false)
                : await PostAsync(uri, parameters, parameters.AccessToken, appVersion).ConfigureAwait(false);
            
            return await ParseEmptyResponse<EmptyResponse>(response).ConfigureAwait(false);
        }
        catch
        {
            return new EmptyResponse
            {
                ResponseStatus = ResponseStatus.Error,
            };
        }
    }
}
