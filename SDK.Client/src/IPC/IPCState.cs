/*
 * Inter-process channel link states; None is the default zero value.
 */
namespace SDK.Client.IPC;

public enum IPCState
{
    None,

    Down,

    Up
}
