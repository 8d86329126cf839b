/*
 * The Settings tab: theme mode and palette, start options, journal rotation, the logs, the hourly
 * chart of the network journal and its events, the ping method, the sites and apps that bypass the
 * VPN, the setup wizard and support. Each change is kept where the program reads it: ThemeService,
 * AppSettings, PingSettings, the login item (AutoStartService) and VpnEngine's bypass lists. An
 * hourly timer runs the log rotation while it is switched on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed record PaletteItem(string Id, string Name, bool IsSelected, IBrush Surface, IBrush Primary, IBrush Tertiary);
public sealed record LogItem(string Label, string Path);
public sealed record HourBar(double Height, string Level);
public sealed record JournalEventRow(string Time, string Level, string Title, string? Text)
{
    public bool HasText => !string.IsNullOrEmpty(Text);
}
public sealed record PingMethodItem(string Id, string Label, bool IsSelected);
public sealed record BypassSiteItem(string Site)
{
    /// <summary>The site as a person writes it (punycode such as xn--p1ai is shown as рф).</summary>
    public string Shown
    {
        get { try { return new IdnMapping().GetUnicode(Site); } catch (ArgumentException) { return Site; } }
    }
}

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>Обещание онбординга: российские сайты и банки — напрямую, мимо VPN
    /// (в том виде, в каком их получает ядро: рф — xn--p1ai; поддомены входят).</summary>
    public static readonly string[] DefaultBypassSites =
        ["ru", "xn--p1ai", "su", "yandex.ru", "sberbank.ru", "gosuslugi.ru", "tbank.ru", "vtb.ru", "vk.com", "yandex.net"];
    private static readonly int[] LimitSteps = [10, 25, 50, 100, 250, 500];
    private static readonly int[] IntervalSteps = [6, 12, 24, 48, 72, 168];
    private static readonly (string Label, string File)[] LogFiles =
        [("Приложение", "engine.log"), ("VPN-ядро", "xray.log"), ("VPN-туннель", "sing-box.log")];

    private readonly VpnEngine _vpn;
    private readonly PingSettings _pingSettings;
    private readonly ThemeService _theme;
    private readonly ApiClient _api;
    private readonly AppSettings _settings;
    private readonly Timer _rotationTimer;

    /// <summary>«Мастер настройки»: MainViewModel shows the onboarding again.</summary>
    public event Action? SetupRequested;
    /// <summary>Subscription id for tickets made from here (App sets it).</summary>
    public Func<string?>? SubscriptionIdSource { get; set; }

    [ObservableProperty] private IReadOnlyList<PaletteItem> _palettes = [];
    [ObservableProperty] private IReadOnlyList<LogItem> _logs = [];
    [ObservableProperty] private IReadOnlyList<HourBar> _hours = [];
    [ObservableProperty] private IReadOnlyList<JournalEventRow> _journalEvents = [];
    [ObservableProperty] private IReadOnlyList<PingMethodItem> _pingMethods = [];
    [ObservableProperty] private IReadOnlyList<BypassSiteItem> _bypassSites = [];
    [ObservableProperty] private IReadOnlyList<string> _bypassApps = [];
    /// <summary>The newer version the last background check found, or null.</summary>
    [ObservableProperty] private UpdateInfo? _availableUpdate;

    public bool IsAuto => _theme.Mode == "auto";
    public bool IsLight => _theme.Mode == "light";
    public bool IsDark => _theme.Mode == "dark";
    public bool IsAutostart => _settings.StartWithSystem;
    public bool IsStartMinimized => _settings.StartMinimized;
    public bool IsMinimizeToTray => _settings.MinimizeToTray;
    public bool LogAutoRotate => _settings.LogAutoRotate;
    public string LogLimitLabel => $"{_settings.LogLimitMb} MB";
    public string LogIntervalLabel => $"{_settings.LogIntervalHours} " + Loc.T("ч");

    public SettingsViewModel(TokenStore tokenStore, VpnEngine vpn, HwidProvider hwid, PingSettings pingSettings,
        ThemeService theme, UpdateService updateService, ApiClient api, AppSettings settings)
    {
        _vpn = vpn;
        _pingSettings = pingSettings;
        _theme = theme;
        _api = api;
        _settings = settings;

        if (_settings.BypassSites.Count == 0)
            _settings.BypassSites = [.. DefaultBypassSites];
        PushBypass();
        RefreshTexts();
        RefreshJournal();

        theme.Changed += () =>
        {
            OnPropertyChanged(nameof(IsAuto));
            OnPropertyChanged(nameof(IsLight));
            OnPropertyChanged(nameof(IsDark));
            RefreshPalettes();
        };
        pingSettings.Changed += RefreshPingMethods;
        Loc.Instance.Changed += RefreshTexts;
        JournalRecorder.Changed += () => Dispatcher.UIThread.Post(RefreshJournal);
        _rotationTimer = new Timer(_ => RotateLogs(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
    }

    // ---- theme ----
    public void SetThemeMode(string mode) => _theme.SetMode(mode);

    [RelayCommand]
    private void SelectPalette(string id) => _theme.SetPalette(id);

    private void RefreshPalettes()
    {
        bool dark = _theme.IsDark;
        Palettes = Services.Palettes.All.Select(p =>
        {
            var t = dark ? Services.Palettes.Dark(p) : Services.Palettes.Light(p);
            return new PaletteItem(p.Id, p.Name(Loc.Instance.Lang), p.Id == _theme.PaletteId,
                new ImmutableSolidColorBrush(t.Surface), new ImmutableSolidColorBrush(t.Primary), new ImmutableSolidColorBrush(t.Tertiary));
        }).ToList();
    }

    // ---- start ----
    public void ToggleAutostart()
    {
        _settings.StartWithSystem = !_settings.StartWithSystem;
        AutoStartService.Set(_settings.StartWithSystem);
        OnPropertyChanged(nameof(IsAutostart));
    }

    public void ToggleStartMinimized()
    {
        _settings.StartMinimized = !_settings.StartMinimized;
        OnPropertyChanged(nameof(IsStartMinimized));
    }

    public void ToggleMinimizeToTray()
    {
        _settings.MinimizeToTray = !_settings.MinimizeToTray;
        OnPropertyChanged(nameof(IsMinimizeToTray));
    }

    // ---- journal rotation ----
    public void ToggleLogAutoRotate()
    {
        _settings.LogAutoRotate = !_settings.LogAutoRotate;
        OnPropertyChanged(nameof(LogAutoRotate));
        Task.Run(RotateLogs);
    }

    public void NextLogLimit()
    {
        _settings.LogLimitMb = Next(LimitSteps, _settings.LogLimitMb);
        OnPropertyChanged(nameof(LogLimitLabel));
        Task.Run(RotateLogs);
    }

    public void NextLogInterval()
    {
        _settings.LogIntervalHours = Next(IntervalSteps, _settings.LogIntervalHours);
        OnPropertyChanged(nameof(LogIntervalLabel));
    }

    private static int Next(int[] steps, int current) => steps.FirstOrDefault(s => s > current, steps[0]);

    private void RotateLogs()
    {
        if (!_settings.LogAutoRotate) return;
        try { LogRotation.Run(VpnEngine.LogDirectory, _settings.LogLimitMb, _settings.LogIntervalHours); }
        catch (Exception ex) { VpnEngine.Log("Ротация журнала: " + ex.Message); }
    }

    // ---- setup, logs, debug, support ----
    public void RequestSetup() => SetupRequested?.Invoke();

    public void OpenLogFolder()
    {
        Directory.CreateDirectory(VpnEngine.LogDirectory);
        OpenInOs(VpnEngine.LogDirectory);
    }

    [RelayCommand]
    private void OpenLog(LogItem item) => OpenInOs(File.Exists(item.Path) ? item.Path : VpnEngine.LogDirectory);

    /// <summary>«Отладка»: the network journal for diagnostics (JournalRecorder's journal.jsonl),
    /// whose hourly chart stands right under the row.</summary>
    public void OpenDebug()
    {
        var journal = JournalRecorder.FilePath;
        OpenInOs(File.Exists(journal) ? journal : Path.GetDirectoryName(journal)!);
    }

    [RelayCommand]
    private void OpenSupport() => Views.SupportWindow.Open(_api, SubscriptionIdSource);

    public void ApplyBackgroundUpdateCheck(UpdateInfo? update) => AvailableUpdate = update;

    private static void OpenInOs(string path)
    {
        try { Utils.Ui.OpenInOs(path); }
        catch (Exception ex) { VpnEngine.Log($"Не удалось открыть {path}: {ex.Message}"); }
    }

    // ---- journal chart ----
    private void RefreshJournal()
    {
        var all = JournalRecorder.ReadAll();
        var now = DateTime.Now;
        Hours = BuildHours(all, now);
        var day = JournalDay(all, now);
        JournalEvents = all.Where(e => e.Time.Date == day).Reverse().Take(50)
            .Select(e => new JournalEventRow(e.Time.ToString("HH:mm"), e.Level, e.Title, e.Text)).ToList();
    }

    /// <summary>24 bars over the journal's last day (today when it is empty): height by the number
    /// of events in the hour; "issue" when one of them is, "empty" without events, "future" for
    /// hours still to come today.</summary>
    public static IReadOnlyList<HourBar> BuildHours(IReadOnlyList<JournalEvent> events, DateTime now)
    {
        var day = JournalDay(events, now);
        var byHour = events.Where(e => e.Time.Date == day).ToLookup(e => e.Time.Hour);
        int max = Math.Max(1, Enumerable.Range(0, 24).Max(h => byHour[h].Count()));
        return Enumerable.Range(0, 24).Select(h =>
        {
            int count = byHour[h].Count();
            string level = day == now.Date && h > now.Hour ? "future"
                : count == 0 ? "empty"
                : byHour[h].Any(e => e.Level == "issue") ? "issue" : "ok";
            return new HourBar(count == 0 ? 4 : 8 + 32.0 * count / max, level);
        }).ToList();
    }

    /// <summary>The day the chart and the event list show: the journal's last, today when it is empty.</summary>
    private static DateTime JournalDay(IReadOnlyList<JournalEvent> events, DateTime now) =>
        events.Count > 0 ? events.Max(e => e.Time).Date : now.Date;

    // ---- ping method ----
    [RelayCommand]
    private void SelectPingMethod(PingMethodItem item) => _pingSettings.Method = item.Id;

    private void RefreshPingMethods() =>
        PingMethods = PingSettings.Methods.Select(m => new PingMethodItem(m.Id, Loc.T(m.Label), m.Id == _pingSettings.Method)).ToList();

    // ---- bypass lists ----
    [RelayCommand]
    private void RemoveBypass(BypassSiteItem item)
    {
        _settings.BypassSites = _settings.BypassSites.Where(s => s != item.Site).ToList();
        PushBypass();
    }

    [RelayCommand]
    private void RemoveBypassApp(string app)
    {
        _settings.BypassApps = _settings.BypassApps.Where(a => a != app).ToList();
        PushBypass();
    }

    /// <summary>The saved lists go into VpnEngine's routing (used from the next connect) and on screen.</summary>
    private void PushBypass()
    {
        _vpn.BypassSites = _settings.BypassSites.ToArray();
        _vpn.BypassApps = _settings.BypassApps.ToArray();
        BypassSites = _settings.BypassSites.Select(s => new BypassSiteItem(s)).ToList();
        BypassApps = _settings.BypassApps.ToArray();
    }

    private void RefreshTexts()
    {
        RefreshPalettes();
        RefreshPingMethods();
        Logs = LogFiles.Select(l => new LogItem(Loc.T(l.Label), Path.Combine(VpnEngine.LogDirectory, l.File))).ToList();
        OnPropertyChanged(nameof(LogIntervalLabel));
    }
}
