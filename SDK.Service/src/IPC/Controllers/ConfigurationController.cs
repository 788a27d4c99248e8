using SDK.Core.IPC;
using SDK.Core.IPC.Attributes;
using SDK.Core.IPC.Requests;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Responses;
using SDK.Core.IPC.Responses.Configuration;
using SDK.Core.IPC.Responses.Model;
using SDK.Service.Configuration;
using SDK.Service.Model;

namespace SDK.Service.IPC.Controllers;

/// <summary>
/// The client's link and session commands.
/// </summary>
[Controller("Configuration")]
internal sealed class ConfigurationController : IController
{
    private readonly TokenStorage tokenStorage;
    private readonly ClientConfiguration clientConfiguration;
    private readonly TunnelNotificationProxy tunnelNotificationProxy;

    public ConfigurationController(TokenStorage tokenStorage, ClientConfiguration clientConfiguration, TunnelNotificationProxy tunnelNotificationProxy)
    {
        this.tokenStorage = tokenStorage;
        this.clientConfiguration = clientConfiguration;
        this.tunnelNotificationProxy = tunnelNotificationProxy;
    }

    public ITopLevelMessage CreateMessage() => new ConfigurationMessage();

    [Method("Handshake")]
    public MethodResponse Handshake(EmptyRequest request) => new(ResponseResult.SUCCESS, string.Empty);

    /// <summary>
    /// Keeps what the client says of itself and answers the current session, or null. The tunnel
    /// state is raised again, so a client that has just connected learns it on the callback channel.
    /// </summary>
    [Method("Init")]
    public AuthorizationResult? Init(InitRequest request)
    {
        clientConfiguration.ProcessId = request.ProcessId;
        clientConfiguration.WireGuardBinPath = request.WireGuardBinPath;
        clientConfiguration.CyreTroBinPath = request.CyreTroBinPath;
        clientConfiguration.AppVersion = request.AppVersion;
        clientConfiguration.InstallationId = request.InstallationUID;
        tokenStorage.Initialize(request.AppVersion);
        tunnelNotificationProxy.RaiseCurrentState();
        return tokenStorage.Authorization;
    }

    [Method("Authorize")]
    public Task<AuthorizationResponse> Authorize(AuthorizationRequest request) => tokenStorage.AuthorizeAsync(request);

    [Method("SignIn")]
    public Task<AuthorizationResponse> SignIn(AuthRequest request) => tokenStorage.SignInAsync(request);

    [Method("SignOut")]
    public EmptyResponse SignOut(EmptyRequest request)
    {
        tokenStorage.LogOut(AuthorizationError.None);
        return new EmptyResponse();
    }

    [Method("RefreshToken")]
    public Task<AuthorizationResponse> RefreshToken(RefreshTokenRequest request) => tokenStorage.RefreshTokenAsync();

    [Method("StartTrial")]
    public Task<AuthorizationResponse> StartTrial(EmptyRequest request) => tokenStorage.StartTrialAsync();

    private sealed class ConfigurationMessage : ITopLevelMessage
    {
        public MethodResponse? Handshake { get; set; }

        public AuthorizationResult? Init { get; set; }

        public AuthorizationResponse? Authorize { get; set; }

        public AuthorizationResponse? SignIn { get; set; }

        public EmptyResponse? SignOut { get; set; }

        public AuthorizationResponse? RefreshToken { get; set; }

        public AuthorizationResponse? StartTrial { get; set; }

        public void Assign(string name, object value)
        {
            switch (name)
            {
                case nameof(Handshake): Handshake = (MethodResponse)value; break;
                case nameof(Init): Init = (AuthorizationResult?)value; break;
                case nameof(Authorize): Authorize = (AuthorizationResponse)value; break;
                case nameof(SignIn): SignIn = (AuthorizationResponse)value; break;
                case nameof(SignOut): SignOut = (EmptyResponse)value; break;
                case nameof(RefreshToken): RefreshToken = (AuthorizationResponse)value; break;
                case nameof(StartTrial): StartTrial = (AuthorizationResponse)value; break;
            }
        }
    }
}
