namespace Client.Core.ViewModel.StateMachine;

/// <summary>
/// State of the VPN machine. Initialized means "ready, may connect" and Connected "may
/// disconnect"; every other value is a step in progress.
/// </summary>
public enum VpnState
{
    NotInitialized = 0,
    Initializing,
    Initialized,
    Connecting,
    Connected,
    Disconnecting
}
