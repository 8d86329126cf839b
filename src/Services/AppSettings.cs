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
    private readonly Data _data;

    public AppSettings()
    {
        _data = SecretFile.ReadJson<Data>(FilePath) ?? new();
    }

    public bool StartWithSystem { get => _data.StartWithSystem; set { _data.StartWithSystem = value; Save(); } }
    public bool StartMinimized { get => _data.StartMinimized; set { _data.StartMinimized = value; Save(); } }
    public bool MinimizeToTray { get => _data.MinimizeToTray; set { _data.MinimizeToTray = value; Save(); } }
    public FontSizePreset FontSize { get => _data.FontSize; set { _data.FontSize = value; Save(); } }
    public bool WinterDecor { get => _data.WinterDecor; set { _data.WinterDecor = value; Save(); } }
    public bool AutoConnectOnLaunch { get => _data.AutoConnectOnLaunch; set { _data.AutoConnectOnLaunch = value; Save(); } }
    public int ServersSortIndex { get => _data.ServersSortIndex; set { _data.ServersSortIndex = value; Save(); } }
    public bool LogAutoRotate { get => _data.LogAutoRotate; set { _data.LogAutoRotate = value; Save(); } }
    public int LogLimitMb { get => _data.LogLimitMb; set { _data.LogLimitMb = value; Save(); } }
    public int LogIntervalHours { get => _data.LogIntervalHours; set { _data.LogIntervalHours = value; Save(); } }
    public List<string> BypassSites { get => _data.BypassSites; set { _data.BypassSites = value; Save(); } }
    public List<string> BypassApps { get => _data.BypassApps; set { _data.BypassApps = value; Save(); } }

    public void Save()
    {
        try { SecretFile.WriteJson(FilePath, _data); }
        catch { /* настройки не критичны: остаются в памяти */ }
    }
}
