namespace SDK.Core.IPC;

/// <summary>
/// The top object of every IPC message. TimeStamp lets the receiver drop stale requests.
/// </summary>
public abstract record RootMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime TimeStamp { get; set; } = DateTime.UtcNow;

    public abstract void Assign(string name, object? value);
}
