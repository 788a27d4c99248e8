using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SDK.Backend;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using SDK.Core;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Responses;
using SDK.Core.IPC.Responses.Configuration;
using SDK.Core.Token;
using SDK.Service.Model.CrashReport;

namespace SDK.Service.Model;

/// <summary>
/// The service's session with the account backend, kept in memory only. Every backend answer
/// becomes an AuthorizationResult; a failed one carries the backend's status and socket codes and
/// leaves the session as it was. The access token is refreshed shortly before it expires.
/// </summary>
internal sealed class TokenStorage : IDisposable
{
    /// <summary>
    /// How long before the access token expires it is refreshed.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly string backendAddress;
    private readonly ILogger<TokenStorage> logger;
    private readonly Timer refreshTimer;
    private readonly object lockObject = new();

    private ClientService? clientService;
    private string? email;

    /// <summary>
    /// The service's start gives GlobalSettings.BackendAddress.
    /// </summary>
    public TokenStorage(string backendAddress, ILogger<TokenStorage> logger)
    {
        this.backendAddress = backendAddress;
        this.logger = logger;
        refreshTimer = new Timer(RefreshTimerElapsed);
    }

    public event EventHandler<SignOutEventArgs>? SignedOut;

    /// <summary>
    /// Raised after every refresh, failed or not, with its result.
    /// </summary>
    public event EventHandler<UpdateAccessTokenEventArgs>? AccessTokenUpdated;

    /// <summary>
    /// Raised when the backend could not be reached.
    /// </summary>
    public event EventHandler<SocketErrorEventArgs>? SocketErrorOccured;

    public bool IsSignedIn => AccessToken != null;

    /// <summary>
    /// Null when signed out.
    /// </summary>
    public string? AccessToken { get; private set; }

    public string? RefreshToken { get; private set; }

    /// <summary>
    /// The result that made the current session; null when signed out.
    /// </summary>
    public AuthorizationResult? Authorization { get; private set; }

    /// <summary>
    /// Called on the client's Init with its version, which the backend calls then send. Must come
    /// before any other call.
    /// </summary>
    public void Initialize(string appVersion)
    {
        clientService = new ClientService(backendAddress).Initialize(appVersion);
    }

    public async Task<AuthorizationResponse> SignInAsync(AuthRequest request)
    {
        var response = await Backend.SignInAsync(new SignInParameters(request.Email, request.AuthInfo, request.DeviceId))
            .ConfigureAwait(false);
        return Apply(response, request.Email);
    }

    /// <summary>
    /// Opens a session from a refresh token the client kept.
    /// </summary>
    public async Task<AuthorizationResponse> AuthorizeAsync(AuthorizationRequest request)
    {
        var response = await Backend.TokenAsync(new TokenParameters(request.Email, request.RefreshToken))
            .ConfigureAwait(false);
        return Apply(response, request.Email);
    }

    public async Task<AuthorizationResponse> RefreshTokenAsync()
    {
        string? sessionEmail;
        string? refreshToken;
        lock (lockObject)
        {
            sessionEmail = email;
            refreshToken = RefreshToken;
        }

        if (sessionEmail == null || refreshToken == null)
        {
            return new AuthorizationResponse { ResponseResult = ResponseResult.FAILURE };
        }

        var response = await Backend.TokenAsync(new TokenParameters(sessionEmail, refreshToken)).ConfigureAwait(false);
        var result = Apply(response, sessionEmail);
        if (result.ResponseResult != ResponseResult.SUCCESS)
        {
            logger.LogError(ErrorCodes.RefreshTokenFailed);
        }

        AccessTokenUpdated?.Invoke(this, new UpdateAccessTokenEventArgs(result.Authorization));
        return result;
    }

    /// <summary>
    /// Applies the trial licence, then refreshes so the session gets its entitlements. A refused
    /// trial leaves the session unchanged.
    /// </summary>
    public async Task<AuthorizationResponse> StartTrialAsync()
    {
        var accessToken = AccessToken;
        if (accessToken == null)
        {
            return new AuthorizationResponse { ResponseResult = ResponseResult.FAILURE };
        }

        var response = await Backend.ApplyTrialAsync(new TrialRequest(accessToken)).ConfigureAwait(false);
        if (response.ResponseStatus != ResponseStatus.Ok)
        {
            ReportSocketError(response);
            return new AuthorizationResponse { Authorization = Authorization, ResponseResult = ResponseResult.FAILURE };
        }

        return await RefreshTokenAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Ends the session and raises SignedOut, signed in or not.
    /// </summary>
    public void LogOut(AuthorizationError reason)
    {
        lock (lockObject)
        {
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
            email = null;
            AccessToken = null;
            RefreshToken = null;
            Authorization = null;
        }

        SignedOut?.Invoke(this, new SignOutEventArgs(reason));
    }

    public void Dispose()
    {
        refreshTimer.Dispose();
    }

    private ClientService Backend =>
        clientService ?? throw new NotInitializedException($"{nameof(TokenStorage)} has no app version yet: Init gives it.");

    private AuthorizationResponse Apply(SessionResponse response, string requestEmail)
    {
        var succeeded = response.ResponseStatus == ResponseStatus.Ok;
        var result = new AuthorizationResult
        {
            Email = string.IsNullOrEmpty(response.Email) ? requestEmail : response.Email,
            AccessToken = succeeded ? response.AccessToken : null,
            ExpiredAt = succeeded ? response.ExpiredAt : DateTime.MinValue,
            Entitlements = response.Entitlements
                .Select(name => Enum.TryParse(name, out Protocol protocol) ? protocol : (Protocol?)null)
                .OfType<Protocol>()
                .ToList(),
            DiscoveryAddresses = response.DiscoveryAddresses.ToList(),
            IsTrialAvailable = response.IsTrialAvailable,
            IsNewUser = response.IsNewUser,
            StatusCode = response.StatusCode,
            SocketCode = response.SocketCode,
            ErrorCode = string.IsNullOrEmpty(response.Error) ? null : response.Error,
        };

        if (!succeeded)
        {
            ReportSocketError(response);
            return new AuthorizationResponse { Authorization = result, ResponseResult = ResponseResult.FAILURE };
        }

        lock (lockObject)
        {
            email = result.Email;
            AccessToken = response.AccessToken;
            RefreshToken = response.RefreshToken;
            Authorization = result;
            ScheduleRefresh(response.ExpiredAt);
        }

        return new AuthorizationResponse { Authorization = result, ResponseResult = ResponseResult.SUCCESS };
    }

    /// <summary>
    /// A token that lives less than twice the margin is refreshed at half its remaining life. The
    /// wait is capped at a day, within what a timer takes.
    /// </summary>
    private void ScheduleRefresh(DateTime expiredAt)
    {
        var remaining = expiredAt.ToUniversalTime() - DateTime.UtcNow;
        var due = remaining > RefreshMargin * 2 ? remaining - RefreshMargin : remaining / 2;
        due = due < TimeSpan.Zero ? TimeSpan.Zero : due > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : due;
        refreshTimer.Change(due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// StatusCode -1 marks a request that got no HTTP answer.
    /// </summary>
    private void ReportSocketError(BackendResponse response)
    {
        if (response.StatusCode == (HttpStatusCode)(-1) && response.SocketCode != SocketError.Success)
        {
            SocketErrorOccured?.Invoke(this, new SocketErrorEventArgs(response.SocketCode));
        }
    }

    private async void RefreshTimerElapsed(object? state)
    {
        try
        {
            await RefreshTokenAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogError(e, ErrorCodes.RefreshTokenFailed);
        }
    }
}
