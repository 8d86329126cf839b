/*
 * Drives the Connect tab and the shell's mini card: connects and disconnects the selected node
 * through VpnEngine (only with an active subscription), shows the state, the node, the days left,
 * the ping, the time online and the speeds with their history, the error banner with its actions,
 * the trial offer and the quick-access commands. A one-second timer measures time and traffic while
 * connected and pauses while the window is hidden.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class ConnectViewModel : ObservableObject
{
    /// <summary>
    /// Thirty samples at the one-second tick keep about the last thirty seconds of down and up
    /// speeds for the sparklines.
    /// </summary>
    private const int HistoryLength = 30;
    private readonly VpnEngine _vpn;
    private readonly SubscriptionRepository _subRepo;
    private readonly PingService _ping;
    /// <summary>
    /// OnTick divides the byte differences by this interval's seconds, so the speed labels stay per
    /// second even if the interval is changed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null while disconnected. SyncState sets it on the first call that sees the engine running
    /// and clears it on the first call that sees it stopped, so these two checks act as edge
    /// detectors and the reset work runs once per transition.
    /// </summary>
    private DateTime? _connectedSince;
    /// <summary>
    /// Traffic counters from the previous read; each tick's speed is the difference from these
    /// values.
    /// </summary>
    private (long Down, long Up) _lastTraffic;
    /// <summary>
    /// Never reset; every tenth tick refreshes the ping.
    /// </summary>
    private int _ticks;

    /// <summary>Asks the shell to switch tab: 1 servers, 2 account, 3 settings.</summary>
    public event Action<int>? TabRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateTag), nameof(ToggleLabel))]
    private bool _isConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateTag), nameof(ToggleLabel))]
    private bool _isConnecting;

    [ObservableProperty] private bool _isWindowVisible = true;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _errorHint;
    [ObservableProperty] private bool _canRetryRefresh;
    [ObservableProperty] private bool _canChangeServer;
    [ObservableProperty] private bool _canOpenPlans;
    [ObservableProperty] private string? _trialNotice;
    [ObservableProperty] private string _pingText = "—";
    [ObservableProperty] private string _connectedTimeLabel = "00:00:00";
    [ObservableProperty] private string _downSpeedLabel = "0.00";
    [ObservableProperty] private string _upSpeedLabel = "0.00";
    [ObservableProperty] private IReadOnlyList<double> _downHistory = [];
    [ObservableProperty] private IReadOnlyList<double> _upHistory = [];

    /// <summary>
    /// Engine, repository, ping-settings and language events are all routed through OnUi, because
    /// they may be raised off the UI thread while the bound properties must change on it. SyncState
    /// then takes the engine's current state, and the first ping starts without being awaited.
    /// </summary>
    public ConnectViewModel(VpnEngine vpn, SubscriptionRepository subRepo, PingSettings pingSettings)
    {
        _vpn = vpn;
        _subRepo = subRepo;
        _ping = new PingService(pingSettings);
        _timer.Tick += (_, _) => OnTick();
        vpn.StateChanged += () => OnUi(SyncState);
        subRepo.PropertyChanged += (_, e) => OnUi(() => OnRepoChanged(e));
        pingSettings.Changed += () => OnUi(() => _ = UpdatePingAsync());
        // An empty property name tells bindings that every property changed, so all localized
        // labels are read again.
        Loc.Instance.Changed += () => OnUi(() => OnPropertyChanged(string.Empty));
        SyncState();
        _ = UpdatePingAsync();
    }

    /// <summary>
    /// Runs the action at once when already on the UI thread; otherwise it is posted and runs
    /// later.
    /// </summary>
    private static void OnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    /// <summary>
    /// IsConnected is tested first, so if both flags are set the connected texts win.
    /// </summary>
    public string StateTag => IsConnected ? Loc.T("ЗАЩИЩЕНО") : IsConnecting ? Loc.T("ПОДКЛЮЧЕНИЕ…") : Loc.T("НЕ ЗАЩИЩЕНО");
    public string ToggleLabel => IsConnected ? Loc.T("Отключить") : IsConnecting ? Loc.T("Отменить") : Loc.T("Подключить");
    public string CountryCode => _subRepo.SelectedNode?.CountryCode ?? "—";
    public string CurrentNodeName => _subRepo.SelectedNode?.Name ?? Loc.T("Сервер не выбран");
    public string NodeCity => _subRepo.SelectedNode is { } n ? n.City ?? n.Name : Loc.T("Сервер не выбран");
    public string SubDaysLabel => _subRepo.Subscription is { IsActive: true } s ? $"{s.DaysLeft} {Loc.T("дн.")}" : "—";
    public bool HasTrial => _subRepo.Subscription is { TrialAvailable: true, IsActive: false };
    public string TrialTitle => Loc.T("Доступен бесплатный пробный период");

    private void OnRepoChanged(PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SubscriptionRepository.SelectedNode):
                OnPropertyChanged(nameof(CountryCode));
                OnPropertyChanged(nameof(CurrentNodeName));
                OnPropertyChanged(nameof(NodeCity));
                // The ping is measured again for the new node; a tunnel switch follows only while
                // running and only when the chosen node's Id differs from the engine's current
                // node.
                _ = UpdatePingAsync();
                // Connected to another server: move the tunnel to the chosen one.
                if (_vpn.IsRunning && _subRepo.SelectedNode is { } node && _vpn.CurrentNode?.Id != node.Id)
                    _ = _vpn.ConnectAsync(node);
                break;
            case nameof(SubscriptionRepository.Subscription):
                OnPropertyChanged(nameof(SubDaysLabel));
                OnPropertyChanged(nameof(HasTrial));
                break;
            case nameof(SubscriptionRepository.LoadError):
                // When the load error clears, the banner is cleared only if it shows a load error
                // (retry or plans action), so a connection error offering a server change stays
                // visible.
                if (_subRepo.LoadError is { } err)
                    ShowLoadError(err);
                else if (CanRetryRefresh || CanOpenPlans)
                    ClearError();
                break;
        }
    }

    private void SyncState()
    {
        IsConnecting = _vpn.IsConnecting;
        IsConnected = _vpn.IsRunning;
        if (IsConnected && _connectedSince == null)
        {
            _connectedSince = DateTime.Now;
            // Baseline counters taken at connect time, so the first tick measures only traffic
            // since then.
            _lastTraffic = _vpn.ReadTraffic();
            ClearError();
        }
        else if (!IsConnected && _connectedSince != null)
        {
            _connectedSince = null;
            DownHistory = [];
            UpHistory = [];
            ConnectedTimeLabel = "00:00:00";
            DownSpeedLabel = UpSpeedLabel = "0.00";
        }
        // The engine's last error is shown only when neither connected nor connecting, with the
        // change-server action.
        if (!IsConnected && !IsConnecting && _vpn.LastError is { } err)
            ShowError(err, Loc.T("Не удалось подключиться"), change: true);
        UpdateTimer();
    }

    partial void OnIsWindowVisibleChanged(bool value)
    {
        UpdateTimer();
        if (value) _ = UpdatePingAsync();
    }

    private void UpdateTimer()
    {
        // The timer runs only while the window is visible and the tunnel is up; every other
        // combination stops it.
        if (IsWindowVisible && IsConnected) _timer.Start();
        else _timer.Stop();
    }

    private void OnTick()
    {
        if (_connectedSince is not { } since) return;
        // The hours use TotalHours cast to int, so they do not wrap: 26 h 5 min 3 s shows as
        // "26:05:03".
        var t = DateTime.Now - since;
        ConnectedTimeLabel = $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        var now = _vpn.ReadTraffic();
        // Divides by 1e6, so 2,500,000 bytes in one second gives "2.50". Math.Max clamps to 0 when
        // the counters drop below the last read.
        double down = Math.Max(0, now.Down - _lastTraffic.Down) / 1e6 / _timer.Interval.TotalSeconds;
        double up = Math.Max(0, now.Up - _lastTraffic.Up) / 1e6 / _timer.Interval.TotalSeconds;
        _lastTraffic = now;
        DownSpeedLabel = down.ToString("0.00");
        UpSpeedLabel = up.ToString("0.00");
        // Push skips Count + 1 − 30 items and appends the new value: with 30 samples it drops the
        // oldest, and with fewer the skip count is not positive, so nothing is dropped.
        DownHistory = Push(DownHistory, down);
        UpHistory = Push(UpHistory, up);
        // With the one-second interval, the ping is refreshed every ten seconds while the timer
        // runs.
        if (++_ticks % 10 == 0) _ = UpdatePingAsync();
    }

    // A new array each time (the last HistoryLength values), so the sparkline sees the change.
    private static double[] Push(IReadOnlyList<double> history, double value) =>
        [.. history.Skip(history.Count + 1 - HistoryLength), value];

    /// <summary>
    /// The node is captured before the await, and the result is written only if the same node is
    /// still selected, so a slow reply for an earlier node cannot overwrite the current ping.
    /// </summary>
    private async Task UpdatePingAsync()
    {
        if (_subRepo.SelectedNode is not { } node) { PingText = "—"; return; }
        var ms = await _ping.PingAsync(node);
        if (_subRepo.SelectedNode?.Id == node.Id)
            PingText = ms?.ToString() ?? "—";
    }

    /// <summary>
    /// All five banner fields are set together, and the flags default to false, so each call
    /// removes any action it does not name.
    /// </summary>
    private void ShowError(string? message, string? hint, bool retry = false, bool change = false, bool plans = false)
    {
        ErrorMessage = message;
        ErrorHint = hint;
        CanRetryRefresh = retry;
        CanChangeServer = change;
        CanOpenPlans = plans;
    }

    private void ClearError() => ShowError(null, null);

    // Without an active subscription the banner offers it; other load errors offer a retry.
    private void ShowLoadError(string err)
    {
        // A loaded but inactive subscription offers the plans. A null or active one offers a retry
        // of the refresh.
        if (_subRepo.Subscription is { IsActive: false })
            ShowError(err, Loc.T("Оформите подписку, чтобы подключиться"), plans: true);
        else
            ShowError(err, Loc.T("Не удалось обновить подписку"), retry: true);
    }

    // Concurrent runs allowed: a press while connecting cancels that connect.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Toggle()
    {
        // Checked in this order: a press while connecting cancels, a press while running
        // disconnects, and only an idle press goes through the checks below.
        if (_vpn.IsConnecting) { _vpn.CancelConnect(); return; }
        if (_vpn.IsRunning) { await _vpn.DisconnectAsync(); return; }
        ClearError();
        // When nothing is loaded because the refresh failed, the load error is shown instead of
        // the no-subscription message.
        if (_subRepo.Subscription == null && _subRepo.LoadError is { } loadError)
        {
            ShowLoadError(loadError);
            return;
        }
        // Also catches a null subscription that has no load error.
        if (_subRepo.Subscription is not { IsActive: true })
        {
            ShowError(Loc.T("Нет активной подписки"), Loc.T("Оформите подписку, чтобы подключиться"), plans: true);
            return;
        }
        if (_subRepo.SelectedNode is not { } node)
        {
            ShowError(Loc.T("Выберите сервер в списке"), Loc.T("Сервер не выбран"), change: true);
            return;
        }
        // A failure is shown by SyncState, which the engine's StateChanged runs.
        await _vpn.ConnectAsync(node);
    }

    /// <summary>
    /// The backend's reply text or the exception text goes to TrialNotice. The refresh afterwards
    /// reloads the subscription, so HasTrial and the days label update.
    /// </summary>
    [RelayCommand]
    private async Task ActivateTrial()
    {
        try
        {
            TrialNotice = await _subRepo.Api.ActivateTrialAsync();
            await _subRepo.RefreshAsync();
        }
        catch (Exception ex)
        {
            TrialNotice = ex.Message;
        }
    }

    [RelayCommand]
    private void PrevServer() => StepServer(-1);

    [RelayCommand]
    private void NextServer() => StepServer(1);

    private void StepServer(int step)
    {
        var nodes = _subRepo.Nodes;
        if (nodes.Count == 0) return;
        int i = nodes.ToList().FindIndex(n => n.Id == _subRepo.SelectedNode?.Id);
        // The double modulo keeps the index in range for negative steps: with 3 nodes, i = 0 and
        // step −1 gives ((−1 % 3) + 3) % 3 = 2, the last node. With no node selected, i = −1, so
        // Next picks index 0 and Prev picks index 1.
        _subRepo.SelectedNode = nodes[((i + step) % nodes.Count + nodes.Count) % nodes.Count];
    }

    [RelayCommand]
    private async Task RetryRefresh()
    {
        // The banner clears only when RefreshAsync reports success; on failure the repository's
        // LoadError handling updates the banner.
        if (await _subRepo.RefreshAsync()) ClearError();
    }

    [RelayCommand]
    private void OpenServers() => TabRequested?.Invoke(1);

    [RelayCommand]
    private void OpenTraffic() => TabRequested?.Invoke(2);

    // The network journal and the VPN mode (bypassed sites and apps) are shown in Settings.
    [RelayCommand]
    private void OpenJournal() => TabRequested?.Invoke(3);

    [RelayCommand]
    private void OpenVpnMode() => TabRequested?.Invoke(3);

    /// <summary>
    /// The smallest real check the program can make: is the core running, does the config it runs
    /// send the traffic to the proxy by default (the first outbound), and does the system have a
    /// tunnel (TUN) interface to carry the traffic of other programs. The result goes to TrialNotice.
    /// </summary>
    [RelayCommand]
    private void OpenLeakCheck()
    {
        string result;
        if (!_vpn.IsRunning)
            result = Loc.T("VPN не подключён: IP-адрес и DNS-запросы идут напрямую через провайдера");
        else
        {
            string? proxyProtocol = null;
            try
            {
                // Only the first outbound is read. Its tag "direct" counts as no proxy, and any
                // read or parse failure leaves the protocol null, which is then reported as a
                // leak.
                var outbound = JsonNode.Parse(File.ReadAllText(VpnEngine.ConfigPath))?["outbounds"]?[0];
                proxyProtocol = (string?)outbound?["tag"] == "direct" ? null : (string?)outbound?["protocol"];
            }
            catch { }
            // Any interface that is up and either has the Tunnel type or a name containing "tun"
            // in any case counts as the tunnel.
            bool tun = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel || n.Name.Contains("tun", StringComparison.OrdinalIgnoreCase)));
            // The missing proxy is reported before the missing TUN interface; only when both are
            // present does the success text name the outbound protocol.
            result = proxyProtocol == null ? Loc.T("Утечка: конфигурация ядра направляет трафик мимо VPN")
                : !tun ? Loc.T("Возможна утечка: туннельный интерфейс (TUN) не найден, трафик других программ идёт мимо VPN")
                : Loc.T("Утечек не найдено: ядро работает, трафик идёт через туннель") + $" ({proxyProtocol})";
        }
        TrialNotice = Loc.T("Проверка утечек") + ": " + result;
    }
}
