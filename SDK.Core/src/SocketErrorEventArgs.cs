using System.Net.Sockets;

namespace SDK.Core;

public class SocketErrorEventArgs : EventArgs
{
    public SocketErrorEventArgs(SocketError socketError)
    {
        SocketError = socketError;
    }

    public SocketError SocketError { get; }
}
