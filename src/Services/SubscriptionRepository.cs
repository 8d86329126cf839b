/*
 * The account's subscription as the screens see it: the subscription info, the broadcasts, the node
 * list (subscription nodes then custom nodes) and the selected node. RefreshAsync asks the backend
 * (which also records this device), downloads the node list when the subscription is active and
 * keeps a readable reason when something is missing. The selected node is kept in the app's data
 * folder, so it is there right after a restart. ClearAccount drops everything of the account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorvaRo.Models;

namespace TorvaRo.Services;

public sealed class SubscriptionRepository : ObservableObject
{
    private readonly SubscriptionService _service;
    private readonly CustomNodeStore _customStore;
    private List<VlessNode> _subscriptionNodes = new();
    private Task<bool>? _refresh;
    private bool _subscriptionLoaded;   // список узлов подписки актуален (иначе выбранный узел подписки не трогаем)

    private SubscriptionInfo? _subscription;
    private IReadOnlyList<Broadcast> _broadcasts = Array.Empty<Broadcast>();
    private IReadOnlyList<VlessNode> _nodes = Array.Empty<VlessNode>();
    private VlessNode? _selectedNode;
    private string? _loadError;

    private static string SelectedPath => SecretFile.PathFor("selected-node.json");

    public SubscriptionRepository(ApiClient api, SubscriptionService service, CustomNodeStore customStore)
    {
        Api = api;
        _service = service;
        _customStore = customStore;
        _selectedNode = SecretFile.ReadJson<VlessNode>(SelectedPath);
        ReloadCustomNodes();
    }

    public ApiClient Api { get; }
    public SubscriptionInfo? Subscription { get => _subscription; private set => SetProperty(ref _subscription, value); }
    public IReadOnlyList<Broadcast> Broadcasts { get => _broadcasts; private set => SetProperty(ref _broadcasts, value); }
    public IReadOnlyList<VlessNode> Nodes { get => _nodes; private set => SetProperty(ref _nodes, value); }
    public string? LoadError { get => _loadError; private set => SetProperty(ref _loadError, value); }

    /// <summary>Выбранный узел; хранится между запусками.</summary>
    public VlessNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            if (!SetProperty(ref _selectedNode, value)) return;
            try { SecretFile.WriteJson(SelectedPath, value); }
            catch { }
        }
    }

    /// <summary>Обновляет подписку, узлы и оповещения; true — всё загружено. Не бросает.</summary>
    public Task<bool> RefreshAsync() => _refresh is { IsCompleted: false } ? _refresh : _refresh = RunRefreshAsync();

    private async Task<bool> RunRefreshAsync()
    {
        try
        {
            if (!Api.Tokens.IsLoggedIn) return false;
            var sub = await Api.GetSubscriptionAsync(_service.HwidProvider.Hwid, _service.HwidProvider.DeviceName);
            Subscription = sub;
            _subscriptionLoaded = true;
            string? error = null;
            if (sub.IsActive && !string.IsNullOrEmpty(sub.SubscriptionUrl))
            {
                _subscriptionNodes = await _service.FetchNodesAsync(sub.SubscriptionUrl);
                if (_subscriptionNodes.Count == 0) error = Loc.T("В подписке нет серверов");
            }
            else
            {
                _subscriptionNodes = new();
                error = Loc.T("Нет активной подписки");
            }
            ReloadCustomNodes();
            try { Broadcasts = await Api.GetBroadcastsAsync(); }
            catch (ApiException) { /* оповещения не мешают подписке */ }
            LoadError = error;
            return error == null;
        }
        catch (Exception ex)
        {
            LoadError = ex is ApiException ? ex.Message : Loc.T("Не удалось обновить подписку");
            return false;
        }
    }

    /// <summary>Пересобирает список после изменений CustomNodeStore.</summary>
    public void ReloadCustomNodes()
    {
        Nodes = _subscriptionNodes.Concat(_customStore.All).ToList();
        // Тот же узел из нового списка; пропавший — заменяется первым доступным.
        var selected = _selectedNode;
        if (selected != null && Nodes.FirstOrDefault(n => n.Id == selected.Id) is { } same)
            SelectedNode = same;
        else if (selected == null || selected.IsCustom || _subscriptionLoaded)
            SelectedNode = Nodes.FirstOrDefault();
    }

    /// <summary>Выход из аккаунта: подписка, узлы подписки, оповещения и срок — больше не его.</summary>
    public void ClearAccount()
    {
        Subscription = null;
        Broadcasts = Array.Empty<Broadcast>();
        _subscriptionNodes = new();
        _subscriptionLoaded = false;
        LoadError = null;
        if (_selectedNode is { IsCustom: false }) SelectedNode = null;
        ReloadCustomNodes();
        SubscriptionPeriod.Clear();
    }
}
