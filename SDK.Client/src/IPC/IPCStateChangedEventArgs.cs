/*
 * Delivers a changed inter-process channel state to event handlers.
 */
using System;

namespace SDK.Client.IPC;

public sealed class IPCStateChangedEventArgs : EventArgs
{
    #region Constructors

    public IPCStateChangedEventArgs(IPCState state)
    {
        this.State = state;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Assigned only by the constructor.
    /// </summary>
    public IPCState State { get; private set; }

    #endregion
}
