/*
 * Creates in code the controls for one list row: a thin separator above a two-column grid that
 * holds a stack of text and a remove button. BuildBypassSiteRow receives the service provider that markup
 * extensions need, and it passes their results to SetOrBind, which either binds each result or
 * sets it. The text and the command parameter bind to the row's own DataContext, and the command
 * comes from the DataContext of the enclosing ItemsControl. The returned StackPanel sets no
 * DataContext, so every binding resolves against whatever DataContext the caller assigns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TorvaRo.Views {
    
    
    public partial class SettingsView : UserControl {
        
        private partial class CodeRows {
            
            public static object BuildBypassSiteRow(IServiceProvider serviceProvider) {
                var root = new StackPanel();
                
                // <Rectangle Classes="hair pagedSep"/>
                var separator = new Avalonia.Controls.Shapes.Rectangle();
                root.Children.Add(separator);
                separator.Classes.Add("hair");
                separator.Classes.Add("pagedSep");
                
                // <Grid ColumnDefinitions="*,Auto" Margin="14 10 10 10">
                var row = new Grid();
                root.Children.Add(row);
                // The star column takes the space the button column leaves over. The Auto column
                // fits the button, 28 wide plus a 12 left margin, which makes it 40. In a row 300
                // wide, the 14 and 10 side margins leave 276, so the text column gets 236.
                row.ColumnDefinitions = new ColumnDefinitions() {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };
                row.Margin = new Thickness(14, 10, 10, 10);
                
                // <StackPanel VerticalAlignment="Center">
                var texts = new StackPanel();
                row.Children.Add(texts);
                texts.VerticalAlignment = VerticalAlignment.Center;
                
                // <TextBlock Text="{Binding Shown}" FontWeight="SemiBold" FontSize="{u:Fs 14}" TextTrimming="CharacterEllipsis"/>
                var title = new TextBlock();
                texts.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Shown"));
                title.FontWeight = FontWeight.SemiBold;
                // The font-size extension's result may be a binding or a plain value, so it goes
                // through SetOrBind rather than a direct assignment.
                SetOrBind(title, TextBlock.FontSizeProperty, new TorvaRo.Utils.FsExtension(14).ProvideValue(serviceProvider));
                // Without trimming, a long site name would push into the button column instead of
                // ending in an ellipsis.
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                
                // <TextBlock Classes="muted" Text="{c:T 'вместе с поддоменами'}" FontSize="{u:Fs 11}" Margin="0 1 0 0"/>
                var hint = new TextBlock();
                texts.Children.Add(hint);
                hint.Classes.Add("muted");
                // The hint text comes from the translation extension's ProvideValue, so it is
                // handled the same way as the font sizes.
                SetOrBind(hint, TextBlock.TextProperty, new TorvaRo.Controls.TExtension("вместе с поддоменами").ProvideValue(serviceProvider));
                SetOrBind(hint, TextBlock.FontSizeProperty, new TorvaRo.Utils.FsExtension(11).ProvideValue(serviceProvider));
                hint.Margin = new Thickness(0, 1, 0, 0);
                
                // <Button Grid.Column="1" Classes="bare" Width="28" Height="28" Margin="12 0 0 0"
                //         Command="{Binding $parent[ItemsControl].DataContext.RemoveBypassCommand}" CommandParameter="{Binding}">
                var removeButton = new Button();
                row.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 1);
                removeButton.Classes.Add("bare");
                removeButton.Width = 28;
                removeButton.Height = 28;
                removeButton.Margin = new Thickness(12, 0, 0, 0);
                // FindAncestor walks up the tree to the nearest ItemsControl and reads the command
                // from that control's DataContext. The row's own DataContext is the entry itself,
                // which the binding does not use as the command source.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveBypassCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                // A binding with no path passes the row's DataContext, so the remove command is
                // told which entry to remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                
                // <Border CornerRadius="{DynamicResource FlowRadius}" Background="{DynamicResource HairBrush}">
                var iconBorder = new Border();
                removeButton.Content = iconBorder;
                // Dynamic resources stay bound, so the corner radius and the background follow any
                // later change to those resources.
                iconBorder.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("FlowRadius"));
                iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HairBrush"));
                
                // <Path Classes="icon" Data="{StaticResource IconClose}" Width="12" Height="12"/>
                var icon = new Avalonia.Controls.Shapes.Path();
                iconBorder.Child = icon;
                icon.Classes.Add("icon");
                // The static resource is looked up once, when the row is built, through the same
                // service provider.
                SetOrBind(icon, Avalonia.Controls.Shapes.Path.DataProperty, new StaticResourceExtension("IconClose").ProvideValue(serviceProvider));
                icon.Width = 12;
                icon.Height = 12;
                
                return root;
            }
            
            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value) {
                // A binding keeps the property updating as its source changes, while any other
                // value is written once with SetValue.
                if (value is IBinding binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
