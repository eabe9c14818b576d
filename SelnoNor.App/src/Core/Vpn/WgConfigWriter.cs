/*
 * Turns a server config and the device private key into WireGuard .conf text with one Interface
 * and one Peer section, routing all IPv4 traffic to the peer. The DNS line appears only for a
 * non-empty list; WgUapiClient later reads back only the key, port, endpoint, keepalive and
 * allowed-IP lines.
 */
using System.Text;
using SelnoNor.App.Core.Network;

namespace SelnoNor.App.Core.Vpn;

public static class WgConfigWriter
{
    public static string Build(WgClientConfigDto config, string privateKey, string publicKey)
    {
        var builder = new StringBuilder();
        builder.AppendLine("[Interface]");
        builder.AppendLine($"PrivateKey = {privateKey}");
        builder.AppendLine($"Address = {config.ClientIp}");
        if (config.Dns is { Count: > 0 })
        {
            builder.AppendLine($"DNS = {string.Join(", ", config.Dns)}");
        }
        builder.AppendLine("ListenPort = 0");
        builder.AppendLine($"MTU = {config.Mtu}");
        builder.AppendLine();
        builder.AppendLine("[Peer]");
        builder.AppendLine($"PublicKey = {config.ServerPublicKey}");
        builder.AppendLine($"Endpoint = {config.ServerEndpoint}:{config.EndpointPort}");
        builder.AppendLine($"PersistentKeepalive = {config.Keepalive}");
        builder.AppendLine("AllowedIPs = 0.0.0.0/0");
        return builder.ToString();
    }
}
