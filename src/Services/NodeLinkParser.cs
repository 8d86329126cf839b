/*
 * Turns a pasted share link into a stored node. Parse trims the input, splits off the scheme and
 * the '#' remark, and hands the rest to a per-scheme parser. That parser returns a proxy outbound
 * object plus host, port and, for vless and vmess, the user id. Parse then wraps that outbound in
 * a full connection config with a direct fallback outbound and serializes it into the node. Parse
 * catches any exception from a per-scheme parser, including their own FormatExceptions, and
 * replaces it with one generic localized message, so their exception texts never reach the user.
 */
using System.Text.Json.Nodes;
using TorvaRo.Models;

namespace TorvaRo.Services;

/// <summary>Convert a share link (vless://, vmess://, trojan://, ss://) into the node
/// record the app stores.</summary>
public static class NodeLinkParser
{
    /// <summary>Returns a node built from <paramref name="input"/>, or the reason why the
    /// link could not be read.</summary>
    public static (VlessNode? Node, string? Error) Parse(string input)
    {
        string link = input.Trim();
        // Whitespace-only input yields neither a node nor an error, so callers can treat it as
        // nothing entered rather than as a failure.
        if (link.Length == 0) return (null, null);
        // Text starting with a brace is not parsed here; the bare marker "json" comes back as the
        // error instead of a localized message.
        if (link.StartsWith("{")) return (null, "json");

        int schemeEnd = link.IndexOf("://", StringComparison.Ordinal);
        // A schemeEnd of 0 means the text starts with "://", so an empty scheme is rejected along
        // with a missing separator.
        if (schemeEnd <= 0) return (null, Loc.T("Не похоже на ссылку узла — поддерживаются vless://, vmess://, trojan:// и ss://"));

        string scheme = link[..schemeEnd].ToLowerInvariant();
        string rest = link[(schemeEnd + 3)..];

        string? remark = null;
        // The remark is split at the first '#' before any scheme parsing, so the per-scheme
        // parsers never see it; e.g. "...:443#My%20node" gives remark "My node".
        int hash = rest.IndexOf('#');
        if (hash >= 0)
        {
            remark = Uri.UnescapeDataString(rest[(hash + 1)..]).Trim();
            rest = rest[..hash];
        }

        JsonObject outbound;
        string host;
        int port;
        string? uuid = null;
        try
        {
            switch (scheme)
            {
                case "vless":
                case "trojan":
                    (outbound, host, port, uuid) = ParseVlessLike(scheme, rest);
                    break;
                case "vmess":
                    (outbound, host, port, uuid) = ParseVmess(rest);
                    break;
                case "ss":
                    (outbound, host, port) = ParseShadowsocks(rest);
                    break;
                default:
                    return (null, Loc.T("Неизвестный протокол — поддерживаются vless://, vmess://, trojan:// и ss://"));
            }
        }
        catch
        {
            // Covers malformed escapes, out-of-range substrings, invalid JSON and the parsers' own
            // FormatExceptions alike.
            return (null, Loc.T("Не удалось разобрать ссылку — проверьте, что она скопирована целиком"));
        }

        // Reached only after a parser succeeded; an empty host, as from "id@:443", still fails
        // here.
        if (string.IsNullOrWhiteSpace(host)) return (null, Loc.T("В ссылке нет адреса сервера"));

        // Without a remark the name falls back to host and port, e.g. "example.org:443".
        string name = string.IsNullOrWhiteSpace(remark) ? $"{host}:{port}" : remark;
        // The proxy outbound comes first in the array, ahead of the direct "freedom" outbound;
        // inbounds and routing rules start empty.
        var config = new JsonObject
        {
            ["remarks"] = name,
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(),
            ["outbounds"] = new JsonArray(
                outbound,
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom", ["settings"] = new JsonObject() }),
            ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = new JsonArray() }
        };

        // Id is "custom-" plus the first 8 hex characters of a new GUID; it is not checked against
        // existing ids here.
        var node = new VlessNode
        {
            Id = "custom-" + Guid.NewGuid().ToString("N")[..8],
            Name = name,
            Host = host,
            Port = port,
            ConnectPayloadJson = config.ToJsonString(),
            Uuid = uuid,
        };
        return (node, null);
    }

    // userinfo@host:port?query
    private static (JsonObject Outbound, string Host, int Port, string? Uuid)
        ParseVlessLike(string scheme, string rest)
    {
        // The last '@' separates the secret from host:port, so an '@' inside the secret stays part
        // of it.
        int at = rest.LastIndexOf('@');
        if (at < 0) throw new FormatException("нет @");
        string secret = Uri.UnescapeDataString(rest[..at]);
        rest = rest[(at + 1)..];

        int questionMark = rest.IndexOf('?');
        string hostPort = (questionMark >= 0 ? rest[..questionMark] : rest).TrimEnd('/');
        // query keeps its leading '?', which ParseQuery strips.
        string query = questionMark >= 0 ? rest[questionMark..] : "";
        var parameters = ParseQuery(query);

        // Splitting at the last colon lets bracketed IPv6 work: "[2001:db8::1]:8443" gives host
        // "2001:db8::1" and port 8443.
        int colon = hostPort.LastIndexOf(':');
        if (colon < 0) throw new FormatException("нет порта");
        string host = hostPort[..colon].StartsWith('[')
            ? hostPort[1..hostPort.IndexOf(']')]
            : hostPort[..colon];
        // A missing or non-numeric port falls back to 443 rather than failing.
        int port = int.TryParse(hostPort[(colon + 1)..], out int p) ? p : 443;

        string? sni = parameters.TryGetValue("sni", out var s) ? s : null;
        string? fingerprint = parameters.TryGetValue("fp", out var f) ? f : null;
        // An absent or empty type means tcp, which adds no transport block below.
        string network = parameters.TryGetValue("type", out var n) && n.Length > 0 ? n : "tcp";
        // An explicit security value wins; otherwise a pbk parameter implies reality and its
        // absence means none, so security=tls with a pbk stays tls.
        string security = parameters.TryGetValue("security", out var sec) && sec.Length > 0
            ? sec
            : parameters.ContainsKey("pbk") ? "reality" : "none";

        var stream = new JsonObject { ["network"] = network };
        // Only ws, grpc, xhttp and http add a transport block; any other network name leaves the
        // stream object without one.
        if (network == "ws")
        {
            var ws = new JsonObject();
            if (parameters.TryGetValue("path", out var wsPath) && wsPath.Length > 0) ws["path"] = wsPath;
            if (parameters.TryGetValue("host", out var wsHost) && wsHost.Length > 0)
                ws["headers"] = new JsonObject { ["Host"] = wsHost };
            stream["wsSettings"] = ws;
        }
        else if (network == "grpc")
        {
            var grpc = new JsonObject();
            if (parameters.TryGetValue("serviceName", out var serviceName) && serviceName.Length > 0)
                grpc["serviceName"] = serviceName;
            stream["grpcSettings"] = grpc;
        }
        else if (network == "xhttp")
        {
            var xh = new JsonObject();
            if (parameters.TryGetValue("path", out var xhPath) && xhPath.Length > 0) xh["path"] = xhPath;
            if (parameters.TryGetValue("host", out var xhHost) && xhHost.Length > 0) xh["host"] = xhHost;
            stream["xhttpSettings"] = xh;
        }
        else if (network == "http")
        {
            var h2 = new JsonObject();
            if (parameters.TryGetValue("path", out var h2Path) && h2Path.Length > 0) h2["path"] = h2Path;
            // Here host becomes a one-element array, unlike ws where it is a Host header and xhttp
            // where it is a plain string.
            if (parameters.TryGetValue("host", out var h2Host) && h2Host.Length > 0)
                h2["host"] = new JsonArray(h2Host);
            stream["httpSettings"] = h2;
        }

        if (security == "reality")
        {
            var reality = new JsonObject();
            if (sni is not null) reality["serverName"] = sni;
            // Reality always gets a fingerprint, "chrome" when fp is absent or empty, while tls
            // below sets one only if fp is given.
            reality["fingerprint"] = string.IsNullOrEmpty(fingerprint) ? "chrome" : fingerprint;
            if (parameters.TryGetValue("pbk", out var pbk)) reality["publicKey"] = pbk;
            if (parameters.TryGetValue("sid", out var sid)) reality["shortId"] = sid;
            // spiderX defaults to "/" when spx is absent; pbk and sid are copied even when empty.
            reality["spiderX"] = parameters.TryGetValue("spx", out var spx) ? spx : "/";
            stream["security"] = "reality";
            stream["realitySettings"] = reality;
        }
        else if (security == "tls")
        {
            var tls = new JsonObject();
            if (sni is not null) tls["serverName"] = sni;
            if (!string.IsNullOrEmpty(fingerprint)) tls["fingerprint"] = fingerprint;
            // alpn is split on commas, trimmed and stripped of empty entries: "h2, http/1.1,"
            // becomes ["h2","http/1.1"].
            if (parameters.TryGetValue("alpn", out var alpn) && alpn.Length > 0)
                tls["alpn"] = new JsonArray(alpn.Split(',').Select(a => (JsonNode)a.Trim())
                    .Where(a => ((string?)a)!.Length > 0).ToArray());
            stream["security"] = "tls";
            stream["tlsSettings"] = tls;
        }

        string? uuid = null;
        JsonObject outbound;
        // For vless the secret is the user id and is also returned as Uuid; for trojan it becomes
        // the password and Uuid stays null.
        if (scheme == "vless")
        {
            uuid = secret;
            var user = new JsonObject { ["id"] = secret, ["encryption"] = "none" };
            if (parameters.TryGetValue("flow", out var flow) && flow.Length > 0) user["flow"] = flow;
            outbound = new JsonObject
            {
                ["protocol"] = "vless",
                ["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(new JsonObject
                    {
                        ["address"] = host,
                        ["port"] = port,
                        ["users"] = new JsonArray(user)
                    })
                }
            };
        }
        else
        {
            outbound = new JsonObject
            {
                ["protocol"] = "trojan",
                ["settings"] = new JsonObject
                {
                    ["servers"] = new JsonArray(new JsonObject
                    {
                        ["address"] = host,
                        ["port"] = port,
                        ["password"] = secret
                    })
                }
            };
        }
        // Stream settings, with at least the network name, are attached for both protocols.
        outbound["streamSettings"] = stream;

        return (outbound, host, port, uuid);
    }

    // base64 of a JSON object
    private static (JsonObject Outbound, string Host, int Port, string? Uuid) ParseVmess(string rest)
    {
        string? decoded = DecodeBase64(rest);
        if (decoded is null) throw new FormatException("не base64");
        var json = JsonNode.Parse(decoded)?.AsObject() ?? throw new FormatException("не JSON");

        string host = Text(json["add"]) ?? throw new FormatException("нет адреса");
        // Text accepts the port as a JSON string or number, "443" or 443; anything unparseable
        // becomes 443.
        int port = int.TryParse(Text(json["port"]), out int p) ? p : 443;
        string id = Text(json["id"]) ?? throw new FormatException("нет id");
        string network = Text(json["net"]) is { Length: > 0 } n ? n : "tcp";
        // Only the exact value "tls" enables TLS; any other value leaves the stream without
        // security settings.
        string tls = Text(json["tls"]) == "tls" ? "tls" : "none";
        string? sni = Text(json["sni"]);
        // An empty sni falls back to the host field, which ws also uses as its Host header.
        if (string.IsNullOrEmpty(sni)) sni = Text(json["host"]);
        string? fingerprint = Text(json["fp"]);

        var stream = new JsonObject { ["network"] = network };
        if (network == "ws")
        {
            var ws = new JsonObject();
            if (Text(json["path"]) is { Length: > 0 } wsPath) ws["path"] = wsPath;
            if (Text(json["host"]) is { Length: > 0 } wsHost) ws["headers"] = new JsonObject { ["Host"] = wsHost };
            stream["wsSettings"] = ws;
        }
        else if (network == "grpc")
        {
            var grpc = new JsonObject();
            // For grpc the service name is taken from the path field.
            if (Text(json["path"]) is { Length: > 0 } serviceName) grpc["serviceName"] = serviceName;
            stream["grpcSettings"] = grpc;
        }
        if (tls == "tls")
        {
            var tlsObj = new JsonObject();
            if (!string.IsNullOrEmpty(sni)) tlsObj["serverName"] = sni;
            if (!string.IsNullOrEmpty(fingerprint)) tlsObj["fingerprint"] = fingerprint;
            stream["security"] = "tls";
            stream["tlsSettings"] = tlsObj;
        }

        // alterId defaults to 0 when aid is missing or not an integer.
        int alterId = int.TryParse(Text(json["aid"]) ?? "0", out int aid) ? aid : 0;
        var outbound = new JsonObject
        {
            ["protocol"] = "vmess",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = host,
                    ["port"] = port,
                    ["users"] = new JsonArray(new JsonObject
                    {
                        ["id"] = id,
                        ["alterId"] = alterId,
                        ["security"] = "auto"
                    })
                })
            },
            ["streamSettings"] = stream
        };
        // The vmess id is returned as the node's Uuid.
        return (outbound, host, port, id);
    }

    // method:password@host:port, optionally base64-wrapped as a whole
    private static (JsonObject Outbound, string Host, int Port) ParseShadowsocks(string rest)
    {
        int at = rest.LastIndexOf('@');
        string method, password, hostPort;
        if (at >= 0)
        {
            string credential = Uri.UnescapeDataString(rest[..at]);
            // The credential is first URL-decoded, but if the raw part decodes as base64 the
            // decoded text replaces it, so base64 of "method:password" is accepted too.
            string? decoded = DecodeBase64(rest[..at]);
            if (decoded is not null) credential = decoded;
            // Split at the first colon, so the password may itself contain colons.
            int colon = credential.IndexOf(':');
            if (colon < 0) throw new FormatException("нет метода шифрования");
            method = credential[..colon];
            password = credential[(colon + 1)..];
            // A path or plugin query after the port ("host:8388/?plugin=...") is not part of it.
            hostPort = rest[(at + 1)..].Split('/', '?')[0];
        }
        else
        {
            // The whole thing is base64, and any remark follows a '#' that was cut already.
            int hash = rest.IndexOf("#", StringComparison.Ordinal);
            if (hash >= 0) rest = rest[..hash];
            int slash = rest.IndexOf('/');
            // Text from the first '/' on is dropped, so only the base64 body is decoded.
            if (slash >= 0) rest = rest[..slash];
            string? decoded = DecodeBase64(rest);
            if (decoded is null) throw new FormatException("не base64");
            // Here the first '@' in the decoded text splits credential from host:port, unlike the
            // last '@' used in the plain form.
            int a = decoded.IndexOf('@');
            if (a < 0) throw new FormatException("нет @");
            string credential = decoded[..a];
            hostPort = decoded[(a + 1)..];
            int colon = credential.IndexOf(':');
            if (colon < 0) throw new FormatException("нет метода шифрования");
            method = credential[..colon];
            password = credential[(colon + 1)..];
        }

        int lastColon = hostPort.LastIndexOf(':');
        if (lastColon < 0) throw new FormatException("нет порта");
        // Brackets are trimmed, so "[::1]:8388" gives host "::1"; the port again falls back to
        // 443.
        string host = hostPort[..lastColon].Trim('[', ']');
        int port = int.TryParse(hostPort[(lastColon + 1)..], out int p) ? p : 443;

        // Shadowsocks gets no streamSettings.
        var outbound = new JsonObject
        {
            ["protocol"] = "shadowsocks",
            ["settings"] = new JsonObject
            {
                ["servers"] = new JsonArray(new JsonObject
                {
                    ["address"] = host,
                    ["port"] = port,
                    ["method"] = method,
                    ["password"] = password
                })
            }
        };
        return (outbound, host, port);
    }

    /// <summary>
    /// String values come back as they are; numbers and other nodes are serialized and stripped of
    /// quotes, so 443 becomes "443"; a missing field gives null.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s)
        ? s
        : node?.ToJsonString().Trim('"');

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys compare case-insensitively and are not unescaped; a repeated key keeps its last
        // value, and a key without '=' maps to an empty string.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (query.StartsWith('?')) query = query[1..];
        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string key = eq >= 0 ? pair[..eq] : pair;
            // Values are percent-decoded; '+' is left as a literal plus, not a space.
            string value = eq >= 0 ? Uri.UnescapeDataString(pair[(eq + 1)..]) : "";
            result[key] = value;
        }
        return result;
    }

    private static string? DecodeBase64(string text)
    {
        // Accepts URL-safe and unpadded input by mapping '-' and '_' to '+' and '/', stripping '='
        // and re-padding to a multiple of four: 6 characters get "==", 7 get "=".
        string s = text.Trim().Replace('-', '+').Replace('_', '/').TrimEnd('=');
        s += (4 - s.Length % 4) % 4 == 0 ? "" : new string('=', 4 - s.Length % 4);
        // A length of 1 mod 4 or an invalid character makes FromBase64String throw, and null is
        // returned instead; decoded bytes are read as UTF-8.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch { return null; }
    }
}
