/*
 * The app's settings as one JSON file (settings.json in the app's data folder): read once at start,
 * written again on every change. The two bypass lists are replaced as a whole, then Save() is called.
 */
using System.Collections.Generic;
using TorvaRo.Utils;

namespace TorvaRo.Services;

public sealed class AppSettings
{
    private sealed class Data
    {
        public bool StartWithSystem { get; set; }
        public bool StartMinimized { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public FontSizePreset FontSize { get; set; } = FontSizePreset.Normal;
        public bool WinterDecor { get; set; }
        public bool AutoConnectOnLaunch { get; set; }
        public int ServersSortIndex { get; set; }
        public bool LogAutoRotate { get; set; } = true;
        public int LogLimitMb { get; set; } = 50;
        public int LogIntervalHours { get; set; } = 24;
        public List<string> BypassSites { get; set; } = new();
        public List<string> BypassApps { get; set; } = new();
    }

    private static string FilePath => SecretFile.PathFor("settings.json");
    private readonly Data _d;

    public AppSettings()
    {
        _d = SecretFile.ReadJson<Data>(FilePath) ?? new();
    }

    public bool StartWithSystem { get => _d.StartWithSystem; set { _d.StartWithSystem = value; Save(); } }
    public bool StartMinimized { get => _d.StartMinimized; set { _d.StartMinimized = value; Save(); } }
    public bool MinimizeToTray { get => _d.MinimizeToTray; set { _d.MinimizeToTray = value; Save(); } }
    public FontSizePreset FontSize { get => _d.FontSize; set { _d.FontSize = value; Save(); } }
    public bool WinterDecor { get => _d.WinterDecor; set { _d.WinterDecor = value; Save(); } }
    public bool AutoConnectOnLaunch { get => _d.AutoConnectOnLaunch; set { _d.AutoConnectOnLaunch = value; Save(); } }
    public int ServersSortIndex { get => _d.ServersSortIndex; set { _d.ServersSortIndex = value; Save(); } }
    public bool LogAutoRotate { get => _d.LogAutoRotate; set { _d.LogAutoRotate = value; Save(); } }
    public int LogLimitMb { get => _d.LogLimitMb; set { _d.LogLimitMb = value; Save(); } }
    public int LogIntervalHours { get => _d.LogIntervalHours; set { _d.LogIntervalHours = value; Save(); } }
    public List<string> BypassSites { get => _d.BypassSites; set { _d.BypassSites = value; Save(); } }
    public List<string> BypassApps { get => _d.BypassApps; set { _d.BypassApps = value; Save(); } }

    public void Save()
    {
        try { SecretFile.WriteJson(FilePath, _d); }
        catch { /* настройки не критичны: остаются в памяти */ }
    }
}
