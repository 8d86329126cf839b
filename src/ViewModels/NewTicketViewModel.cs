/*
 * The new-ticket form: loads the queues and the active ticket (an open ticket blocks a new one and
 * is offered instead), checks that the message is not empty, creates the ticket with the
 * subscription id of the source delegate and opens its chat.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class NewTicketViewModel : ObservableObject
{
    private readonly SupportNavigator _nav;

    public NewTicketViewModel(SupportNavigator nav)
    {
        _nav = nav;
        // Loading starts from the constructor without being awaited; failures end up in
        // ErrorMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<QueueRow> Queues { get; } = [];
    /// <summary>
    /// The picker is shown only for two or more queues; with one queue it is still preselected and
    /// used.
    /// </summary>
    public bool ShowQueuePicker => Queues.Count > 1;
    public bool CanCreate => ActiveTicket == null;
    public bool HasActiveTicketId => ActiveTicket != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate), nameof(HasActiveTicketId))]
    private SupportTicket? _activeTicket;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string _subject = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _submitting;

    public async Task LoadAsync()
    {
        Loading = true;
        try
        {
            // The active ticket is fetched before the queues, so if that request throws, no queues
            // are loaded.
            ActiveTicket = await _nav.Api.GetActiveSupportTicketAsync();
            foreach (var q in await _nav.Api.GetSupportQueuesAsync()) Queues.Add(new QueueRow(q));
            // The first queue is preselected, so Submit sends a queue id whenever any queue
            // exists; with none, the id is null.
            if (Queues.Count > 0) Queues[0].IsSelected = true;
            // ShowQueuePicker depends on the collection, not on an observable field, so its change
            // is raised by hand.
            OnPropertyChanged(nameof(ShowQueuePicker));
        }
        catch (Exception ex) { ErrorMessage = Readable(ex); }
        finally { Loading = false; }
    }

    [RelayCommand] private void Back() => _nav.ShowList();
    [RelayCommand] private void OpenActiveTicket() { if (ActiveTicket != null) _nav.OpenTicket(ActiveTicket); }

    [RelayCommand]
    private void SelectQueue(QueueRow row)
    {
        // Keeps a single selection by setting every chip's flag from a reference comparison with
        // the tapped row.
        foreach (var q in Queues) q.IsSelected = q == row;
    }

    [RelayCommand]
    private async Task Submit()
    {
        // A message of only whitespace is rejected before any request; an empty subject is
        // allowed.
        if (string.IsNullOrWhiteSpace(Message))
        {
            ErrorMessage = Loc.T("Напишите сообщение");
            return;
        }
        Submitting = true;
        ErrorMessage = null;
        try
        {
            var queue = Queues.FirstOrDefault(q => q.IsSelected)?.Queue.Id;
            // Subject and message are trimmed. The subscription id is null when no source delegate
            // is set, and the new ticket's chat opens only after creation succeeds.
            var ticket = await _nav.Api.CreateSupportTicketAsync(queue, Subject.Trim(), Message.Trim(), _nav.SubscriptionIdSource?.Invoke());
            _nav.OpenTicket(ticket);
        }
        catch (Exception ex) { ErrorMessage = Readable(ex); }
        finally { Submitting = false; }
    }

    /// <summary>
    /// ApiException texts are shown as they are; any other failure gets the generic support
    /// message.
    /// </summary>
    private static string Readable(Exception ex) => ex is ApiException ? ex.Message : Loc.T("Не удалось связаться с поддержкой");
}

/// <summary>A support queue chip of the form.</summary>
public sealed partial class QueueRow(SupportQueue queue) : ObservableObject
{
    public SupportQueue Queue => queue;
    public string Name => queue.Name;
    [ObservableProperty] private bool _isSelected;
}
