/*
 * Rules of the app's own controls: the code cells take typed and pasted digits and raise Completed
 * once, PagedItems pages a long list, a segment click selects and runs SelectCommand,
 * CountryCodeText's Text is its Code, and the winter garland and flakes are drawn where they hang and fall.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.Controls;

namespace TorvaRo.Tests;

public class ControlsTests
{
    /// <summary>
    /// A minimal change-notifying source, so the test can see SegmentedControl write its index back
    /// through a binding.
    /// </summary>
    private sealed class Holder : INotifyPropertyChanged
    {
        private int _index;
        public int Index { get => _index; set { _index = value; PropertyChanged?.Invoke(this, new(nameof(Index))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// RunJobs drains queued dispatcher work and UpdateLayout forces measure and arrange, so Bounds
    /// and visual children exist before the test clicks or queries them.
    /// </summary>
    private static Window Show(Control content)
    {
        var window = new Window { Width = 500, Height = 700, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window;
    }

    // The frame's pixels that are not the black background, with how far apart their colour channels
    // are (0 for grey); the first frame captured may still be the one drawn before the last change.
    private static List<(int X, int Y, int Spread)> Lit(Window window)
    {
        window.CaptureRenderedFrame()?.Dispose();
        using var frame = window.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        // Copies the whole locked buffer: a row can be wider than Width × 4 bytes, so each pixel
        // is found by RowBytes per row.
        var bytes = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, bytes, 0, bytes.Length);
        var lit = new List<(int, int, int)>();
        for (int y = 0; y < fb.Size.Height; y++)
            for (int x = 0; x < fb.Size.Width; x++)
            {
                int i = y * fb.RowBytes + x * 4;
                // Reads four bytes per pixel but uses only the first three, so alpha plays no
                // part.
                int[] c = [bytes[i], bytes[i + 1], bytes[i + 2]];
                // A pixel counts as lit when its three channels sum to more than 60; for example
                // (255, 40, 40) sums to 335 with spread 215, while grey (90, 90, 90) has spread 0.
                if (c.Sum() > 60) lit.Add((x, y, c.Max() - c.Min()));
            }
        return lit;
    }

    private static void Click(Window window, Control target)
    {
        // Clicks the centre of the target in window coordinates; TranslatePoint gives null when
        // the target is not under the window, and .Value then throws.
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
        // Types 1, 2, 3, 4 and 9; the backspace removes the 9, which leaves "1234".
        foreach (var d in "12349") window.KeyTextInput(d.ToString());
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        Assert.Equal("1234", otp.Code);
        // "a" is not a digit and is dropped, so after "5" only five cells are filled and Completed
        // has not fired.
        window.KeyTextInput("a");
        window.KeyTextInput("5");
        Assert.Equal(0, completed);
        // "6" fills the sixth cell and raises Completed; "7" then finds no free cell, so Code
        // stays "123456" and the count stays at 1.
        window.KeyTextInput("6");
        window.KeyTextInput("7");
        Assert.Equal("123456", otp.Code);
        Assert.Equal(1, completed);

        // Clearing the code lets the cells complete a second time.
        otp.Code = "";
        // The clipboard text has a label and a space; the paste keeps only the digits, giving
        // "654321" and a second Completed.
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
        // In the 500×700 window a page holds ten rows, so the 20 items make two pages.
        Assert.Equal(Enumerable.Range(0, 10), Shown());
        Rectangle Sep(int i) => list.ContainerFromIndex(i)!.GetVisualDescendants().OfType<Rectangle>().Single();
        // The first row on a page hides its separator line, and the rows after it show theirs.
        Assert.False(Sep(0).IsVisible);
        Assert.True(Sep(1).IsVisible);

        var pager = list.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("pagerBtn")).ToArray();
        Assert.Equal(2, pager.Length);
        // The second pager button moves to the next page.
        Click(window, pager[1]);
        Assert.Equal(Enumerable.Range(10, 10), Shown());
        // Row 10 is now first on the page, so its separator hides and row 0's shows again: hiding
        // follows the position on the page, not the item index.
        Assert.False(Sep(10).IsVisible);
        Assert.True(Sep(11).IsVisible);
        Assert.True(Sep(0).IsVisible);

        // A short height takes fewer rows per page.
        list.Height = 120;
        Dispatcher.UIThread.RunJobs();
        // At 120 px high a page fits only a few rows, and at least one.
        Assert.InRange(Shown().Length, 1, 4);

        // Rows chosen by type through DataTemplates.
        var typed = new PagedItems { ItemsSource = new object[] { "a", 7 } };
        typed.DataTemplates.Add(new FuncDataTemplate<int>((n, _) => new TextBlock { Text = $"#{n}" }));
        Show(typed);
        Assert.Contains(typed.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "#7");
        // Two items fit on one page, so no pager button is visible.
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
        // Clicking the third segment sets SelectedIndex, the bound Holder.Index and the command
        // argument all to 2, and marks that segment "selected".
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
        // Code and Text are one and the same property object, so writing either is read back
        // through the other; the default is "ZZ".
        Assert.Same(CountryCodeText.CodeProperty, CountryCodeText.TextProperty);
    }

    [AvaloniaFact]
    public void Winter_garland_hangs_across_the_top_and_a_flake_is_drawn_whole_where_it_is()
    {
        var garland = new Window { Width = 600, Height = 300, Background = Brushes.Black, Content = new WinterOverlay() };
        garland.Show();
        garland.Activate();
        // Coloured bulbs (flakes are grey) hang along the wire, right across the top.
        var bulbs = Lit(garland).Where(p => p.Spread > 100).ToList();
        garland.Close();

        // One still flake at (200, 150), turned a quarter round.
        var overlay = new WinterOverlay();
        var type = typeof(WinterOverlay);
        // Reflection builds one flake with fixed private fields and adds it to the private _flakes
        // list. Renaming any of these private members breaks the test.
        var flake = Activator.CreateInstance(type.GetNestedType("Flake", BindingFlags.NonPublic)!)!;
        foreach (var (name, value) in new (string, object)[] { ("X", 200.0), ("Y", 150.0), ("Size", 23.0), ("Alpha", 1.0), ("Rot", Math.PI / 2), ("Spr", 1), ("Front", true) })
            flake.GetType().GetField(name)!.SetValue(flake, value);
        ((System.Collections.IList)type.GetField("_flakes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(overlay)!).Add(flake);
        // Sets the scene width to 400, the same as the window width below.
        type.GetField("_sceneWidth", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(overlay, 400.0);
        var snow = new Window { Width = 400, Height = 300, Background = Brushes.Black, Content = overlay };
        snow.Show();
        var lit = Lit(snow);
        snow.Close();

        // Out of season the overlay draws nothing, so both captures must be empty and the test
        // stops here.
        if (!WinterOverlay.InSeason())
        {
            Assert.Empty(bulbs);
            Assert.Empty(lit);
            return;
        }
        // In the 600 px wide window, bulbs must appear in the top 50 px both near the right end
        // and near the left end.
        Assert.Contains(bulbs, p => p.X > 450 && p.Y < 50);
        Assert.Contains(bulbs, p => p.X < 150 && p.Y < 50);
        // The lit pixels must average to within 3 px of (200, 150); a flake cut off on one side
        // would shift that mean.
        Assert.InRange(lit.Average(p => p.X), 197, 203);
        Assert.InRange(lit.Average(p => p.Y), 147, 153);
    }
}
