using System.Net.Http;
using System.Threading.Tasks;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

namespace SDK.Backend;

/// <summary>
/// The account-server calls the app and the service make through ClientService.
/// </summary>
public interface IClientService
{
    void SetBackendAddress(string backendAddress);

    Task<SignInResponse> SignInAsync(SignInParameters signInParameters);

    Task<SignInResponse> SignUpAsync(SignInParameters signInParameters);

    Task<LocationsResponse> LocationsAsync(LocationsParameters locationsParameters);

    Task<LocationsResponse> LocationsAsync(string accessToken, string projectId);

    Task<CredentialsResponse> CredentialsAsync(CredentialsParameters credentialsParameters);

    Task<CredentialsResponse> CredentialsAsync(string accessToken, Model.Response.Location location, string projectId);

    Task<TokenResponse> TokenAsync(TokenParameters parameters);

    HttpResponseMessage Feedback(string projectId, string installationId, string subject, string message, string email, string? file);

    Task<HttpResponseMessage> FeedbackAsync(string projectId, string installationId, string subject, string message, string email, string? file);

    Task<CollectionResponse<Model.Response.Product>> GetProductListAsync(AuthorizedRequest parameters);

    Task<CollectionResponse<Model.Response.License>> GetActiveLicensesAsync(AuthorizedRequest parameters);

    Task<LicenseResponse> ApplyTrialAsync(TrialRequest parameters);

    GeoIpResponse GeoIp();

    Task<GeoIpResponse> GeoIpAsync();

    Task<EmptyResponse> CrashReportAsync(CrashReportParameters parameters);
}
