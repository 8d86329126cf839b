/*
 * Servers tab: the subscription's nodes plus custom nodes as rows, sorted by the chosen option
 * (kept in AppSettings), with ping (all / one), refresh and its result banner, the list's error,
 * selection (SubscriptionRepository.SelectedNode), favourites and removal of custom nodes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Models;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class ServersViewModel : ObservableObject
{
    private readonly SubscriptionRepository _subRepo;
    private readonly PingService _pingService;
    private readonly CustomNodeStore _customStore;
    private readonly FavoriteServersStore _favStore;
    private readonly AppSettings _settings;
    /// <summary>
    /// Holds the last ping result per node id, kept apart from the rows because each Rebuild
    /// creates new ServerRow objects and would otherwise lose the values. Writes take a lock, since
    /// PingAll runs many PingRow calls at once.
    /// </summary>
    private readonly Dictionary<string, int?> _pings = new();

    /// 0 — избранные сверху, 1 — по пингу, 2 — по названию.
    public IReadOnlyList<string> SortOptions { get; } = [Loc.T("Избранные"), Loc.T("По пингу"), Loc.T("А–Я")];

    [ObservableProperty] private IReadOnlyList<ServerRow> _nodes = [];
    [ObservableProperty] private int _sortIndex;
    [ObservableProperty] private bool _isCheckingAll;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private string? _refreshResultMessage;
    [ObservableProperty] private bool _refreshResultIsError;
    [ObservableProperty] private string? _nodesError;

    public ServersViewModel(SubscriptionRepository subRepo, PingService pingService, CustomNodeStore customStore,
                            FavoriteServersStore favStore, AppSettings settings)
    {
        _subRepo = subRepo;
        _pingService = pingService;
        _customStore = customStore;
        _favStore = favStore;
        _settings = settings;
        // The saved index is clamped to the three options, so a stored 5 becomes 2 and -1 becomes
        // 0. Assigning the field bypasses OnSortIndexChanged, so nothing is saved back here and
        // Rebuild runs once below.
        _sortIndex = Math.Clamp(settings.ServersSortIndex, 0, SortOptions.Count - 1);
        _nodesError = subRepo.LoadError;
        subRepo.PropertyChanged += OnRepoChanged;
        Rebuild();
    }

    private void OnRepoChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new node list rebuilds every row. A selection change only flips IsSelected on the
        // existing rows, which keeps their order and ping values.
        if (e.PropertyName == nameof(SubscriptionRepository.Nodes)) Rebuild();
        else if (e.PropertyName == nameof(SubscriptionRepository.SelectedNode))
            foreach (var row in Nodes) row.IsSelected = row.Node.Id == _subRepo.SelectedNode?.Id;
        else if (e.PropertyName == nameof(SubscriptionRepository.LoadError)) NodesError = _subRepo.LoadError;
    }

    /// <summary>
    /// Called from the SortIndex property setter. It saves the choice to settings and re-sorts the
    /// list.
    /// </summary>
    partial void OnSortIndexChanged(int value)
    {
        _settings.ServersSortIndex = value;
        Rebuild();
    }

    private void Rebuild()
    {
        // Each row takes its selection, favourite flag and last ping from the repository, the
        // favourites store and _pings, since rows are not reused between rebuilds.
        var rows = _subRepo.Nodes.Select(n => new ServerRow(n)
        {
            IsSelected = n.Id == _subRepo.SelectedNode?.Id,
            IsFavorite = _favStore.IsFavorite(n.Id),
            Ping = _pings.GetValueOrDefault(n.Id),
        });
        // Option 1 puts nodes without a ping last through int.MaxValue, so pings 80, null and 30
        // order as 30, 80, null. Option 2 sorts by name ignoring case in the current culture. Any
        // other index puts favourites first.
        Nodes = (SortIndex switch
        {
            1 => rows.OrderBy(r => r.Ping ?? int.MaxValue),
            2 => rows.OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase),
            _ => rows.OrderBy(r => r.IsFavorite ? 0 : 1),   // OrderBy устойчив: порядок подписки сохраняется
        }).ToList();
    }

    [RelayCommand]
    private async Task PingAll()
    {
        IsCheckingAll = true;
        // The finally clears IsCheckingAll even if a ping throws. In that case the exception
        // leaves before the re-sort.
        try { await Task.WhenAll(Nodes.Select(PingRow)); }
        finally { IsCheckingAll = false; }
        // Only the ping order depends on the results. In the other orders each row's new Ping
        // already shows in place.
        if (SortIndex == 1) Rebuild();
    }

    /// <summary>
    /// A null row from the view does nothing.
    /// </summary>
    [RelayCommand]
    private Task PingOne(ServerRow? row) => row is null ? Task.CompletedTask : PingRow(row);

    private async Task PingRow(ServerRow row)
    {
        var ms = await _pingService.PingAsync(row.Node);
        // The result goes into _pings first, so a later Rebuild keeps it, and then onto the row
        // that is on screen.
        lock (_pings) _pings[row.Node.Id] = ms;
        row.Ping = ms;
    }

    [RelayCommand]
    private async Task Refresh()
    {
        IsRefreshing = true;
        // The old banner is cleared before the request so that a stale result does not show during
        // the refresh.
        RefreshResultMessage = null;
        bool ok;
        try { ok = await _subRepo.RefreshAsync(); }
        finally { IsRefreshing = false; }
        // The repository's own LoadError wins over the generic failure text. With no error and ok
        // true, the banner reports Nodes.Count as it stands at this moment.
        var error = _subRepo.LoadError ?? (ok ? null : Loc.T("Не удалось обновить список серверов"));
        RefreshResultIsError = error != null;
        RefreshResultMessage = error ?? string.Format(Loc.T("Список обновлён: {0} узлов"), Nodes.Count);
    }

    [RelayCommand]
    private void DismissRefreshResult() => RefreshResultMessage = null;

    [RelayCommand]
    private void Select(ServerRow? row)
    {
        // Only the repository is changed here; row highlighting follows through OnRepoChanged.
        if (row != null) _subRepo.SelectedNode = row.Node;
    }

    [RelayCommand]
    private void ToggleFavorite(ServerRow? row)
    {
        if (row is null) return;
        _favStore.Toggle(row.Node.Id);
        // A rebuild is needed because favourites drive the default order as well as each row's
        // IsFavorite.
        Rebuild();
    }

    [RelayCommand]
    private void RemoveCustomNode(ServerRow? row)
    {
        // Only custom rows are handled; null and subscription rows are ignored. Rows are not
        // edited here; they follow the repository after ReloadCustomNodes.
        if (row is not { IsCustom: true }) return;
        _customStore.Remove(row.Node.Id);
        _subRepo.ReloadCustomNodes();
    }
}

/// Строка списка серверов.
public sealed partial class ServerRow(VlessNode node) : ObservableObject
{
    public VlessNode Node { get; } = node;
    public string Code => Node.CountryCode;
    public string DisplayName => Node.Name;
    public bool IsCustom => Node.IsCustom;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isFavorite;
    /// <summary>
    /// Raising PingNumber together with Ping keeps the shown text in step with the value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PingNumber))] private int? _ping;
    /// <summary>
    /// For example, 42 shows as "42 " followed by the localized unit, and null shows as a dash.
    /// </summary>
    public string PingNumber => Ping is { } ms ? $"{ms} " + Loc.T("мс") : "—";
}
