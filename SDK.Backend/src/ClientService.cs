/*
 * Public entry point that checks arguments, makes sure a ClientServiceProxy exists, and hands each
 * call to that proxy. Each operation comes as an async method returning the proxy's task and as a
 * blocking twin that waits on it. The proxy is created by the two-argument constructor or by
 * Initialize, and most request methods throw until one of them has run. The proxy's request and
 * response events are re-raised through this object's own events, so subscribers keep working when
 * Initialize swaps in a new proxy.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;
using SDK.Backend.Model;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

namespace SDK.Backend;

public class ClientService : IClientService
{
    /// <summary>
    /// Raised with this service as sender each time the current proxy raises its request event.
    /// Handlers are attached here rather than to the proxy, so they stay subscribed across
    /// Initialize.
    /// </summary>
    public event EventHandler<RequestEventArgs>? OnRequest;
    public event EventHandler<ResponseEventArgs>? OnResponse;

    /// <summary>
    /// Base address handed to each proxy when it is created; SetBackendAddress replaces it.
    /// </summary>
    private Uri uri;
    /// <summary>
    /// Stays null until the constructor receives an app version or Initialize runs;
    /// CheckInitialized and GeoIpAsync test it before any request.
    /// </summary>
    private ClientServiceProxy? clientServiceProxy;

    public ClientService(string backendAddress)
    {
        uri = new Uri(backendAddress);
    }

    /// <summary>
    /// A null appVersion leaves the proxy unset, so request methods throw until Initialize is
    /// called.
    /// </summary>
    public ClientService(string backendAddress, string appVersion) : this(backendAddress)
    {
        if (appVersion != null)
        {
            clientServiceProxy = new ClientServiceProxy(uri, appVersion);
            clientServiceProxy.OnRequest += ClientServiceProxyOnRequest;
            clientServiceProxy.OnResponse += ClientServiceProxyOnResponse;
        }
    }

    /// <summary>
    /// The old proxy's handlers are detached first so a replaced proxy can no longer raise events
    /// through this instance, and each request then raises OnRequest once. Returning this allows
    /// chaining, e.g. new ClientService(address).Initialize(version).
    /// </summary>
    public ClientService Initialize(string appVersion)
    {
        if (clientServiceProxy != null)
        {
            clientServiceProxy.OnRequest -= ClientServiceProxyOnRequest;
            clientServiceProxy.OnResponse -= ClientServiceProxyOnResponse;
        }

        clientServiceProxy = new ClientServiceProxy(uri, appVersion);
        clientServiceProxy.OnRequest += ClientServiceProxyOnRequest;
        clientServiceProxy.OnResponse += ClientServiceProxyOnResponse;
        return this;
    }

    /// <summary>
    /// An existing proxy received the previous Uri object when it was built, so the new address
    /// reaches requests only after Initialize creates a proxy from it.
    /// </summary>
    public void SetBackendAddress(string backendAddress)
    {
        uri = new Uri(backendAddress);
    }

    /// <inheritdoc cref="SignInAsync" />
    public SignInResponse SignIn(SignInParameters signInParameters)
    {
        // GetAwaiter().GetResult() blocks the calling thread until the task ends and rethrows the
        // task's own exception rather than an AggregateException. The other blocking methods below
        // follow the same pattern.
        return SignInAsync(signInParameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.SignInAsync" />
    public Task<SignInResponse> SignInAsync(SignInParameters signInParameters)
    {
        // The argument check runs before the initialization check, so a null argument reports
        // ArgumentNullException even on an uninitialized service.
        Check.NotNull(signInParameters, nameof(signInParameters));
        CheckInitialized();
        return clientServiceProxy.SignIn(signInParameters);
    }

    /// <inheritdoc cref="SignUpAsync" />
    public SignInResponse SignUp(SignInParameters signInParameters)
    {
        return SignUpAsync(signInParameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.SignUpAsync" />
    public Task<SignInResponse> SignUpAsync(SignInParameters signInParameters)
    {
        // Sign-up takes the same parameter type and returns the same response type as sign-in;
        // only the proxy call differs.
        Check.NotNull(signInParameters, nameof(signInParameters));
        CheckInitialized();
        return clientServiceProxy.SignUp(signInParameters);
    }


    /// <inheritdoc cref="LocationsAsync(Parameters.LocationsParameters)" />
    public LocationsResponse Locations(LocationsParameters locationsParameters)
    {
        return LocationsAsync(locationsParameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="LocationsAsync(string,string)" />
    public LocationsResponse Locations(string accessToken, string projectId)
    {
        return LocationsAsync(accessToken, projectId).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.LocationsAsync(Parameters.LocationsParameters)" />
    public Task<LocationsResponse> LocationsAsync(LocationsParameters locationsParameters)
    {
        Check.NotNull(locationsParameters, nameof(locationsParameters));
        CheckInitialized();
        return clientServiceProxy.Locations(locationsParameters);
    }

    /// <inheritdoc cref="IClientService.LocationsAsync(string,string)" />
    public Task<LocationsResponse> LocationsAsync(string accessToken, string projectId)
    {
        // Only the token is checked; a null projectId is passed into LocationsParameters
        // unchanged.
        Check.NotNull(accessToken, nameof(accessToken));
        CheckInitialized();
        return clientServiceProxy.Locations(new LocationsParameters(accessToken, projectId));
    }


    /// <inheritdoc cref="CredentialsAsync(Parameters.CredentialsParameters)" />
    public CredentialsResponse Credentials(CredentialsParameters credentialsParameters)
    {
        return CredentialsAsync(credentialsParameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="CredentialsAsync(string,Model.Response.Location,string)" />
    public CredentialsResponse Credentials(string accessToken, Model.Response.Location location, string projectId)
    {
        return CredentialsAsync(accessToken, location, projectId).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.CredentialsAsync(Parameters.CredentialsParameters)" />
    public Task<CredentialsResponse> CredentialsAsync(CredentialsParameters credentialsParameters)
    {
        Check.NotNull(credentialsParameters, nameof(credentialsParameters));
        CheckInitialized();
        return clientServiceProxy.Credentials(credentialsParameters);
    }

    /// <inheritdoc cref="IClientService.CredentialsAsync(string,Model.Response.Location,string)" />
    public Task<CredentialsResponse> CredentialsAsync(string accessToken, Model.Response.Location location,
        string projectId)
    {
        Check.NotNull(accessToken, nameof(accessToken));
        // The location must be non-null because its Id is read on the next line; only that Id
        // reaches the request parameters.
        Check.NotNull(location, nameof(location));
        CheckInitialized();
        return clientServiceProxy.Credentials(new CredentialsParameters(accessToken, location.Id, projectId));
    }

    /// <inheritdoc cref="TokenAsync" />
    public TokenResponse Token(TokenParameters parameters)
    {
        return TokenAsync(parameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.TokenAsync" />
    public Task<TokenResponse> TokenAsync(TokenParameters parameters)
    {
        Check.NotNull(parameters, nameof(parameters));
        CheckInitialized();
        return clientServiceProxy.Token(parameters);
    }

    /// <inheritdoc cref="FeedbackAsync" />
    public HttpResponseMessage Feedback(string projectId, string installationId, string subject, string message,
        string email, string file)
    {
        // Validation is repeated here instead of calling FeedbackAsync. The file argument is not
        // checked because the proxy skips an attachment whose path is null, empty or not found.
        Check.NotNull(projectId, nameof(projectId));
        Check.NotNull(installationId, nameof(installationId));
        Check.NotNull(subject, nameof(subject));
        Check.NotNull(message, nameof(message));
        Check.NotNull(email, nameof(email));
        CheckInitialized();
        // Unlike the typed methods, this returns the raw HttpResponseMessage, and the caller is
        // responsible for disposing it.
        return clientServiceProxy.Feedback(projectId, installationId, subject, message, email, file).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.FeedbackAsync" />
    public Task<HttpResponseMessage> FeedbackAsync(string projectId, string installationId, string subject, string message, string email, string file)
    {
        Check.NotNull(projectId, nameof(projectId));
        Check.NotNull(installationId, nameof(installationId));
        Check.NotNull(subject, nameof(subject));
        Check.NotNull(message, nameof(message));
        Check.NotNull(email, nameof(email));
        CheckInitialized();
        return clientServiceProxy.Feedback(projectId, installationId, subject, message, email, file);
    }

    /// <inheritdoc cref="GetProductListAsync" />
    public CollectionResponse<Model.Response.Product> GetProductList(AuthorizedRequest parameters)
    {
        return GetProductListAsync(parameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.GetProductListAsync" />
    public Task<CollectionResponse<Model.Response.Product>> GetProductListAsync(AuthorizedRequest parameters)
    {
        Check.NotNull(parameters, nameof(parameters));
        CheckInitialized();
        return clientServiceProxy.GetProductList(parameters);
    }

    /// <inheritdoc cref="GetActiveLicensesAsync" />
    public CollectionResponse<Model.Response.License> GetActiveLicenses(AuthorizedRequest parameters)
    {
        return GetActiveLicensesAsync(parameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.GetActiveLicensesAsync" />
    public Task<CollectionResponse<Model.Response.License>> GetActiveLicensesAsync(AuthorizedRequest parameters)
    {
        Check.NotNull(parameters, nameof(parameters));
        CheckInitialized();
        return clientServiceProxy.GetActiveLicenses(parameters);
    }

    /// <inheritdoc cref="ApplyTrialAsync" />
    public LicenseResponse ApplyTrial(TrialRequest parameters)
    {
        return ApplyTrialAsync(parameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.ApplyTrialAsync" />

    public Task<LicenseResponse> ApplyTrialAsync(TrialRequest parameters)
    {
        Check.NotNull(parameters, nameof(parameters));
        CheckInitialized();
        return clientServiceProxy.ApplyTrial(parameters);
    }

    /// <inheritdoc cref="GeoIpAsync" />
    public GeoIpResponse GeoIp()
    {
        return GeoIpAsync().GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.GeoIpAsync" />
    public Task<GeoIpResponse> GeoIpAsync()
    {
        // An uninitialized service fails here with NotInitializedException, not the
        // InvalidOperationException that CheckInitialized throws. This call has no arguments to
        // validate.
        if (clientServiceProxy == null)
        {
            throw new NotInitializedException();
        }

        return clientServiceProxy.GeoIp();
    }

    /// <inheritdoc cref="CrashReportAsync" />
    public EmptyResponse CrashReport(CrashReportParameters parameters)
    {
        return CrashReportAsync(parameters).GetAwaiter().GetResult();
    }

    /// <inheritdoc cref="IClientService.CrashReportAsync" />
    public Task<EmptyResponse> CrashReportAsync(CrashReportParameters parameters)
    {
        Check.NotNull(parameters, nameof(parameters));
        CheckInitialized();
        return clientServiceProxy.CrashReport(parameters);
    }

    /// <summary>
    /// MemberNotNull tells the compiler that clientServiceProxy is non-null after a normal return,
    /// so callers can dereference it without null-forgiving operators.
    /// </summary>
    [MemberNotNull(nameof(clientServiceProxy))]
    private void CheckInitialized()
    {
        if (clientServiceProxy == null)
        {
            throw new InvalidOperationException("Client service is not initialized.");
        }
    }

    /// <summary>
    /// Re-raises with this service as sender instead of the proxy, so subscribers only ever see the
    /// public object.
    /// </summary>
    private void ClientServiceProxyOnResponse(object? sender, ResponseEventArgs e)
    {
        OnResponse?.Invoke(this, e);
    }

    private void ClientServiceProxyOnRequest(object? sender, RequestEventArgs e)
    {
        OnRequest?.Invoke(this, e);
    }
}
