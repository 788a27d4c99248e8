/*
 * Wraps an access-token update event's authorization result for event handlers.
 */
using System;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Responses;

namespace SDK.Client.Events;

public sealed class UpdateAccessTokenEventArgs : EventArgs
{
    public UpdateAccessTokenEventArgs()
    {
    }

    public UpdateAccessTokenEventArgs(UpdateAccessTokenEvent eventArgs)
    {
        // A null event leaves Authorization null, as the parameterless constructor does.
        this.Authorization = eventArgs?.AuthorizationResult;
    }

    public AuthorizationResult? Authorization { get; }
}
