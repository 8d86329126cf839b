/*
 * Small modal window with a QR code of a link (made by QRCoder as PNG), the link itself and a close
 * button. Shown with Ui.ShowDialogAsync.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using QRCoder;
using TorvaRo.Services;

namespace TorvaRo.Views;

/// <summary>
/// Builds the whole window in the constructor. The link is encoded into PNG bytes, which are
/// decoded into a bitmap and stacked with the title, the selectable link and the close button.
/// </summary>
public sealed class QrDialog : Window
{
    public QrDialog(string title, string link)
    {
        Title = title;
        Width = 340;
        // The width stays at 340 and the height follows the content, so a wrapped title or link
        // makes the window taller.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The QR data is disposed once the PNG bytes are made. The bitmap keeps its own stream of
        // those bytes.
        using var data = new QRCodeGenerator().CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn 10 pixels wide, and the image then scales it into 260 by 260.
        var png = new PngByteQRCode(data).GetGraphic(10);
        var close = new Button { Content = Loc.T("Закрыть"), HorizontalAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new Image { Source = new Bitmap(new MemoryStream(png)), Width = 260, Height = 260 },
                new SelectableTextBlock { Text = link, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                close,
            },
        };
    }
}
