namespace SDK.Core.IPC;

/// <summary>
/// A controller's message: one property per method result.
/// </summary>
public interface ITopLevelMessage
{
    void Assign(string name, object value);
}
