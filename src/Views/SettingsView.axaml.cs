/*
 * Builds in code the row visuals for two lists on the settings view: ping methods and bypassed
 * apps. Each row takes its list item as DataContext. Its buttons reach the list owner's view model
 * through a $parent[ItemsControl] binding and pass the item as the command parameter. Label sizes
 * go through ApplyScaledFontSize, which takes whatever FsExtension yields. The constructor joins
 * all code-built rows (also CodeRows' hour bar, journal event and bypassed site) to their lists,
 * and the click handlers of SettingsView.axaml each call the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using TorvaRo.Services;
using TorvaRo.Utils;
using TorvaRo.ViewModels;

namespace TorvaRo.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // The rows built in code become the lists' item templates.
        var services = new TemplateServices(this);
        HoursList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CodeRows.BuildHourBar(services));
        JournalList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CodeRows.BuildJournalEvent(services));
        PingMethodsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPingMethodItem());
        BypassAppsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBypassAppItem());
        BypassSitesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CodeRows.BuildBypassSiteRow(services));
    }

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    private void OnSystem(object? sender, RoutedEventArgs e) => Vm?.SetThemeMode("auto");
    private void OnLight(object? sender, RoutedEventArgs e) => Vm?.SetThemeMode("light");
    private void OnDark(object? sender, RoutedEventArgs e) => Vm?.SetThemeMode("dark");
    private void OnAccent(object? sender, RoutedEventArgs e) => Vm?.SelectPaletteCommand.Execute(Palettes.DefaultId);
    private void OnStartup(object? sender, RoutedEventArgs e) => Vm?.ToggleAutostart();
    private void OnMinimized(object? sender, RoutedEventArgs e) => Vm?.ToggleStartMinimized();
    private void OnMinimizeToTray(object? sender, RoutedEventArgs e) => Vm?.ToggleMinimizeToTray();
    private void OnLogAutoRotate(object? sender, RoutedEventArgs e) => Vm?.ToggleLogAutoRotate();
    private void OnLimitMb(object? sender, RoutedEventArgs e) => Vm?.NextLogLimit();
    private void OnIntervalH(object? sender, RoutedEventArgs e) => Vm?.NextLogInterval();
    private void OnSetup(object? sender, RoutedEventArgs e) => Vm?.RequestSetup();
    private void OnOpenLog(object? sender, RoutedEventArgs e) => Vm?.OpenLogFolder();
    private void OnOpenDebug(object? sender, RoutedEventArgs e) => Vm?.OpenDebug();

    // A binding made in code has no XAML namespaces: "$parent[ItemsControl]" needs its type named.
    private static Type ItemsControlType(string? ns, string name) => typeof(ItemsControl);

    // What the code-built rows' markup extensions ask for: the parents to look resources up in
    // (this view, then the application, which holds the icons).
    private sealed class TemplateServices(SettingsView view) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        public IEnumerable<object> Parents => Application.Current is { } app ? [view, app] : [view];
        public object? GetService(Type serviceType) => serviceType == typeof(IAvaloniaXamlIlParentStackProvider) ? this : null;
    }

    // Row of the ping method list: radio ring with a selection dot and the method's label.
    private Control BuildPingMethodItem()
    {
        var button = new Button
        {
            Padding = new Thickness(4, 8, 4, 8)
        };
        button.Classes.Add("row");
        // The row's DataContext is the item, so the command comes from the DataContext of the
        // nearest ancestor ItemsControl, and the empty-path binding below passes the item itself
        // as parameter.
        button.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.SelectPingMethodCommand") { TypeResolver = ItemsControlType });
        button.Bind(Button.CommandParameterProperty, new Binding());

        var ring = new Ellipse
        {
            StrokeThickness = 2
        };
        ring.Classes.Add("radioRing");
        // Ring and dot both follow the item's IsSelected: when true the ring gets the on class and
        // the dot is shown, giving the filled marker.
        ring.BindClass("on", new Binding("IsSelected"), null!);

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10
        };
        dot.Bind(Shape.FillProperty, new DynamicResourceExtension("TealDeepBrush"));
        dot.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

        // The unsized ring stretches to fill this 20 by 20 box, and the 10 by 10 dot sits centred
        // on top of it.
        var indicator = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        indicator.Children.Add(ring);
        indicator.Children.Add(dot);

        var label = new TextBlock
        {
            FontWeight = FontWeight.Medium
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        ApplyScaledFontSize(label, 13);
        label.Margin = new Thickness(12, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        content.Children.Add(indicator);
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    // Row of the bypassed apps list: separator, app name and a remove button.
    private Control BuildBypassAppItem()
    {
        var separator = new Rectangle();
        separator.Classes.Add("hair");
        separator.Classes.Add("pagedSep");

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        // An empty-path binding shows the item itself as the name, so each bypass list item is
        // used directly as the text.
        name.Bind(TextBlock.TextProperty, new Binding());
        ApplyScaledFontSize(name, 14);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;

        // The icon is looked up once per row; if IconClose is missing or not a Geometry, the as
        // cast leaves Data null and no glyph is drawn.
        var icon = new Path
        {
            Data = this.FindResource("IconClose") as Geometry,
            Width = 12,
            Height = 12
        };
        icon.Classes.Add("icon");

        var iconHost = new Border();
        iconHost.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("FlowRadius"));
        iconHost.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HairBrush"));
        iconHost.Child = icon;

        var removeButton = new Button
        {
            Width = 28,
            Height = 28,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // The name takes the star column and the button the Auto column, so long names are trimmed
        // with an ellipsis rather than pushing the button out.
        Grid.SetColumn(removeButton, 1);
        removeButton.Classes.Add("bare");
        removeButton.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.RemoveBypassAppCommand") { TypeResolver = ItemsControlType });
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Content = iconHost;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(14, 10, 10, 10)
        };
        grid.Children.Add(name);
        grid.Children.Add(removeButton);

        var panel = new StackPanel();
        panel.Children.Add(separator);
        panel.Children.Add(grid);
        return panel;
    }

    private static void ApplyScaledFontSize(TextBlock text, double size)
    {
        // A binding result is attached to FontSize and a double is set once; any other result
        // leaves the font size unchanged.
        var value = new FsExtension(size).ProvideValue(null!);
        if (value is IBinding binding)
            text.Bind(TextBlock.FontSizeProperty, binding);
        else if (value is double fontSize)
            text.FontSize = fontSize;
    }
}
