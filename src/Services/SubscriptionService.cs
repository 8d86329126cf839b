/*
 * Downloads the subscription link the backend gives and turns its content into nodes. The content
 * may be base64 or plain text with one share link per line (read by NodeLinkParser.Parse), or full
 * xray JSON configs (a document, an array of them, or one per line), read here: the name from
 * "remarks", host, port and user id from the first outbound, the whole config as the payload.
 * Country code and city come from the node name ("DE · Frankfurt" or a flag emoji).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TorvaRo.Models;

namespace TorvaRo.Services;

public sealed class SubscriptionService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public SubscriptionService(HwidProvider hwid) => HwidProvider = hwid;

    public HwidProvider HwidProvider { get; }

    /// <summary>Скачивает ссылку подписки и разбирает её; ошибки — ApiException с понятным текстом.</summary>
    public async Task<List<VlessNode>> FetchNodesAsync(string url)
    {
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Hwid", HwidProvider.Hwid);
            request.Headers.TryAddWithoutValidation("X-Device-Name", HwidProvider.DeviceName);
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new ApiException(Loc.T("Не удалось загрузить список серверов") + $" ({(int)response.StatusCode})", (int)response.StatusCode);
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            throw new ApiException(Loc.T("Не удалось загрузить список серверов"), 0, ex);
        }
        return ParseContent(text);
    }

    /// <summary>Разбирает содержимое подписки; нечитаемые строки пропускаются.</summary>
    public static List<VlessNode> ParseContent(string text)
    {
        text = text.Trim();
        var nodes = new List<VlessNode>();
        if (text.StartsWith('{') || text.StartsWith('['))
        {
            try
            {
                var doc = JsonNode.Parse(text);
                foreach (var config in doc is JsonArray arr ? arr.OfType<JsonObject>() : new[] { (JsonObject)doc! })
                    if (FromJsonConfig(config) is { } n) nodes.Add(n);
                return Finish(nodes);
            }
            catch { /* не один документ — значит, по строке */ }
        }
        else if (!text.Contains("://") && DecodeBase64(text) is { } decoded)
            text = decoded;

        foreach (var raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            VlessNode? node = null;
            if (line.StartsWith('{'))
            {
                try { node = FromJsonConfig(JsonNode.Parse(line) as JsonObject); } catch { }
            }
            else node = NodeLinkParser.Parse(line).Node;
            if (node != null) nodes.Add(node);
        }
        return Finish(nodes);
    }

    private static List<VlessNode> Finish(List<VlessNode> nodes)
    {
        foreach (var n in nodes)
        {
            // Стабильный id (избранное и выбранный узел переживают обновление списка).
            string key = $"{n.Name}|{n.Host}|{n.Port}|{n.Uuid}";
            n.Id = "sub-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant();
            SetPlace(n);
        }
        return nodes;
    }

    private static string? DecodeBase64(string text)
    {
        try
        {
            string s = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
        catch { return null; }
    }

    /// <summary>Полный xray-конфиг: имя из remarks, адрес/порт/id из первого outbound.</summary>
    private static VlessNode? FromJsonConfig(JsonObject? config)
    {
        if (config?["outbounds"] is not JsonArray { Count: > 0 } outbounds || outbounds[0]?["settings"] is not JsonObject settings)
            return null;
        var server = settings["vnext"]?[0] ?? settings["servers"]?[0];
        string host = server?["address"]?.GetValue<string>() ?? "";
        if (host.Length == 0) return null;
        int port = server?["port"]?.GetValue<int>() ?? 443;
        string? uuid = server?["users"]?[0]?["id"]?.GetValue<string>() ?? server?["password"]?.GetValue<string>();
        string? remarks = config["remarks"]?.GetValue<string>();
        return new VlessNode
        {
            Name = string.IsNullOrWhiteSpace(remarks) ? $"{host}:{port}" : remarks.Trim(),
            Host = host,
            Port = port,
            Uuid = uuid,
            ConnectPayloadJson = config.ToJsonString(),
        };
    }

    /// <summary>Страна и город из имени: «DE · Frankfurt», «🇩🇪 Frankfurt».</summary>
    internal static void SetPlace(VlessNode node)
    {
        string name = node.Name.Trim();
        string code, rest;
        var runes = name.EnumerateRunes().Take(2).ToArray();
        if (runes.Length == 2 && runes.All(r => r.Value is >= 0x1F1E6 and <= 0x1F1FF))
        {
            code = string.Concat(runes.Select(r => (char)('A' + r.Value - 0x1F1E6)));
            rest = name[(runes[0].Utf16SequenceLength + runes[1].Utf16SequenceLength)..];
        }
        else if (name.Length >= 2 && char.IsAsciiLetter(name[0]) && char.IsAsciiLetter(name[1]) && (name.Length == 2 || !char.IsLetterOrDigit(name[2])))
        {
            code = name[..2].ToUpperInvariant();
            rest = name[2..];
        }
        else return;
        node.CountryCode = code;
        rest = rest.Trim().TrimStart('·', '-', '|', ',', ':', '—').Trim();
        node.City = rest.Length > 0 ? rest : null;
    }
}
