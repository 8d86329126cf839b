/*
 * The FAQ: questions from the backend grouped under their headers in one list of rows (FaqView
 * picks the template by row type), one answer opened at a time. Back closes the answer, or from
 * the list goes back to the tickets.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvaRo.ViewModels;

public sealed partial class FaqViewModel : ObservableObject
{
    private readonly SupportNavigator _nav;

    public FaqViewModel(SupportNavigator nav)
    {
        _nav = nav;
        _ = LoadAsync();
    }

    /// <summary>FaqHeaderRow and FaqItemUi in display order.</summary>
    public ObservableCollection<object> Rows { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private bool _loading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private bool _loadError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsListOpen), nameof(IsAnswerOpen))] private FaqItemUi? _openedItem;

    public bool IsAnswerOpen => OpenedItem != null;
    public bool IsListOpen => OpenedItem == null;
    public bool IsEmpty => !Loading && !LoadError && Rows.Count == 0;

    public async Task LoadAsync()
    {
        Loading = true;
        LoadError = false;
        Rows.Clear();
        try
        {
            foreach (var group in await _nav.Api.GetFaqAsync())
            {
                Rows.Add(new FaqHeaderRow(group.Name));
                foreach (var item in group.Items) Rows.Add(new FaqItemUi(item.Question, item.Answer));
            }
        }
        catch (Exception) { LoadError = true; }
        finally { Loading = false; }
    }

    [RelayCommand] private Task Retry() => LoadAsync();
    [RelayCommand] private void OpenAnswer(FaqItemUi item) => OpenedItem = item;

    [RelayCommand]
    private void Back()
    {
        if (OpenedItem != null) OpenedItem = null;
        else _nav.ShowList();
    }
}

public sealed record FaqHeaderRow(string Name);
public sealed record FaqItemUi(string Question, string Answer);
