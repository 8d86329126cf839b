/*
 * Runs the VPN core (a separate host program found through BELLATOR_CORE_PATH). ConnectAsync writes
 * the node's config with the bypassed sites and apps routed to the "direct" outbound, starts the
 * core with `run -c <config>` and counts as connected once the core has started and is still alive
 * a moment later. The core's output goes to xray.log, the engine's own lines to engine.log. The
 * traffic counters come from the OS network interfaces.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using TorvaRo.Models;

namespace TorvaRo.Services;

public sealed class VpnEngine
{
    private static readonly object LogGate = new();
    private Process? _core;
    private CancellationTokenSource? _connectCts;

    public bool IsRunning { get; private set; }
    public bool IsConnecting { get; private set; }
    public VlessNode? CurrentNode { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>May fire on any thread.</summary>
    public event Action? StateChanged;

    /// <summary>Sites and apps that go around the tunnel (Settings pushes them).</summary>
    public IReadOnlyList<string> BypassSites { get; set; } = [];
    public IReadOnlyList<string> BypassApps { get; set; } = [];

    public static string LogDirectory => SecretFile.PathFor("logs");
    /// <summary>The config file the core is started with.</summary>
    public static string ConfigPath => SecretFile.PathFor("core-config.json");

    public static void Log(string line)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, "engine.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n");
            }
        }
        catch { }
    }

    private static void CoreLog(string line)
    {
        try { lock (LogGate) File.AppendAllText(Path.Combine(LogDirectory, "xray.log"), line + "\n"); }
        catch { }
    }

    public async Task<bool> ConnectAsync(VlessNode node)
    {
        if (IsConnecting) return false;
        if (IsRunning) await DisconnectAsync();
        var cts = new CancellationTokenSource();
        _connectCts = cts;
        CurrentNode = node;
        LastError = null;
        IsConnecting = true;
        StateChanged?.Invoke();
        Log($"Подключение: {node.Name} ({node.Host}:{node.Port})");
        Process? p = null;
        try
        {
            var core = Environment.GetEnvironmentVariable("BELLATOR_CORE_PATH");
            if (string.IsNullOrWhiteSpace(core) || !File.Exists(core))
                throw new InvalidOperationException(Loc.T("Ядро VPN не найдено"));
            Directory.CreateDirectory(LogDirectory);
            File.WriteAllText(ConfigPath, BuildConfig(node.ConnectPayloadJson));

            // A .dll is a framework-dependent build of the core: it runs through `dotnet`.
            bool dll = core.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var psi = new ProcessStartInfo(dll ? "dotnet" : core)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (dll) psi.ArgumentList.Add(core);
            foreach (var a in new[] { "run", "-c", ConfigPath }) psi.ArgumentList.Add(a);

            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            string? lastLine = null;
            p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) => { if (e.Data == null) return; lastLine = e.Data; CoreLog(e.Data); started.TrySetResult(); };
            p.ErrorDataReceived += (_, e) => { if (e.Data == null) return; lastLine = e.Data; CoreLog(e.Data); };
            var proc = p;
            p.Exited += (_, _) => OnCoreExited(proc);
            try { p.Start(); }
            catch (Exception ex) { throw new InvalidOperationException(Loc.T("Не удалось запустить ядро VPN") + ": " + ex.Message); }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _core = p;

            // Connected once the core has printed its start line and is still alive a moment later.
            await Task.WhenAny(started.Task, p.WaitForExitAsync(cts.Token), Task.Delay(TimeSpan.FromSeconds(10), cts.Token));
            cts.Token.ThrowIfCancellationRequested();
            await Task.Delay(300, cts.Token);
            if (p.HasExited)
            {
                await p.WaitForExitAsync(); // lets the last output lines arrive
                throw new InvalidOperationException(Loc.T("Ядро VPN остановилось при запуске") + (lastLine != null ? ": " + lastLine : ""));
            }
            IsRunning = true;
            Log($"Подключено: {node.Name}");
            return true;
        }
        catch (Exception ex)
        {
            if (_core == p) _core = null;
            try { if (p is { HasExited: false }) p.Kill(true); } catch { }
            if (ex is OperationCanceledException) Log("Подключение отменено");
            else
            {
                LastError = ex.Message;
                Log("Ошибка подключения: " + ex.Message);
            }
            return false;
        }
        finally
        {
            IsConnecting = false;
            if (_connectCts == cts) _connectCts = null;
            StateChanged?.Invoke();
        }
    }

    public void CancelConnect()
    {
        try { _connectCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public async Task DisconnectAsync()
    {
        CancelConnect();
        var p = _core;
        _core = null;
        if (p != null)
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill(true);
                    await p.WaitForExitAsync();
                }
            }
            catch (Exception ex) { Log("Остановка ядра: " + ex.Message); }
            p.Dispose();
        }
        if (!IsRunning) return;
        IsRunning = false;
        Log("Отключено");
        StateChanged?.Invoke();
    }

    // The core stopped by itself while connected (not through DisconnectAsync).
    private void OnCoreExited(Process p)
    {
        if (_core != p || !IsRunning) return;
        _core = null;
        IsRunning = false;
        LastError = Loc.T("Ядро VPN неожиданно остановилось");
        Log(LastError);
        StateChanged?.Invoke();
    }

    /// <summary>The node's config plus routing rules that send the bypassed sites (domain rules)
    /// and apps (process rules) to the "direct" outbound.</summary>
    private string BuildConfig(string payload)
    {
        JsonObject config;
        try { config = JsonNode.Parse(payload)!.AsObject(); }
        catch { throw new InvalidOperationException(Loc.T("Конфигурация сервера повреждена")); }

        var outbounds = config["outbounds"] as JsonArray ?? throw new InvalidOperationException(Loc.T("Конфигурация сервера повреждена"));
        if (!outbounds.Any(o => (string?)o?["tag"] == "direct"))
            outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom", ["settings"] = new JsonObject() });
        var routing = config["routing"] as JsonObject ?? (JsonObject)(config["routing"] = new JsonObject());
        var rules = routing["rules"] as JsonArray ?? (JsonArray)(routing["rules"] = new JsonArray());

        if (BypassSites.Count > 0)
            rules.Insert(0, new JsonObject
            {
                ["type"] = "field", ["outboundTag"] = "direct",
                ["domain"] = new JsonArray(BypassSites.Select(s => (JsonNode)("domain:" + s)).ToArray())
            });
        if (BypassApps.Count > 0)
            rules.Insert(0, new JsonObject
            {
                ["type"] = "field", ["outboundTag"] = "direct",
                ["process"] = new JsonArray(BypassApps.Select(a => (JsonNode)a).ToArray())
            });
        return config.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Total bytes received and sent by all network interfaces of the OS so far.</summary>
    public (long Down, long Up) ReadTraffic()
    {
        long down = 0, up = 0;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                var s = ni.GetIPStatistics();
                down += s.BytesReceived;
                up += s.BytesSent;
            }
            catch { }
        }
        return (down, up);
    }
}
