/*
 * Records the network journal for diagnostics: the server chosen, connecting, connected,
 * disconnected and errors, each with its time, one JSON line per event in journal.jsonl of the app
 * data folder. Events older than seven days are dropped. Settings reads it through ReadAll.
 */
using System.ComponentModel;
using System.Text.Json;

namespace TorvaRo.Services;

/// <summary>One journal entry; Level is "ok", "issue" or "switch".</summary>
public sealed record JournalEvent(DateTime Time, string Level, string Title, string? Text);

public sealed class JournalRecorder
{
    private static readonly object Gate = new();
    private static readonly TimeSpan Keep = TimeSpan.FromDays(7);
    public static string FilePath => SecretFile.PathFor("journal.jsonl");

    private readonly VpnEngine _vpn;
    private readonly SubscriptionRepository _subRepo;
    private bool _wasConnecting, _wasRunning;
    private string? _lastNodeId;

    /// <summary>Raised after an event was written (on the thread that wrote it).</summary>
    public static event Action? Changed;

    public JournalRecorder(VpnEngine vpn, SubscriptionRepository subRepo)
    {
        _vpn = vpn;
        _subRepo = subRepo;
        _lastNodeId = subRepo.SelectedNode?.Id;
        vpn.StateChanged += OnVpnChanged;
        subRepo.PropertyChanged += OnRepoChanged;
        // Drop what is older than the kept period.
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                    File.WriteAllLines(FilePath, ReadAll().Select(e => JsonSerializer.Serialize(e)));
            }
            catch { }
        }
    }

    private void OnRepoChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SubscriptionRepository.SelectedNode) || _subRepo.SelectedNode is not { } node
            || node.Id == _lastNodeId) return;
        _lastNodeId = node.Id;
        Add("switch", Loc.T("Выбран сервер"), node.Name);
    }

    private void OnVpnChanged()
    {
        lock (this)
        {
            bool connecting = _vpn.IsConnecting, running = _vpn.IsRunning;
            string? node = _vpn.CurrentNode?.Name;
            if (connecting && !_wasConnecting) Add("ok", Loc.T("Подключение"), node);
            if (running && !_wasRunning) Add("ok", Loc.T("Подключено"), node);
            if (!running && _wasRunning)
                Add(_vpn.LastError != null ? "issue" : "ok", Loc.T("Отключено"), _vpn.LastError ?? node);
            else if (!running && !connecting && _wasConnecting && _vpn.LastError != null)
                Add("issue", Loc.T("Ошибка подключения"), _vpn.LastError);
            _wasConnecting = connecting;
            _wasRunning = running;
        }
    }

    private static void Add(string level, string title, string? text)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, JsonSerializer.Serialize(new JournalEvent(DateTime.Now, level, title, text)) + "\n");
            }
            catch { return; }
        }
        Changed?.Invoke();
    }

    /// <summary>Events of the last seven days, oldest first.</summary>
    public static IReadOnlyList<JournalEvent> ReadAll()
    {
        var list = new List<JournalEvent>();
        lock (Gate)
        {
            if (!File.Exists(FilePath)) return list;
            var from = DateTime.Now - Keep;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                try
                {
                    if (JsonSerializer.Deserialize<JournalEvent>(line) is { } e && e.Time >= from) list.Add(e);
                }
                catch { }
            }
        }
        return list;
    }
}
