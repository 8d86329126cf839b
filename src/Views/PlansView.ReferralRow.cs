/*
 * Builds one plans-list row as a four-column grid and returns it. BuildReferralRow creates each control,
 * places it in a column, and binds its text and visibility to properties of the row's data
 * context. Colors and corner radius come from dynamic resources, so they follow resource changes.
 * Every TextBlock gets its size through SetFontSize. The status pill carries a "refStatus" class,
 * plus an "active" class that tracks IsActive.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TorvaRo.Utils;

namespace TorvaRo.Views;

public partial class PlansView : UserControl
{
    private partial class RowTemplates
    {
        public static object BuildReferralRow(IServiceProvider serviceProvider)
        {
            // The columns are badge (Auto), name (*), bonus (Auto) and status (Auto), so the name
            // column takes whatever width the three Auto columns leave.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                Margin = new Thickness(0, 7, 0, 7)
            };

            // With no Grid.SetColumn call, the badge stays in column 0.
            var initialBorder = new Border
            {
                Width = 28,
                Height = 28,
                BorderThickness = new Thickness(1)
            };
            initialBorder.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("FlowRadius"));
            initialBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("FlowPanel"));
            initialBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));
            grid.Children.Add(initialBorder);

            var initialText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initialText.Bind(TextBlock.TextProperty, new Binding("Initial"));
            SetFontSize(initialText, 11d, serviceProvider);
            initialText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            initialBorder.Child = initialText;

            // Because column 1 is the star column, a long name is cut with an ellipsis instead of
            // pushing the bonus and status columns out of the row.
            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            SetFontSize(nameText, 12.5, serviceProvider);
            grid.Children.Add(nameText);

            var bonusText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(bonusText, 2);
            bonusText.Bind(TextBlock.TextProperty, new Binding("BonusLabel"));
            SetFontSize(bonusText, 10.5, serviceProvider);
            bonusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TealDeepBrush"));
            // When HasBonusLabel is false, the text is hidden and Auto column 2 collapses to zero
            // width, so the status pill follows the name area directly.
            bonusText.Bind(Visual.IsVisibleProperty, new Binding("HasBonusLabel"));
            grid.Children.Add(bonusText);

            var statusBorder = new Border
            {
                Height = 22,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusBorder, 3);
            statusBorder.Classes.Add("refStatus");
            // The "active" class is added while IsActive is true and removed otherwise. Nothing
            // here sets the pill's background, border brush or dot fill, so its look depends on
            // styles that match these classes.
            statusBorder.BindClass("active", new Binding("IsActive"), null);
            statusBorder.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("FlowRadius"));
            grid.Children.Add(statusBorder);

            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(7, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusBorder.Child = statusPanel;

            // The 6x6 dot has no Fill set here, so it is drawn only when a style supplies one.
            statusPanel.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center
            });

            var statusText = new TextBlock
            {
                FontWeight = FontWeight.ExtraBold,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusBadge"));
            SetFontSize(statusText, 10d, serviceProvider);
            statusPanel.Children.Add(statusText);

            return grid;
        }

        /// <summary>
        /// Applies a size through the ProvideValue result of FsExtension: a binding result is
        /// attached to FontSize, a double is assigned directly, and any other result leaves
        /// FontSize unchanged.
        /// </summary>
        private static void SetFontSize(TextBlock textBlock, double size, IServiceProvider serviceProvider)
        {
            var value = new FsExtension(size).ProvideValue(serviceProvider);
            // IBinding is tested first because a binding result must be bound rather than
            // assigned.
            if (value is IBinding binding)
                textBlock.Bind(TextBlock.FontSizeProperty, binding);
            else if (value is double fontSize)
                textBlock.FontSize = fontSize;
        }
    }
}
