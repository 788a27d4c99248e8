namespace SDK.Backend.Parameters;

public class LocationsParameters : AuthorizedRequest
{
    public LocationsParameters(string accessToken, string projectId)
        : base(accessToken)
    {
        ProjectId = projectId;
    }

    public string ProjectId { get; set; }
}
