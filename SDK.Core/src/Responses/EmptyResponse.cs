namespace SDK.Core.IPC.Responses;

/// <summary>
/// An answer without content.
/// </summary>
public record EmptyResponse : Message
{
}
