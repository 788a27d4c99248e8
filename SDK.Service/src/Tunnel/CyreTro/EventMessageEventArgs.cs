/*
 * Wraps a single EventMessage so it can be raised through a standard .NET event.
 */
using System;
using SDK.Service.Tunnel.CyreTro.Pipe.Responses;

namespace SDK.Service.Tunnel.CyreTro
{
    internal sealed class EventMessageEventArgs : EventArgs
    {
        public EventMessageEventArgs(EventMessage message)
        {
            Message = message;
        }

        public EventMessage Message { get; }
    }
}
