/*
 * Event data holding the new protocol and the one it replaced, both fixed at construction.
 */
using System;
using SDK.Core.IPC;

namespace Client.Core.Model
{
	public sealed class ProtocolChangedEventArgs : EventArgs
	{
		public ProtocolChangedEventArgs(Protocol protocol, Protocol oldProtocol)
		{
			Protocol = protocol;
			OldProtocol = oldProtocol;
		}

		public Protocol Protocol { get; }

		public Protocol OldProtocol { get; }
	}
}
