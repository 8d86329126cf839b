/*
 * Keeps the chat pinned to its newest message by following the TicketChatViewModel set as data
 * context and scrolling to the end whenever its Messages collection changes.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;
using TorvaRo.ViewModels;

namespace TorvaRo.Views;

public partial class TicketChatView : UserControl {
    TicketChatViewModel? _vm;

    public TicketChatView() {
        InitializeComponent();
        DataContextChanged += (_, _) => {
            // Unhooks the previous view model so its changes stop scrolling this view.
            if (_vm != null) _vm.Messages.CollectionChanged -= OnMessagesChanged;
            _vm = DataContext as TicketChatViewModel;
            if (_vm != null) _vm.Messages.CollectionChanged += OnMessagesChanged;
        };
    }

    void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) {
        // Posting at Background priority lets layout measure the new items first, so the end
        // reached includes them.
        Dispatcher.UIThread.Post(() => MessagesScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

}
