using System.IO;
using Newtonsoft.Json.Linq;

namespace Client.Core.Model
{
    public static class Quirks
    {
        public static int? AuthorizationHttpCode { get; set; }
        public static bool TestNoLocationsErrorReport { get; set; }
        public static bool ForceInstallUpdate { get; set; }
        public static bool ThreeTimeReconnect { get; set; }

        /// <summary>
        /// A missing file leaves every switch at its current value; only a file that fails to parse
        /// or convert resets them.
        /// </summary>
        public static void Load(string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                var obj = JObject.Parse(File.ReadAllText(path));
                // A missing key or explicit null gives false; a value that cannot convert to bool
                // throws and resets all switches.
                TestNoLocationsErrorReport = obj[nameof(TestNoLocationsErrorReport)]?.Type != JTokenType.Null 
                                             && (obj[nameof(TestNoLocationsErrorReport)]?.Value<bool>() ?? false);
                ForceInstallUpdate = obj[nameof(ForceInstallUpdate)]?.Type != JTokenType.Null 
                                     && (obj[nameof(ForceInstallUpdate)]?.Value<bool>() ?? false);
                // A missing key or explicit null leaves the code unset, so the server status is
                // kept.
                AuthorizationHttpCode = obj[nameof(AuthorizationHttpCode)]?.Type != JTokenType.Null
                                     ? obj[nameof(AuthorizationHttpCode)]?.Value<int>() : null;
                ThreeTimeReconnect = obj[nameof(ThreeTimeReconnect)]?.Type != JTokenType.Null
                                     && (obj[nameof(ThreeTimeReconnect)]?.Value<bool>() ?? false);
            }
            catch
            {
                TestNoLocationsErrorReport = false;
                ForceInstallUpdate = false;
                AuthorizationHttpCode = null;
                ThreeTimeReconnect = false;
            }
        }
    }
}
