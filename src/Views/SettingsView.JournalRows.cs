/*
 * Builds two list item templates in code: BuildHourBar makes one bar of an hourly chart, and BuildJournalEvent
 * makes one row of a connection-event list. Each element is wrapped in BeginInit and EndInit, and
 * a child's EndInit always comes before its parent's. BuildJournalEvent passes its service provider to each
 * font-size extension and sends the result through ApplyFontSize. All values come from bindings on
 * the item's data context: Height and Level for a bar, and Time, Level, Title, Text and HasText
 * for a row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TorvaRo.Converters;
using TorvaRo.Utils;

namespace TorvaRo.Views {
    
    
    public partial class SettingsView : Avalonia.Controls.UserControl {
        
        private partial class CodeRows {
            
            public static object BuildHourBar(IServiceProvider serviceProvider) {
                var bar = new Border();
                bar.BeginInit();
                // The height comes straight from the item. Bottom alignment makes bars of
                // different heights share one baseline and grow upward.
                bar.Bind(Layoutable.HeightProperty, new Binding("Height"));
                bar.VerticalAlignment = VerticalAlignment.Bottom;
                bar.Margin = new Thickness(1.5, 0, 1.5, 0);
                bar.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("FlowRadius"));
                // Every bar always carries the "hour" class. The three bindings below add or
                // remove one more class depending on Level.
                bar.Classes.Add("hour");
                // Each class is switched on the value Conv.StringIn returns for Level and the
                // given parameter, so styles can target issue, empty or future hours.
                bar.BindClass("issue", new Binding("Level") {
                    Converter = Conv.StringIn,
                    ConverterParameter = "issue"
                }, null);
                bar.BindClass("empty", new Binding("Level") {
                    Converter = Conv.StringIn,
                    ConverterParameter = "empty"
                }, null);
                bar.BindClass("future", new Binding("Level") {
                    Converter = Conv.StringIn,
                    ConverterParameter = "future"
                }, null);
                bar.EndInit();
                return bar;
            }
            
            public static object BuildJournalEvent(IServiceProvider serviceProvider) {
                // The root stacks a thin separator above the event row, so every row is drawn with
                // its own separator line.
                var root = new StackPanel();
                root.BeginInit();

                var separator = new Rectangle();
                separator.BeginInit();
                root.Children.Add(separator);
                separator.Classes.Add("hair");
                separator.Classes.Add("pagedSep");
                separator.EndInit();

                var grid = new Grid();
                grid.BeginInit();
                root.Children.Add(grid);
                // There are three columns: a fixed 44-pixel column for the time, an auto-sized
                // column for the dot, and a star column that takes all remaining width for the
                // text.
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(44, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                };
                grid.Margin = new Thickness(14, 10, 14, 10);

                var timeText = new TextBlock();
                timeText.BeginInit();
                // The time block sets no column, so it stays in column 0.
                grid.Children.Add(timeText);
                timeText.Bind(TextBlock.TextProperty, new Binding("Time"));
                timeText.FontWeight = FontWeight.Bold;
                // The extension may return either a binding or a plain value, so ApplyFontSize
                // handles both.
                ApplyFontSize(timeText, new FsExtension(12).ProvideValue(serviceProvider));
                timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                timeText.EndInit();

                var dot = new Ellipse();
                dot.BeginInit();
                grid.Children.Add(dot);
                Grid.SetColumn(dot, 1);
                dot.Width = 8;
                dot.Height = 8;
                // The top margin of 5 moves the dot down toward the middle of the first text line.
                // The right margin of 10 keeps it apart from the title.
                dot.Margin = new Thickness(0, 5, 10, 0);
                dot.VerticalAlignment = VerticalAlignment.Top;
                dot.Classes.Add("eventDot");
                // These work like the bar classes: Level switches "ok", "issue" or "switch" on the
                // dot so styles can colour it.
                dot.BindClass("ok", new Binding("Level") {
                    Converter = Conv.StringIn,
                    ConverterParameter = "ok"
                }, null);
                dot.BindClass("issue", new Binding("Level") {
                    Converter = Conv.StringIn,
                    ConverterParameter = "issue"
                }, null);
                dot.BindClass("switch", new Binding("Level") {
                    Converter = Conv.StringIn,
                    ConverterParameter = "switch"
                }, null);
                dot.EndInit();

                var textPanel = new StackPanel();
                textPanel.BeginInit();
                grid.Children.Add(textPanel);
                Grid.SetColumn(textPanel, 2);

                var titleText = new TextBlock();
                titleText.BeginInit();
                textPanel.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.FontWeight = FontWeight.SemiBold;
                ApplyFontSize(titleText, new FsExtension(13.5).ProvideValue(serviceProvider));
                // Trimming keeps a long title on one line with an ellipsis instead of pushing the
                // row wider.
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                titleText.EndInit();

                var detailText = new TextBlock();
                detailText.BeginInit();
                textPanel.Children.Add(detailText);
                detailText.Bind(TextBlock.TextProperty, new Binding("Text"));
                ApplyFontSize(detailText, new FsExtension(11.5).ProvideValue(serviceProvider));
                detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                detailText.TextWrapping = TextWrapping.Wrap;
                // Wrapping lets the detail span several lines, but the 34-pixel cap stops a long
                // text from making the row taller. Text past the cap is cut with an ellipsis.
                detailText.MaxHeight = 34;
                detailText.TextTrimming = TextTrimming.CharacterEllipsis;
                detailText.Margin = new Thickness(0, 1, 0, 0);
                // The detail block is shown only when HasText is true, so a row without detail
                // takes up just the title's height.
                detailText.Bind(Visual.IsVisibleProperty, new Binding("HasText"));
                detailText.EndInit();

                textPanel.EndInit();
                grid.EndInit();
                root.EndInit();
                return root;
            }

            /// <summary>
            /// A binding is attached so the font size follows later changes. Any other value is set
            /// once.
            /// </summary>
            private static void ApplyFontSize(TextBlock textBlock, object value) {
                if (value is IBinding binding)
                    textBlock.Bind(TextBlock.FontSizeProperty, binding);
                else
                    textBlock.SetValue(TextBlock.FontSizeProperty, value);
            }
        }
    }
}
