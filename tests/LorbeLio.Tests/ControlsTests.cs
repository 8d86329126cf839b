/*
 * Rules of the app's own controls: the code cells take typed and pasted digits and raise Completed
 * once, PagedItems pages a long list, a segment click selects and runs SelectCommand, and
 * CountryCodeText's Text is its Code.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Controls;

namespace TorvaRo.Tests;

public class ControlsTests
{
    private sealed class Holder : INotifyPropertyChanged
    {
        private int _index;
        public int Index { get => _index; set { _index = value; PropertyChanged?.Invoke(this, new(nameof(Index))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private static Window Show(Control content)
    {
        var window = new Window { Width = 500, Height = 700, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window;
    }

    private static void Click(Window window, Control target)
    {
        var p = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    [AvaloniaFact]
    public async Task Otp_takes_typed_and_pasted_code_and_completes_once()
    {
        var otp = new OtpInput();
        var window = Show(otp);
        var completed = 0;
        otp.Completed += () => completed++;
        otp.FocusFirst();
        foreach (var d in "12349") window.KeyTextInput(d.ToString());
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        Assert.Equal("1234", otp.Code);
        window.KeyTextInput("a");
        window.KeyTextInput("5");
        Assert.Equal(0, completed);
        window.KeyTextInput("6");
        window.KeyTextInput("7");
        Assert.Equal("123456", otp.Code);
        Assert.Equal(1, completed);

        otp.Code = "";
        await window.Clipboard!.SetTextAsync("Код: 654 321");
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("654321", otp.Code);
        Assert.Equal(2, completed);
    }

    [AvaloniaFact]
    public void PagedItems_pages_a_long_list()
    {
        var list = new PagedItems
        {
            ItemsSource = Enumerable.Range(0, 20).ToList(),
            ItemTemplate = new FuncDataTemplate<int>((n, _) => new StackPanel
            {
                Children = { new Rectangle { Height = 1, Classes = { "pagedSep" } }, new TextBlock { Text = $"row {n}" } },
            }),
        };
        var window = Show(list);
        int[] Shown() => list.GetRealizedContainers().Where(c => c.IsVisible).Select(list.IndexFromContainer).ToArray();
        Assert.Equal(Enumerable.Range(0, 10), Shown());
        Rectangle Sep(int i) => list.ContainerFromIndex(i)!.GetVisualDescendants().OfType<Rectangle>().Single();
        Assert.False(Sep(0).IsVisible);
        Assert.True(Sep(1).IsVisible);

        var pager = list.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("pagerBtn")).ToArray();
        Assert.Equal(2, pager.Length);
        Click(window, pager[1]);
        Assert.Equal(Enumerable.Range(10, 10), Shown());
        Assert.False(Sep(10).IsVisible);
        Assert.True(Sep(11).IsVisible);
        Assert.True(Sep(0).IsVisible);

        // A short height takes fewer rows per page.
        list.Height = 120;
        Dispatcher.UIThread.RunJobs();
        Assert.InRange(Shown().Length, 1, 4);

        // Rows chosen by type through DataTemplates.
        var typed = new PagedItems { ItemsSource = new object[] { "a", 7 } };
        typed.DataTemplates.Add(new FuncDataTemplate<int>((n, _) => new TextBlock { Text = $"#{n}" }));
        Show(typed);
        Assert.Contains(typed.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "#7");
        Assert.False(typed.GetVisualDescendants().OfType<Border>().Any(b => b.Classes.Contains("pagerBtn") && b.IsEffectivelyVisible));
    }

    [AvaloniaFact]
    public void Segment_click_selects_and_runs_command()
    {
        var holder = new Holder();
        int? ran = null;
        var seg = new SegmentedControl
        {
            ItemsSource = new[] { "Все", "Избранные", "Свои" },
            SelectCommand = new RelayCommand<int>(i => ran = i),
        };
        seg.Bind(SegmentedControl.SelectedIndexProperty, new Binding(nameof(Holder.Index)) { Source = holder });
        var window = Show(seg);
        var segments = seg.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("seg")).ToArray();
        Assert.Equal(3, segments.Length);
        Click(window, segments[2]);
        Assert.Equal(2, seg.SelectedIndex);
        Assert.Equal(2, holder.Index);
        Assert.Equal(2, ran);
        Assert.True(segments[2].Classes.Contains("selected"));
    }

    [AvaloniaFact]
    public void CountryCode_text_is_the_code()
    {
        var text = new CountryCodeText();
        Assert.Equal("ZZ", text.Text);
        text.Text = "DE";
        Assert.Equal("DE", text.Code);
        text.Code = "FR";
        Assert.Equal("FR", text.Text);
        Assert.Same(CountryCodeText.CodeProperty, CountryCodeText.TextProperty);
    }
}
