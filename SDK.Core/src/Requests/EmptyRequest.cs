namespace SDK.Core.IPC.Requests;

/// <summary>
/// A request without arguments.
/// </summary>
public record EmptyRequest : Message
{
}
