using Avalonia.Controls;

namespace TorvaRo.Views;

public partial class ConnectView : UserControl
{
}
