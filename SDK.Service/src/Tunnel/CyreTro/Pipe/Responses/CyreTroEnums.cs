namespace SDK.Service.Tunnel.CyreTro.Pipe.Responses;

internal enum CyreTroState {
    UNKNOWN = 0,
    STATE_CONNECTING = 1,
    STATE_CONNECTED = 2,
    STATE_DISCONNECTED = 3,
    STATE_AUTH_FAILED = 4,
    STATE_NODE_FAILED = 5,
    STATE_BACKEND_FAILED = 6,
    STATE_NOT_ALLOWED = 7
}


internal enum CyreTroStatus {
    /// <summary>
    /// UNKNOWN is -1, so a default or unset CyreTroStatus reads as OK, not UNKNOWN.
    /// </summary>
    UNKNOWN = -1,
    OK = 0,
    GONE = 1,
    ALREADY_CONNECTED = 2,
    NOT_CONNECTED = 3,
    CONNECT_FAILURE = 4,
    SERVICE_NOT_CONFIGURED = 5,
    INTERNAL_ERROR = 6
}
