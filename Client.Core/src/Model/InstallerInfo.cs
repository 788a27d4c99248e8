using Newtonsoft.Json;

namespace Client.Core.Model {
    /// <summary>
    ///     Information about a remote installer.
    /// </summary>
    internal sealed record InstallerInfo {
        /// <summary>The current version of the remote installer.</summary>
        [JsonProperty("current_version")]
        internal string CurrentVersion { get; init; }

        /// <summary>The URL to download the installer from.</summary>
        [JsonProperty("download_url")]
        internal string DownloadUrl { get; init; }

        /// <summary>Whether to force installation of this update.</summary>
        [JsonProperty("force")]
        internal bool Force { get; init; }

        /// <summary>The hash digest of the remote installer.</summary>
        [JsonProperty("hash")]
        internal string Hash { get; init; }
    }
}
