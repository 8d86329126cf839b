/*
 * Code-behind for the account view: it only loads the markup, and the shown values come from
 * bindings on the DataContext.
 * Partial class joined with the half generated from its markup.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using TorvaRo.Converters;
using TorvaRo.Controls;

namespace TorvaRo.Views;

public partial class PlansView : UserControl
{
    public PlansView()
    {
        // Loads the markup; without this call the control shows nothing.
        // Named controls stay unset until this loads the markup.
        InitializeComponent();
        // Строка устройства — полная форма из RowTemplates.BuildDeviceRow (меню переименовать/удалить).
        var provider = new RootScope(NameScope.GetNameScope(this));
        DevicesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)RowTemplates.BuildDeviceRow(provider));
    }

    /// Отдаёт BuildDeviceRow область имён этого представления, чтобы #PlansRoot находился.
    private sealed class RootScope(INameScope? scope) : IServiceProvider, ITypeDescriptorContext
    {
        public object? GetService(Type serviceType) => serviceType == typeof(INameScope) ? scope : null;
        public IContainer? Container => null;
        public object? Instance => null;
        public PropertyDescriptor? PropertyDescriptor => null;
        public bool OnComponentChanging() => false;
        public void OnComponentChanged() { }
    }
}
