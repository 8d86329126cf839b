/*
 * Measures a node's delay by the method chosen in PingSettings: the time to open a TCP connection
 * to host:port, or an ICMP echo. Gives null when the node is unreachable or 3 s pass.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TorvaRo.Models;

namespace TorvaRo.Services;

public sealed class PingService
{
    private const int TimeoutMs = 3000;
    private readonly PingSettings _settings;

    public PingService(PingSettings settings) => _settings = settings;

    /// <summary>Delay in milliseconds, or null.</summary>
    public async Task<int?> PingAsync(VlessNode node)
    {
        try
        {
            if (_settings.Method == "icmp")
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(node.Host, TimeoutMs);
                return reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
            }
            using var cts = new CancellationTokenSource(TimeoutMs);
            using var client = new TcpClient();
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(node.Host, node.Port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            return null;
        }
    }
}
