/*
 * Keeps the chosen ping method (TCP connect time or ICMP echo) in ping.json of the app data
 * folder; one instance is shared by the connect screen, the ping service and the settings.
 */
using System.Text.Json.Nodes;

namespace TorvaRo.Services;

public sealed class PingSettings
{
    public static readonly (string Id, string Label)[] Methods =
    [
        ("tcp", "TCP-соединение"),
        ("icmp", "ICMP-пинг"),
    ];

    private static string FilePath => SecretFile.PathFor("ping.json");
    private string _method = "tcp";

    public PingSettings()
    {
        try
        {
            if (SecretFile.Read(FilePath) is { } text && (string?)JsonNode.Parse(text)?["method"] is { } m
                && Methods.Any(x => x.Id == m))
                _method = m;
        }
        catch { }
    }

    public event Action? Changed;

    public string Method
    {
        get => _method;
        set
        {
            if (value == _method || !Methods.Any(x => x.Id == value)) return;
            _method = value;
            SecretFile.Write(FilePath, new JsonObject { ["method"] = value }.ToJsonString());
            Changed?.Invoke();
        }
    }
}
