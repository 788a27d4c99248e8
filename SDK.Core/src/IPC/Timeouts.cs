namespace SDK.Core.IPC;

internal static class Timeouts
{
    /// <summary>
    /// A token that is cancelled with the given one or after timeout milliseconds (-1 = never).
    /// </summary>
    internal static CancellationTokenSource Linked(int timeout, CancellationToken token)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeout >= 0)
            cts.CancelAfter(timeout);
        return cts;
    }
}
