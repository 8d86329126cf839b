/*
 * Holds what the support window shows: the current support view model (list, chat, new ticket or
 * FAQ), the API client, the subscription-id source and the window's storage provider for the file
 * pickers. The list is kept, so its tab survives a trip to a chat and back, and reloads each time.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class SupportNavigator : ObservableObject
{
    public SupportNavigator(ApiClient api, Func<string?>? subscriptionIdSource)
    {
        Api = api;
        SubscriptionIdSource = subscriptionIdSource;
        List = new SupportListViewModel(this);
    }

    public ApiClient Api { get; }
    public Func<string?>? SubscriptionIdSource { get; }
    public SupportListViewModel List { get; }
    /// <summary>Set by the window; null when there is none (the pickers then do nothing).</summary>
    public IStorageProvider? Storage { get; set; }

    [ObservableProperty] private object? _current;

    public void ShowList()
    {
        Current = List;
        _ = List.LoadAsync();
    }

    public void OpenTicket(SupportTicket ticket) => Current = new TicketChatViewModel(this, ticket);
}
