/*
 * Recolours the connect screen from the view model's connection state and the active theme by
 * overwriting four brushes in the control's own resources. ApplyState does all of this, and it
 * runs when the data context changes, on attach, on theme change and when either connection flag
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using System.ComponentModel;

namespace TorvaRo.Views;

public partial class ConnectView : UserControl
{
    private ConnectViewModel? _vm;

    public ConnectView()
    {
        // These entries are set before InitializeComponent so that markup lookups of these keys
        // find them while the layout loads.
        Resources["LightBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF4F5F2));
        Resources["DarkTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2A3430));
        Resources["SecondaryTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF5F6A65));
        Resources["AccentTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF4F6358));

        InitializeComponent();

        // Each new view model is subscribed in place of the old one, and the colours are recomputed
        // straight away so they match it.
        DataContextChanged += (_, _) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as ConnectViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
            ApplyState();
        };

        AttachedToVisualTree += (_, _) =>
        {
            if (ThemeService.Current is { } theme)
                theme.Changed += ApplyState;
            ApplyState();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (ThemeService.Current is { } theme)
                theme.Changed -= ApplyState;
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ConnectViewModel.IsConnected)
                          or nameof(ConnectViewModel.IsConnecting))
            ApplyState();
    }

    // Tapping the country code advances to the next server.
    private void OnCodePressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ConnectViewModel vm)
            vm.NextServerCommand.Execute(null);
    }

    // Resolve a theme resource color for the current theme, with a fallback.
    private Color Res(string key)
    {
        // Looks the key up for ActualThemeVariant, so light and dark variants resolve separately;
        // a non-solid brush also falls back.
        if (this.TryFindResource(key, ActualThemeVariant, out var raw)
            && raw is SolidColorBrush brush)
            return brush.Color;
        return Colors.Magenta; // unmistakable if a key ever goes missing
    }

    private void ApplyState()
    {
        if (DataContext is not ConnectViewModel vm) return;

        // Connected outranks connecting: with both flags true the state is 2.
        int state = vm.IsConnected ? 2 : (vm.IsConnecting ? 1 : 0);

        var fill = state switch
        {
            1 => Res("HomeBusyFillBrush"),
            2 => Res("HomeOnFillBrush"),
            _ => Res("SurfaceBaseBrush"),
        };
        var ink = state switch
        {
            1 => Res("HomeBusyInkBrush"),
            2 => Res("HomeOnInkBrush"),
            _ => Res("TextPrimaryBrush"),
        };
        // Busy and on reuse the ink at alpha 200 of 255 for muted text, while off uses the theme's
        // secondary text colour.
        var mute = state == 0
            ? Res("TextSecondaryBrush")
            : Color.FromArgb(200, ink.R, ink.G, ink.B);
        var btn = state == 1 ? Res("HomeBusyBtnBrush") : Res("InkBtnBrush");

        // Fresh brushes replace the entries, so anything looking these keys up picks up the new
        // colours.
        Resources["HomeFillBrush"] = new SolidColorBrush(fill);
        Resources["HomeInkBrush"] = new SolidColorBrush(ink);
        Resources["HomeMutBrush"] = new SolidColorBrush(mute);
        Resources["HomeBtnBrush"] = new SolidColorBrush(btn);
    }
}
