using SDK.Backend.Attributes;

namespace SDK.Backend.Parameters;

/// <summary>
/// Credentials query: the location (Location.Id) and the project, sent as query-string values.
/// </summary>
public class CredentialsParameters : AuthorizedRequest
{
    public CredentialsParameters(string accessToken, string locationId, string projectId)
        : base(accessToken)
    {
        LocationId = locationId;
        ProjectId = projectId;
    }

    [QueryParameter("location_id")]
    public string LocationId { get; set; }

    [QueryParameter("project_id")]
    public string ProjectId { get; set; }
}
