using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SDK.Backend;
using SDK.Client;
using SDK.Core;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Responses;
using SDK.Core.IPC.Responses.Configuration;
using SDK.Core.IPC.Responses.Model;
using SDK.Core.Token;

#nullable enable

namespace Client.Core.Model
{
    /// <summary>
    /// Tokens are held only as DPAPI-protected bytes for the current user, with the installation
    /// UUID as extra entropy.
    /// </summary>
    internal sealed class TokenStorage : IDisposable
    {
        public event EventHandler<SocketErrorEventArgs>? SocketErrorOccured;
        public event EventHandler? TokenExpired;
        public event EventHandler? SubscriptionExpired;
        public event EventHandler? SignedIn;
        public event EventHandler? SignedOut;
        public event EventHandler? EntitelementsChanged;

        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
        public ObservableCollection<Protocol> Entitelements { get; } = new();

        /// <summary>
        /// All four conditions must hold: an OK status, a token that has not expired, and at least
        /// one entitlement.
        /// </summary>
        public bool IsValidUserSignedIn
        {
            get
            {
                lock (lockObject)
                    return StatusCode == HttpStatusCode.OK && accessToken != null && !IsExpired && IsSubscribed();
            }
        }

        public bool IsValidAccessToken
        {
            get
            {
                lock (lockObject)
                    return accessToken != null && !IsExpired;
            }
        }

        /// <summary>
        /// Each read decrypts again, so callers get a new plaintext string every time.
        /// </summary>
        public string? AccessToken
        {
            get
            {
                lock (lockObject)
                    return accessToken == null ? null :
                        Encoding.UTF8.GetString(ProtectedData.Unprotect(accessToken,
                            Settings.InstallationUUID.ToByteArray(), DataProtectionScope.CurrentUser));
            }

            private set
            {
                lock (lockObject)
                    if (value == null)
                        accessToken = null;
                    else
                        accessToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(value),
                            Settings.InstallationUUID.ToByteArray(), DataProtectionScope.CurrentUser);
            }
        }

        public string? RefreshToken
        {
            get
            {
                lock (lockObject)
                    return refreshToken == null ? null :
                        Encoding.UTF8.GetString(ProtectedData.Unprotect(refreshToken,
                            Settings.InstallationUUID.ToByteArray(), DataProtectionScope.CurrentUser));
            }

            private set
            {
                lock (lockObject)
                    if (value == null)
                        refreshToken = null;
                    else
                        refreshToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(value),
                            Settings.InstallationUUID.ToByteArray(), DataProtectionScope.CurrentUser);
            }
        }

        public DateTime AccessTokenExpiredAt { get; private set; }

        /// <summary>
        /// False when there is no token, even though the expiry time is then MinValue.
        /// </summary>
        public bool IsExpired => accessToken != null && DateTime.UtcNow >= AccessTokenExpiredAt;
        public SocketError SocketCode { get; private set; }

        public IReadOnlyList<string>? DiscoveryAddresses
        {
            get { return discoveryAddresses; }
            // With no addresses, or an empty list, the backend falls back to the global default
            // address.
            private set
            {
                discoveryAddresses = value;
                backendService.SetBackendAddress(discoveryAddresses?.FirstOrDefault() ?? GlobalSettings.BackendAddress);
            }
        }

        public bool IsTrialAvailable { get; private set; }
        public bool IsNewUser { get; private set; }
        public string? Email { get; private set; }
        public bool IsSignedIn => (accessToken != null);
        public string? Error { get; private set; }

        private readonly IClientService backendService;
        private IVpnClient? client;
        private byte[]? accessToken;
        private byte[]? refreshToken;
        private IReadOnlyList<string>? discoveryAddresses;

        private readonly object lockObject = new();

        public TokenStorage(IClientService backendService)
        {
            this.backendService = backendService;
        }

        public void Initialize(IVpnClient client, AuthorizationResult? authorization)
        {
            this.client = client;

            if (authorization != null)
            {
                Email = authorization.Email;
                RefreshAccessToken(authorization);
            }

            this.client.AccessTokenUpdated += AccessTokenUpdated;
            this.client.InternetConnectionErrorOccured += InternetConnectionErrorOccured;
            this.client.SignedOut += Signedout;
        }

        /// <summary>
        /// WireGuard always reports as not subscribed, whatever the entitlements hold.
        /// </summary>
        public bool IsSubscribed(Protocol protocol)
        {
            return protocol switch
            {
                Protocol.WireGuard => false,
                _ => Entitelements?.Contains(protocol) ?? false
            };
        }

        public bool IsSubscribed()
        {
            return Entitelements?.Any() ?? false;
        }

        /// <summary>
        /// A different email with a token clears the old session first. A missing token signs out
        /// only if the email is empty or differs.
        /// </summary>
        public void Authorize(string email, string? refreshToken)
        {
            if (client == null)
                throw new NotInitializedException();

            if (refreshToken != null)
            {
                if (Email != null && Email != email)
                    Clear();

                var response = client.Authorize(new AuthorizationRequest(email, refreshToken));

                // Only 401 and 403 count as rejection. Other error codes still store the token and
                // go through the status handling in RefreshAccessToken.
                if (response.Authorization != null && response.Authorization.StatusCode is not HttpStatusCode.Unauthorized and not HttpStatusCode.Forbidden)
                {
                    RefreshToken = refreshToken;
                    RefreshAccessToken(response.Authorization);
                }
                else
                {
                    LogOut();
                }
            }
            else if (string.IsNullOrEmpty(email) || Email != email)
                LogOut();
        }

        public void LogOut()
        {
            if (client == null)
                throw new NotInitializedException();

            // Taken before Clear, because after it the user would never count as validly signed in
            // and SignedOut would not fire.
            bool isValidSignedIn = IsValidUserSignedIn;
            client.SignOut();
            Clear();

            if (isValidSignedIn)
                SignedOut?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Unlike LogOut, keeps the entitlements and the refresh token and raises no events.
        /// </summary>
        public void Reset()
        {
            if (client == null)
                throw new NotInitializedException();

            client.SignOut();
            Email = null;
            DiscoveryAddresses = null;
            AccessToken = null;
            AccessTokenExpiredAt = DateTime.MinValue;

            StatusCode = HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Retries once on Fail. The result is applied only if the token is still invalid, since
        /// AccessTokenUpdated may already have refreshed it.
        /// </summary>
        public async Task RefreshAccessToken()
        {
            if (client == null)
                throw new NotInitializedException();

            AuthorizationResponse response = await client.RefreshTokenAsync().ConfigureAwait(false);

            if (!IsValidAccessToken)
            {
                if (response.ResponseResult == ResponseResult.FAILURE)
                    response = await client.RefreshTokenAsync().ConfigureAwait(false);

                if (!IsValidAccessToken)
                {
                    if (response.ResponseResult == ResponseResult.SUCCESS && response.Authorization != null)
                        RefreshAccessToken(response.Authorization);
                    else
                        LogOut();
                }
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.AccessTokenUpdated -= AccessTokenUpdated;
                client.InternetConnectionErrorOccured -= InternetConnectionErrorOccured;
                client.SignedOut -= Signedout;

                client = null;
            }
        }

        /// <summary>
        /// Picks the highest enum value among the entitlements, or Elliptics when there are none.
        /// </summary>
        public Protocol GetBestProtocol()
        {
            return Entitelements?.Any() ?? false
                ? Entitelements.OrderByDescending(p => p).First()
                : Protocol.Elliptics;
        }

        public void StartTrial()
        {
            if (client == null)
                throw new NotInitializedException();

            RefreshAccessToken(client.StartTrial().Authorization);
        }

        /// <summary>
        /// A null result means the authorization is gone. Subscribers see SubscriptionExpired first
        /// if there were entitlements, then the session is logged out.
        /// </summary>
        private void RefreshAccessToken(AuthorizationResult? result)
        {
            if (result == null)
            {
                if (Entitelements.Any())
                    SubscriptionExpired?.Invoke(this, System.EventArgs.Empty);
                LogOut();
                return;
            }

            StatusCode = result.StatusCode;
            SocketCode = result.SocketCode;
            DiscoveryAddresses = result.DiscoveryAddresses;
            IsTrialAvailable = result.IsTrialAvailable;
            IsNewUser = result.IsNewUser;

            // The quirk overrides only a successful status, so tests can simulate an auth failure.
            if (StatusCode != HttpStatusCode.OK)
                Error = result.ErrorCode;
            else if (Quirks.AuthorizationHttpCode != null)
                StatusCode = (HttpStatusCode)Quirks.AuthorizationHttpCode;

            // Taken before the sync, so a subscription that drops to no entitlements can be
            // detected below.
            var isEntelementsExist = Entitelements.Any();
            Email = result.Email;
            AccessToken = result.AccessToken;
            AccessTokenExpiredAt = result.ExpiredAt;

            // The settings page binds the collection and takes this lock to read it; the load and
            // callback threads take it here, so one sync runs at a time from snapshot to change.
            lock (Entitelements)
            {
                // The snapshot keeps the lazy Where queries from enumerating the collection while
                // it is being changed.
                var entitlements = Entitelements.ToList();

                var entitlementsToRemove = entitlements.Where(p => !result.Entitlements.Contains(p));
                var entitlementsToAdd = result.Entitlements.Where(p => !entitlements.Contains(p));

                foreach (var p in entitlementsToRemove)
                    Entitelements.Remove(p);

                foreach (var p in entitlementsToAdd)
                    Entitelements.Add(p);
            }

            EntitelementsChanged?.Invoke(this, System.EventArgs.Empty);

            if (StatusCode == HttpStatusCode.OK)
            {
                if (isEntelementsExist && !Entitelements.Any())
                    SubscriptionExpired?.Invoke(this, System.EventArgs.Empty);
            }
            else if (SocketCode == SocketError.Success)
            {
                // 500 and 502 keep the session unless the token has also expired. Any other HTTP
                // error logs out.
                if (StatusCode is not (HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway) || IsExpired)
                    LogOut();
            }
            else
                SocketErrorOccured?.Invoke(this, new SocketErrorEventArgs(SocketCode));

            // Checked last because LogOut above may have cleared the token.
            if (IsSignedIn)
                SignedIn?.Invoke(this, System.EventArgs.Empty);
        }

        private void Clear()
        {
            Email = null;
            AccessToken = null;
            DiscoveryAddresses = null;
            AccessTokenExpiredAt = DateTime.MinValue;
            StatusCode = HttpStatusCode.Unauthorized;
            lock (Entitelements)
                Entitelements.Clear();
            Error = null;
            // Raised on every Clear, including a sign-out the user asked for.
            TokenExpired?.Invoke(this, new System.EventArgs());
        }

        /// <summary>
        /// Reacts only while signed in, so a repeated sign-out from the client does nothing.
        /// </summary>
        private void Signedout(object? sender, SignOutEventArgs e)
        {
            if (IsSignedIn)
            {
                LogOut();
                SignedOut?.Invoke(this, System.EventArgs.Empty);
            }
        }

        private void InternetConnectionErrorOccured(object? sender, SocketErrorEventArgs e)
        {
            SocketErrorOccured?.Invoke(this, e);
        }

        private void AccessTokenUpdated(object? sender, SDK.Client.Events.UpdateAccessTokenEventArgs e)
        {
            RefreshAccessToken(e.Authorization);
        }
    }
}
