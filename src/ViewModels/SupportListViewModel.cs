/*
 * The support window's start page: the user's tickets on two tabs (open / closed), loaded page by
 * page from the backend, with empty / error / retry states, and the ways on: a ticket's chat, a new
 * ticket, the FAQ.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class SupportListViewModel(SupportNavigator nav) : ObservableObject
{
    public const int PageSize = 20;
    private int _page;

    public IReadOnlyList<string> TabLabels { get; } = [Loc.T("Мои обращения"), Loc.T("Закрытые")];
    public ObservableCollection<TicketListItem> Tickets { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmptyText))] private int _tab;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowTickets), nameof(ShowLoadMore))] private bool _loading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowTickets), nameof(ShowLoadMore))] private bool _loadError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLoadMore))] private bool _loadingMore;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLoadMore))] private bool _hasMore;

    public bool ShowEmpty => !Loading && !LoadError && Tickets.Count == 0;
    public bool ShowTickets => !Loading && !LoadError && Tickets.Count > 0;
    public bool ShowLoadMore => HasMore && !Loading && !LoadError && !LoadingMore;
    public string EmptyText => Tab == 0 ? Loc.T("Открытых обращений нет") : Loc.T("Закрытых обращений нет");

    /// <summary>Loads the first page of the current tab again.</summary>
    public async Task LoadAsync()
    {
        Loading = true;
        LoadError = false;
        Tickets.Clear();
        _page = 0;
        try { await LoadPageAsync(); }
        catch (Exception) { LoadError = true; }
        finally { Loading = false; }
    }

    private async Task LoadPageAsync()
    {
        var tab = Tab;
        var page = await nav.Api.GetSupportTicketsAsync(tab == 1, _page + 1, PageSize);
        if (tab != Tab) return;   // the tab changed meanwhile: its own load fills the list
        _page++;
        foreach (var t in page.Items) Tickets.Add(new TicketListItem(t));
        HasMore = page.HasMore;
    }

    /// <summary>Synchronous, so a tab click is taken even while the other tab is still loading.</summary>
    [RelayCommand]
    private void SelectTab(int tab)
    {
        Tab = tab;
        _ = LoadAsync();
    }

    [RelayCommand] private Task Retry() => LoadAsync();

    [RelayCommand]
    private async Task LoadMore()
    {
        LoadingMore = true;
        try { await LoadPageAsync(); }
        catch (Exception) { LoadError = true; }
        finally { LoadingMore = false; }
    }

    [RelayCommand] private void OpenTicket(TicketListItem item) => nav.OpenTicket(item.Ticket);
    [RelayCommand] private void NewTicket() => nav.Current = new NewTicketViewModel(nav);
    [RelayCommand] private void OpenFaq() => nav.Current = new FaqViewModel(nav);
}

/// <summary>One row of the tickets list.</summary>
public sealed class TicketListItem(SupportTicket ticket)
{
    public SupportTicket Ticket => ticket;
    public string Title => ticket.Title;
    public string? LastMessage => ticket.LastMessage;
    public bool IsClosed => ticket.IsClosed;
    public string StatusLabel => IsClosed ? Loc.T("Закрыто") : Loc.T("Открыто");
    public string DateLabel => ticket.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public int UnreadCount => ticket.UnreadCount;
    public bool HasUnread => UnreadCount > 0;
}
