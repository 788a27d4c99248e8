using Newtonsoft.Json;
using SDK.Core.IPC.Responses;

namespace SDK.Core.IPC.Events;

/// <summary>
/// A message of the callback channel: exactly one of its properties is set, named after the
/// event. Null properties are left out of the JSON.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed record RootEvent : RootMessage
{
    public RootEvent()
    {
    }

    public RootEvent(string name, object value)
    {
        Assign(name, value);
    }

    public EmptyResponse? Handshake { get; set; }

    public ConnectionStateChangedEvent? ConnectionStateChangedEvent { get; set; }

    public TrafficChangedEvent? TrafficChangedEvent { get; set; }

    public ErrorOccuredEvent? ErrorOccuredEvent { get; set; }

    public UpdateAccessTokenEvent? UpdateAccessTokenEvent { get; set; }

    public SignOutEvent? SignOutEvent { get; set; }

    public InternetConnectionErrorEvent? InternetConnectionErrorEvent { get; set; }

    public CrashReportEvent? CrashReportEvent { get; set; }

    public override void Assign(string name, object? value)
    {
        switch (name)
        {
            case nameof(Handshake):
                Handshake = (EmptyResponse?)value;
                break;
            case nameof(ConnectionStateChangedEvent):
                ConnectionStateChangedEvent = (ConnectionStateChangedEvent?)value;
                break;
            case nameof(TrafficChangedEvent):
                TrafficChangedEvent = (TrafficChangedEvent?)value;
                break;
            case nameof(ErrorOccuredEvent):
                ErrorOccuredEvent = (ErrorOccuredEvent?)value;
                break;
            case nameof(UpdateAccessTokenEvent):
                UpdateAccessTokenEvent = (UpdateAccessTokenEvent?)value;
                break;
            case nameof(SignOutEvent):
                SignOutEvent = (SignOutEvent?)value;
                break;
            case nameof(InternetConnectionErrorEvent):
                InternetConnectionErrorEvent = (InternetConnectionErrorEvent?)value;
                break;
            case nameof(CrashReportEvent):
                CrashReportEvent = (CrashReportEvent?)value;
                break;
            default:
                throw new ArgumentException("Unknown event name " + name, nameof(name));
        }
    }
}
