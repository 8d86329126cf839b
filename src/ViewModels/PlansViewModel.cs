/*
 * Account tab: days left, expiry and the period bar of the subscription, payment in the web
 * cabinet, refresh; three sections — devices (rename, delete, transfer QR), friends (referral link,
 * copy, QR, counters, entries) and news (news items and the service broadcasts as cards).
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Models;
using TorvaRo.Services;
using TorvaRo.Utils;
using TorvaRo.Views;

namespace TorvaRo.ViewModels;

public sealed partial class PlansViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly SubscriptionRepository _subRepo;
    /// <summary>
    /// Set only after a successful devices request; HasDevices also needs an active subscription.
    /// </summary>
    private bool _devicesLoaded;
    /// <summary>
    /// Zero when the devices request fails or there is no sign-in, and DevicesAtLimit is then false
    /// whatever the count.
    /// </summary>
    private int _deviceLimit;
    /// <summary>
    /// The latest account load, replaced on each Subscription change and awaited by Refresh; it
    /// starts completed.
    /// </summary>
    private Task _accountLoad = Task.CompletedTask;

    public IReadOnlyList<OptionItem> Sections { get; } =
        [new(Loc.T("Устройства")), new(Loc.T("Друзья")), new(Loc.T("Новости"))];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDevicesSection), nameof(IsFriendsSection), nameof(IsNewsSection))]
    private int _sectionIndex;
    /// <summary>
    /// Section indexes follow the order of Sections: 0 devices, 1 friends, 2 news.
    /// </summary>
    public bool IsDevicesSection => SectionIndex == 0;
    public bool IsFriendsSection => SectionIndex == 1;
    public bool IsNewsSection => SectionIndex == 2;

    [ObservableProperty] private string _daysLabel = "";
    [ObservableProperty] private string _expiryLabel = "—";
    [ObservableProperty] private int _daysLeft;
    [ObservableProperty] private int _daysTotal = 1;

    public ObservableCollection<DeviceRow> Devices { get; } = [];
    public bool HasDevices => _devicesLoaded && _subRepo.Subscription?.IsActive == true;
    public bool DevicesAtLimit => _deviceLimit > 0 && Devices.Count >= _deviceLimit;
    public string DevicesSectionLabel => $"{Loc.T("УСТРОЙСТВА")} {Devices.Count} / {_deviceLimit}";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReferral))] private ReferralInfo? _referral;
    public bool HasReferral => Referral != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNews))] private IReadOnlyList<NewsItem> _allNews = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNews))] private IReadOnlyList<BroadcastCardViewModel> _broadcasts = [];
    public bool HasNews => AllNews.Count + Broadcasts.Count > 0;

    public PlansViewModel(ApiClient api, SubscriptionRepository subRepo)
    {
        _api = api;
        _subRepo = subRepo;
        subRepo.PropertyChanged += OnRepoChanged;
        // The constructor only mirrors the current state; devices, referral and news are first
        // loaded when the repository raises a Subscription change.
        UpdateSubscription();
        UpdateBroadcasts();
    }

    private void OnRepoChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Broadcast changes rebuild only the cards; a Subscription change also starts a new
        // account load.
        if (e.PropertyName == nameof(SubscriptionRepository.Broadcasts))
            UpdateBroadcasts();
        if (e.PropertyName != nameof(SubscriptionRepository.Subscription)) return;
        UpdateSubscription();
        _accountLoad = LoadAccountAsync();
    }

    private void UpdateSubscription()
    {
        var sub = _subRepo.Subscription;
        // Negative days left and a missing subscription both show as 0.
        DaysLeft = Math.Max(sub?.DaysLeft ?? 0, 0);
        DaysTotal = sub is null ? 1 : SubscriptionPeriod.TotalDays(sub.Id, sub.DaysLeft);
        int n = DaysLeft % 100;
        // Russian plural choice on the last two digits: 21 gives n = 21 and "день", 11 gives
        // "дней", 23 gives "дня", and 112 gives n = 12, whose tens digit 1 forces "дней".
        DaysLabel = $"{DaysLeft} " + Loc.T(n % 10 == 1 && n != 11 ? "день" : n % 10 is >= 2 and <= 4 && n / 10 != 1 ? "дня" : "дней");
        ExpiryLabel = sub?.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—";
    }

    private void UpdateBroadcasts() =>
        Broadcasts = _subRepo.Broadcasts.Select(b => new BroadcastCardViewModel(b)).ToList();

    /// Устройства, приглашения и новости; без входа (Subscription == null) — пусто.
    private async Task LoadAccountAsync()
    {
        // Without a subscription every section is emptied, and no request is made.
        bool signedIn = _subRepo.Subscription != null;
        var devices = signedIn ? await TryGet(_api.GetDevicesAsync) : null;
        _devicesLoaded = devices != null;
        _deviceLimit = devices?.Limit ?? 0;
        Devices.Clear();
        // The list is rebuilt from scratch; a failed request leaves it empty.
        foreach (var d in devices?.Devices ?? []) Devices.Add(new DeviceRow(d));
        NotifyDevices();
        // The requests run one after another: referral after the devices, news after the referral.
        Referral = signedIn ? await TryGet(_api.GetReferralAsync) : null;
        AllNews = (signedIn ? await TryGet(_api.GetNewsAsync) : null) ?? [];
    }

    /// <summary>
    /// Any exception becomes null, so one failing section does not stop the others from loading.
    /// </summary>
    private static async Task<T?> TryGet<T>(Func<Task<T>> call) where T : class
    {
        try { return await call(); }
        catch (Exception) { return null; }   // раздел останется пустым, причина — в тексте раздела
    }

    private void NotifyDevices()
    {
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(DevicesAtLimit));
        OnPropertyChanged(nameof(DevicesSectionLabel));
    }

    [RelayCommand]
    private void OpenCabinet()
    {
        if (_subRepo.Subscription?.CabinetUrl is { Length: > 0 } url) OpenUrl(url);
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await _subRepo.RefreshAsync();
        await _accountLoad;   // новая подписка уже запустила загрузку устройств, приглашений и новостей
    }

    [RelayCommand]
    private async Task RenameDevice(DeviceRow? row)
    {
        if (row is null) return;
        // The result is null when the dialog is cancelled or when it opened without a visible main
        // window, because ShowDialogAsync then returns the default value.
        var name = (await Ui.ShowDialogAsync<string>(new PromptDialog
        {
            PromptTitle = Loc.T("Переименовать устройство"), Message = Loc.T("Новое название устройства"),
            ShowInput = true, PrimaryText = Loc.T("Сохранить"), InputText = row.Name,
        }))?.Trim();
        // An empty or unchanged name sends no request.
        if (string.IsNullOrEmpty(name) || name == row.Name) return;
        // The row's name changes only after the server accepts the rename.
        await RunOnDevice(row, async () => { await _api.RenameDeviceAsync(row.Hwid, name); row.Name = name; });
    }

    [RelayCommand]
    private async Task DeleteDevice(DeviceRow? row)
    {
        if (row is null) return;
        // A false result, including the default one without a visible main window, cancels the
        // deletion.
        if (!await Ui.ShowDialogAsync<bool>(new PromptDialog
            {
                PromptTitle = Loc.T("Удалить устройство?"),
                Message = string.Format(Loc.T("«{0}» потеряет доступ к подписке."), row.Name),
                PrimaryText = Loc.T("Удалить"),
            })) return;
        // The row leaves the list only after the server deletes it, and the counters and limit
        // flag are raised again.
        await RunOnDevice(row, async () => { await _api.DeleteDeviceAsync(row.Hwid); Devices.Remove(row); NotifyDevices(); });
    }

    private static async Task RunOnDevice(DeviceRow row, Func<Task> action)
    {
        // The row is busy for the whole call. A failure is shown in a message dialog, and the flag
        // is reset in any case.
        row.IsBusy = true;
        try { await action(); }
        catch (Exception ex) { await ShowMessage(ex.Message); }
        finally { row.IsBusy = false; }
    }

    private static Task ShowMessage(string text) => Ui.ShowDialogAsync<bool>(new PromptDialog
        { PromptTitle = Loc.T("Не получилось"), Message = text, PrimaryText = Loc.T("Понятно") });

    [RelayCommand]
    private async Task ShowTransferQr()
    {
        string url;
        // If the link cannot be fetched, the error is shown and no QR dialog opens.
        try { url = await _api.GetTransferLinkAsync(); }
        catch (Exception ex) { await ShowMessage(ex.Message); return; }
        await Ui.ShowDialogAsync<object>(new QrDialog(Loc.T("Перенести на другое устройство"), url));
    }

    [RelayCommand]
    private async Task ShowReferralQr()
    {
        if (Referral is { } r) await Ui.ShowDialogAsync<object>(new QrDialog(Loc.T("Пригласи друзей"), r.Link));
    }

    [RelayCommand]
    private async Task CopyReferralLink()
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Copies only when a referral is loaded and the main window has a clipboard; otherwise
        // nothing happens.
        if (Referral is { } r && window?.Clipboard is { } clipboard) await clipboard.SetTextAsync(r.Link);
    }

    /// Открывает адрес в браузере системы.
    internal static void OpenUrl(string url)
    {
        try { Ui.OpenInOs(url); }
        catch (Exception) { /* браузера нет (например, под Xvfb) — ничего не делаем */ }
    }
}

/// Строка устройства (шаблон — PlansView RowTemplates.BuildDeviceRow).
public sealed partial class DeviceRow(DeviceInfo info) : ObservableObject
{
    public string Hwid { get; } = info.Hwid;
    [ObservableProperty] private string _name = info.Name;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Built once from the device's last-seen time in local time; later changes do not update it.
    /// </summary>
    public string Subtitle { get; } = Loc.T("В сети") + " " + info.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}

/// Карточка оповещения сервиса (BroadcastCardView).
public sealed partial class BroadcastCardViewModel(Broadcast broadcast) : ObservableObject
{
    private const int ShortLength = 280;
    public string DateLabel { get; } = broadcast.Date.ToLocalTime().ToString("dd.MM.yyyy");
    public IReadOnlyList<BroadcastButton> Buttons { get; } = broadcast.Buttons;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Text), nameof(CanExpand))] private bool _expanded;
    /// <summary>
    /// A text longer than 280 characters is cut: with 300 characters the first 280 are kept,
    /// trailing spaces trimmed and "…" added; exactly 280 is shown whole.
    /// </summary>
    public string Text => Expanded || broadcast.Text.Length <= ShortLength
        ? broadcast.Text : broadcast.Text[..ShortLength].TrimEnd() + "…";
    /// <summary>
    /// Once expanded, the card stays expanded; there is no command to collapse it.
    /// </summary>
    public bool CanExpand => !Expanded && broadcast.Text.Length > ShortLength;

    [RelayCommand]
    private void Expand() => Expanded = true;

    [RelayCommand]
    private void OpenBroadcastButton(string? url)
    {
        // Empty or null button addresses are ignored, and OpenUrl swallows failures to open one.
        if (!string.IsNullOrEmpty(url)) PlansViewModel.OpenUrl(url);
    }
}
