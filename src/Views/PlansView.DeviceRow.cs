using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;

#nullable disable

namespace TorvaRo.Views {
    /// <summary>
    /// PlansView
    /// </summary>
    public partial class PlansView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Builds one device row of the plans list.
        /// </summary>
        private partial class RowTemplates
        {
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                global::Avalonia.Data.Binding Reflect(string path) =>
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension(path).ProvideValue(serviceProvider);

                void SetOrBind(global::Avalonia.AvaloniaObject target, global::Avalonia.AvaloniaProperty property, object value)
                {
                    if (value is global::Avalonia.Data.IBinding binding)
                        global::Avalonia.AvaloniaObjectExtensions.Bind(target, property, binding, null);
                    else
                        target.SetValue(property, value);
                }

                // <StackPanel/>
                global::Avalonia.Controls.StackPanel stackPanel = new global::Avalonia.Controls.StackPanel();
                {
                    // <Rectangle/>
                    global::Avalonia.Controls.Shapes.Rectangle rectangle = new global::Avalonia.Controls.Shapes.Rectangle
                    {
                        Classes =
                        {
                            "hair",
                            "pagedSep",
                        },
                    };
                    stackPanel.Children.Add(rectangle);
                }
                {
                    // <Grid/>
                    global::Avalonia.Controls.Grid grid = new global::Avalonia.Controls.Grid
                    {
                        ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("*,Auto"),
                        Margin = new global::Avalonia.Thickness(14, 13, 14, 13),
                    };
                    stackPanel.Children.Add(grid);
                    {
                        // <StackPanel/>
                        global::Avalonia.Controls.StackPanel stackPanel1 = new global::Avalonia.Controls.StackPanel
                        {
                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                            Margin = new global::Avalonia.Thickness(0, 0, 8, 0),
                        };
                        grid.Children.Add(stackPanel1);
                        {
                            // <TextBlock/>
                            global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock
                            {
                                FontWeight = global::Avalonia.Media.FontWeight.Bold,
                                TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
                            };
                            stackPanel1.Children.Add(textBlock);
                            textBlock.Bind(global::Avalonia.Controls.TextBlock.TextProperty, Reflect("Name"));
                            SetOrBind(textBlock, global::Avalonia.Controls.TextBlock.FontSizeProperty, new global::TorvaRo.Utils.FsExtension(13.5d).ProvideValue(serviceProvider));
                        }
                        {
                            // <TextBlock Classes="muted"/>
                            global::Avalonia.Controls.TextBlock textBlock1 = new global::Avalonia.Controls.TextBlock
                            {
                                Classes =
                                {
                                    "muted",
                                },
                                Margin = new global::Avalonia.Thickness(0, 2, 0, 0),
                                TextWrapping = global::Avalonia.Media.TextWrapping.NoWrap,
                                TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
                            };
                            stackPanel1.Children.Add(textBlock1);
                            textBlock1.Bind(global::Avalonia.Controls.TextBlock.TextProperty, Reflect("Subtitle"));
                            SetOrBind(textBlock1, global::Avalonia.Controls.TextBlock.FontSizeProperty, new global::TorvaRo.Utils.FsExtension(11d).ProvideValue(serviceProvider));
                            global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension subtitleVisible = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Subtitle")
                            {
                                Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty,
                            };
                            textBlock1.Bind(global::Avalonia.Visual.IsVisibleProperty, subtitleVisible.ProvideValue(serviceProvider));
                        }
                    }
                    {
                        // <uc:Spinner/>
                        global::TorvaRo.Controls.Spinner spinner = new global::TorvaRo.Controls.Spinner();
                        grid.Children.Add(spinner);
                        global::Avalonia.Controls.Grid.SetColumn(spinner, 1);
                        spinner.Bind(global::Avalonia.Visual.IsVisibleProperty, Reflect("IsBusy"));
                    }
                    {
                        // <Button Classes="bare" Padding="10,4"
                        //         VerticalAlignment="Center" IsVisible="{Binding !IsBusy}"
                        //         AutomationProperties.Name="{uc:T Действия с устройством}">
                        global::Avalonia.Controls.Button button = new global::Avalonia.Controls.Button
                        {
                            Classes =
                            {
                                "bare",
                            },
                            Padding = new global::Avalonia.Thickness(10, 4, 10, 4),
                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        };
                        grid.Children.Add(button);
                        global::Avalonia.Controls.Grid.SetColumn(button, 1);
                        button.Bind(global::Avalonia.Visual.IsVisibleProperty, Reflect("!IsBusy"));
                        SetOrBind(button, global::Avalonia.Automation.AutomationProperties.NameProperty, new global::TorvaRo.Controls.TExtension("Действия с устройством").ProvideValue(serviceProvider));
                        {
                            // <Button.Flyout/>
                            global::Avalonia.Controls.MenuFlyout menuFlyout = new global::Avalonia.Controls.MenuFlyout
                            {
                                Placement = global::Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight,
                            };
                            {
                                global::Avalonia.Controls.MenuItem renameItem = new global::Avalonia.Controls.MenuItem();
                                menuFlyout.Items.Add(renameItem);
                                SetOrBind(renameItem, global::Avalonia.Controls.MenuItem.HeaderProperty, new global::TorvaRo.Controls.TExtension("Переименовать устройство").ProvideValue(serviceProvider));
                                renameItem.Bind(global::Avalonia.Controls.MenuItem.CommandProperty, Reflect("#PlansRoot.DataContext.RenameDeviceCommand"));
                                renameItem.Bind(global::Avalonia.Controls.MenuItem.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension().ProvideValue(serviceProvider));
                            }
                            {
                                global::Avalonia.Controls.MenuItem deleteItem = new global::Avalonia.Controls.MenuItem();
                                menuFlyout.Items.Add(deleteItem);
                                SetOrBind(deleteItem, global::Avalonia.Controls.MenuItem.HeaderProperty, new global::TorvaRo.Controls.TExtension("Удалить устройство").ProvideValue(serviceProvider));
                                deleteItem.Bind(global::Avalonia.Controls.MenuItem.CommandProperty, Reflect("#PlansRoot.DataContext.DeleteDeviceCommand"));
                                deleteItem.Bind(global::Avalonia.Controls.MenuItem.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension().ProvideValue(serviceProvider));
                            }
                            button.Flyout = menuFlyout;
                        }
                        {
                            // <TextBlock Text="···"
                            //            FontWeight="Bold"
                            //            FontSize="{uc:Fs 18}"
                            //            FontFamily="{DynamicResource Mono}"
                            //            Foreground="{DynamicResource InkBrush}"/>
                            global::Avalonia.Controls.TextBlock textBlock2 = new global::Avalonia.Controls.TextBlock
                            {
                                Text = "···",
                            };
                            button.Content = textBlock2;
                            textBlock2[!global::Avalonia.Controls.TextBlock.FontFamilyProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Mono");
                            textBlock2.FontWeight = global::Avalonia.Media.FontWeight.Bold;
                            SetOrBind(textBlock2, global::Avalonia.Controls.TextBlock.FontSizeProperty, new global::TorvaRo.Utils.FsExtension(18d).ProvideValue(serviceProvider));
                            textBlock2[!global::Avalonia.Controls.TextBlock.ForegroundProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkBrush");
                        }
                    }
                }
                return stackPanel;
            }
        }
    }
}
