/*
 * stand-in for the VPN core host program (xray / sing-box with a TUN device).
 * Started by VpnEngine as `VpnCore run -c <config.json>`: it reads the config, checks that it is
 * JSON with outbounds, prints the line that it runs with the first outbound, and stays up until it
 * is killed. It moves no traffic. A bad config ends it with exit code 1 and a message.
 */
using System.Text.Json.Nodes;

if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("usage: VpnCore run -c <config.json>");
    return 1;
}

string protocol, host, port;
try
{
    var outbounds = JsonNode.Parse(File.ReadAllText(args[2]))?["outbounds"] as JsonArray;
    if (outbounds is not { Count: > 0 } || outbounds[0] is not JsonObject first)
        throw new InvalidDataException("no outbounds");
    var settings = first["settings"];
    var server = (settings?["vnext"] as JsonArray)?.FirstOrDefault() ?? (settings?["servers"] as JsonArray)?.FirstOrDefault();
    protocol = first["protocol"]?.ToString() ?? "?";
    host = server?["address"]?.ToString() ?? "?";
    port = server?["port"]?.ToString() ?? "?";
}
catch (Exception ex)
{
    Console.Error.WriteLine($"VpnCore stand-in: bad config {args[2]}: {ex.Message}");
    return 1;
}

Console.WriteLine($"VpnCore stand-in: running with outbound {protocol} to {host}:{port}");
Thread.Sleep(Timeout.Infinite);
return 0;
