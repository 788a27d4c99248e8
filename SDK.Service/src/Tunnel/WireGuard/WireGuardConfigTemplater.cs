/*
 * Renders a WireGuard configuration from connection info and a keypair, writes it to a file beside
 * the service assembly and returns that file's path. Build finds the assembly folder, has
 * BuildConfig fill placeholders in a fixed text template, then writes the result. The killswitch
 * flag chooses which AllowedIPs value the peer gets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SDK.Backend.Model.Response;
using SDK.Core.Tunnel;
using SDK.Service.Tunnel.Wireguard.Interop;

namespace SDK.Service.Tunnel.WireGuard
{
    internal sealed class WireGuardConfigTemplater
    {
        private const string Template =
            @"
  [Interface]
  PrivateKey = {privateKey}
  Address = {address}
  DNS = {dns}

  [Peer]
  PublicKey = {publicKey}
  AllowedIPs =  {allowedIps}
  Endpoint = {endpoint}:{port}
  PersistentKeepalive = {keepalive}";

        /// <summary>
        /// One catch-all prefix that sends all IPv4 traffic to the peer.
        /// </summary>
        private const string KillswitchAllowedIPs = "0.0.0.0/0";

        private const string DefaultAllowedIPs = "0.0.0.0/1, 128.0.0.0/1";

        internal string Build(WireGuardConnectionInfo connInfo, Keypair keys, bool killswitch)
        {
            var serviceFolder = Path.GetDirectoryName(GetType().Assembly.Location);
            
            // If no directory can be derived from the assembly location, Build throws here and no
            // file is written.
            if (serviceFolder == null)
                throw new FileNotFoundException("Cannot locate service folder.");

            var config = BuildConfig(connInfo, keys, killswitch);
            
            var configPath = Path.Combine(serviceFolder, "pribelio.conf");
            
            // WriteAllText creates or overwrites the file, so each call replaces the previous
            // config under the same name.
            File.WriteAllText(configPath, config);
            
            return configPath;
        }

        private static string BuildConfig(WireGuardConnectionInfo connInfo, Keypair keys, bool killswitch)
        {
            var dns = BuildCollection(connInfo.DNS);

            // Each Replace changes every occurrence of its placeholder using ordinal matching.
            // Numbers use invariant culture, so a port of 51820 becomes "51820" on any locale.
            return Template
                .Replace("{privateKey}", keys.Private, StringComparison.Ordinal)
                .Replace("{address}", connInfo.TunnelIPv4, StringComparison.Ordinal)
                .Replace("{dns}", dns, StringComparison.Ordinal)
                .Replace("{publicKey}", connInfo.ServerPublicKey, StringComparison.Ordinal)
                .Replace("{allowedIps}", killswitch ? KillswitchAllowedIPs : DefaultAllowedIPs, StringComparison.Ordinal)
                .Replace("{endpoint}", connInfo.ServerIPv4, StringComparison.Ordinal)
                .Replace("{port}", connInfo.ServerPort.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace("{keepalive}", connInfo.KeepAlive.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                ;
        }

        private static string BuildCollection(IList<string> collection)
        {
            var sb = new StringBuilder();
            
            foreach (var item in collection)
            {
                sb.Append(item);
                sb.Append(", ");
            }

            return sb.ToString().TrimEnd().TrimEnd(',');
        }
    }
}
