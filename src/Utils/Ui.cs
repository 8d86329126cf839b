/*
 * Shows a dialog window modal over the desktop main window and returns its result; without a
 * visible main window the dialog opens on its own and the default result comes back once it closes.
 * OpenInOs hands a web address, file or folder to the OS (browser / file manager); failures throw.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace TorvaRo.Utils;

public static class Ui
{
    public static async Task<T?> ShowDialogAsync<T>(Window dialog)
    {
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is { IsVisible: true } && owner != dialog)
            return await dialog.ShowDialog<T?>(owner);
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
        return default;
    }

    // UseShellExecute opens the default handler (xdg-open on Linux).
    public static void OpenInOs(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
