namespace SDK.Service.Tunnel
{
    /// <summary>
    /// Represents the result of launching a VPN proxy tunnel process.
    /// </summary>
    internal sealed record VpnProcessLaunchResult
    {
        /// <summary>
        /// Indicates whether the VPN proxy tunnel process was successfully launched.
        /// </summary>
        internal bool IsSuccess { get; set; }

        /// <summary>
        /// Gets or sets the ID of the VPN proxy tunnel process.
        /// </summary>
        internal int VpnProcessId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VpnProcessLaunchResult"/> record with the specified success status and process ID.
        /// </summary>
        /// <param name="isSuccess">if set to <c>true</c>, indicates that the VPN proxy tunnel process was successfully launched.</param>
        /// <param name="processId">The ID of the VPN proxy tunnel process. This parameter is optional and defaults to 0.</param>
        internal VpnProcessLaunchResult(bool isSuccess, int processId = 0)
        {
            // Read IsSuccess before VpnProcessId, because the ID is only meaningful for a
            // successful launch.
            IsSuccess = isSuccess;
            // A result built as new VpnProcessLaunchResult(false) leaves this at the default 0, so
            // a zero ID cannot tell you on its own whether the launch failed.
            VpnProcessId = processId;
        }
    }
}
