/*
 * Builds the visual tree of one device row in the plans list in code. The row is a hairline
 * separator, then a two-column grid: the device name and an optional subtitle on the left, and on
 * the right either a spinner or a "···" button with a rename/delete menu. Name, Subtitle and
 * IsBusy are read by reflection bindings on the row's DataContext. The menu commands are reached
 * through the element named PlansRoot and receive the row's DataContext as their parameter. Font
 * sizes and localized texts come from markup extensions resolved with the given service provider.
 * Font and colour of the dots come from dynamic resources.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;
using Avalonia.Automation;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using TorvaRo.Controls;
using TorvaRo.Utils;

#nullable disable

namespace TorvaRo.Views {
    public partial class PlansView : UserControl
    {
        /// <summary>
        /// Builds one device row of the plans list.
        /// </summary>
        private partial class RowTemplates
        {
            public static object BuildDeviceRow(IServiceProvider serviceProvider)
            {
                // Turns a property path into a reflection binding resolved with the caller's
                // service provider, so member names are looked up on the DataContext at run time.
                Binding Reflect(string path) =>
                    new ReflectionBindingExtension(path).ProvideValue(serviceProvider);

                // The Fs and T extensions may return either a plain value or a binding, and this
                // helper applies whichever comes back. A binding is attached to the property, and
                // anything else is set directly, because SetValue cannot take a binding.
                void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value)
                {
                    if (value is IBinding binding)
                        AvaloniaObjectExtensions.Bind(target, property, binding, null);
                    else
                        target.SetValue(property, value);
                }

                // <StackPanel/>
                StackPanel root = new StackPanel();
                {
                    // <Rectangle/>
                    Rectangle separator = new Rectangle
                    {
                        Classes =
                        {
                            "hair",
                            "pagedSep",
                        },
                    };
                    // Added before the grid so that the separator sits above the row's content in
                    // the vertical StackPanel.
                    root.Children.Add(separator);
                }
                {
                    // <Grid/>
                    Grid grid = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(14, 13, 14, 13),
                    };
                    // The star column takes all remaining width for the texts. The Auto column is
                    // only as wide as the spinner or button placed in it.
                    root.Children.Add(grid);
                    {
                        // <StackPanel/>
                        StackPanel textPanel = new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 8, 0),
                        };
                        // No Grid.SetColumn call is made, so the text panel stays in column 0, and
                        // its right margin of 8 keeps it off the button.
                        grid.Children.Add(textPanel);
                        {
                            // <TextBlock/>
                            TextBlock nameText = new TextBlock
                            {
                                FontWeight = FontWeight.Bold,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            };
                            // Name and subtitle stack vertically in the text panel, and long names
                            // are cut with an ellipsis rather than wrapped.
                            textPanel.Children.Add(nameText);
                            nameText.Bind(TextBlock.TextProperty, Reflect("Name"));
                            // The size is whatever FsExtension provides for 13.5, applied as a
                            // value or a binding by SetOrBind.
                            SetOrBind(nameText, TextBlock.FontSizeProperty, new FsExtension(13.5d).ProvideValue(serviceProvider));
                        }
                        {
                            // <TextBlock Classes="muted"/>
                            TextBlock subtitleText = new TextBlock
                            {
                                Classes =
                                {
                                    "muted",
                                },
                                Margin = new Thickness(0, 2, 0, 0),
                                TextWrapping = TextWrapping.NoWrap,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            };
                            textPanel.Children.Add(subtitleText);
                            subtitleText.Bind(TextBlock.TextProperty, Reflect("Subtitle"));
                            SetOrBind(subtitleText, TextBlock.FontSizeProperty, new FsExtension(11d).ProvideValue(serviceProvider));
                            // The subtitle binds to the same Subtitle path through
                            // StringConverters.IsNotNullOrEmpty. When Subtitle is null or empty,
                            // the block is hidden and the row shows only the name.
                            ReflectionBindingExtension subtitleVisible = new ReflectionBindingExtension("Subtitle")
                            {
                                Converter = StringConverters.IsNotNullOrEmpty,
                            };
                            subtitleText.Bind(Visual.IsVisibleProperty, subtitleVisible.ProvideValue(serviceProvider));
                        }
                    }
                    {
                        // <c:Spinner/>
                        TorvaRo.Controls.Spinner spinner = new TorvaRo.Controls.Spinner();
                        grid.Children.Add(spinner);
                        // The spinner and the button below both go into column 1. IsBusy shows the
                        // spinner here, and the button binds to "!IsBusy", so a busy row shows the
                        // spinner in place of the menu button.
                        Grid.SetColumn(spinner, 1);
                        spinner.Bind(Visual.IsVisibleProperty, Reflect("IsBusy"));
                    }
                    {
                        // <Button Classes="bare" Padding="10,4"
                        //         VerticalAlignment="Center" IsVisible="{Binding !IsBusy}"
                        //         AutomationProperties.Name="{c:T Действия с устройством}">
                        Button button = new Button
                        {
                            Classes =
                            {
                                "bare",
                            },
                            Padding = new Thickness(10, 4, 10, 4),
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        grid.Children.Add(button);
                        Grid.SetColumn(button, 1);
                        // The "!" path negates IsBusy, which keeps the button hidden while the
                        // spinner is shown.
                        button.Bind(Visual.IsVisibleProperty, Reflect("!IsBusy"));
                        // Gives the button an accessible name for screen readers, because its
                        // visible content is only the dots.
                        SetOrBind(button, AutomationProperties.NameProperty, new TExtension("Действия с устройством").ProvideValue(serviceProvider));
                        {
                            // <Button.Flyout/>
                            MenuFlyout menuFlyout = new MenuFlyout
                            {
                                Placement = PlacementMode.BottomEdgeAlignedRight,
                            };
                            {
                                MenuItem renameItem = new MenuItem();
                                menuFlyout.Items.Add(renameItem);
                                SetOrBind(renameItem, MenuItem.HeaderProperty, new TExtension("Переименовать устройство").ProvideValue(serviceProvider));
                                // The command is taken from the DataContext of the element named
                                // PlansRoot, not from the row's own DataContext.
                                renameItem.Bind(MenuItem.CommandProperty, Reflect("#PlansRoot.DataContext.RenameDeviceCommand"));
                                // A binding with no path yields the row's whole DataContext, which
                                // is passed as the parameter of the rename command.
                                renameItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBindingExtension().ProvideValue(serviceProvider));
                            }
                            {
                                MenuItem deleteItem = new MenuItem();
                                menuFlyout.Items.Add(deleteItem);
                                SetOrBind(deleteItem, MenuItem.HeaderProperty, new TExtension("Удалить устройство").ProvideValue(serviceProvider));
                                deleteItem.Bind(MenuItem.CommandProperty, Reflect("#PlansRoot.DataContext.DeleteDeviceCommand"));
                                // The delete command is wired the same way as rename: the command
                                // comes from PlansRoot's DataContext and the row's DataContext is
                                // its parameter.
                                deleteItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBindingExtension().ProvideValue(serviceProvider));
                            }
                            // The menu opens from the button, placed below it and aligned to its
                            // right edge as set on the flyout.
                            button.Flyout = menuFlyout;
                        }
                        {
                            // <TextBlock Text="···"
                            //            FontWeight="Bold"
                            //            FontSize="{u:Fs 18}"
                            //            FontFamily="{DynamicResource Mono}"
                            //            Foreground="{DynamicResource InkBrush}"/>
                            TextBlock moreText = new TextBlock
                            {
                                Text = "···",
                            };
                            button.Content = moreText;
                            // Font family and foreground are dynamic resources, so a change of the
                            // Mono or InkBrush resource restyles the dots without rebuilding the
                            // row.
                            moreText[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("Mono");
                            moreText.FontWeight = FontWeight.Bold;
                            SetOrBind(moreText, TextBlock.FontSizeProperty, new FsExtension(18d).ProvideValue(serviceProvider));
                            moreText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush");
                        }
                    }
                }
                // The caller hosts the returned panel as the row's content.
                return root;
            }
        }
    }
}
