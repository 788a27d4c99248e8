/*
 * Read-only Message carrying a protocol, node addresses, a location id and a session Guid, plus a
 * killswitch flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SDK.Core.IPC.Requests.VPN;

public sealed record StartVpnRequest : Message
{
    public StartVpnRequest(Protocol protocol, Collection<string> nodeAddresses, string locationId, Guid sessionId, bool? killswitch)
    {
        Protocol = protocol;
        // Only the reference to the caller's collection is stored, so later changes to it show
        // through, and record equality compares this collection by reference.
        NodeAddresses = nodeAddresses;
        LocationId = locationId;
        SessionId = sessionId;
        // A null killswitch becomes false; the property is marked obsolete, so reading it gives a
        // warning, not an error.
        Killswitch = killswitch.GetValueOrDefault();
    }
    public Protocol Protocol { get; }
    public Collection<string> NodeAddresses { get; }
    public string LocationId { get; }
    public Guid SessionId { get; }
    [Obsolete("not supported by client side, unused value", false)]
    public bool Killswitch { get; }
}
