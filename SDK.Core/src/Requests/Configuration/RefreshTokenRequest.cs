/*
 * Non-sealed Message with no data of its own; Empty holds one shared instance for reuse.
 */
namespace SDK.Core.IPC.Requests.Configuration;

public record RefreshTokenRequest : Message
{
    public static RefreshTokenRequest Empty { get; } = new();
}
