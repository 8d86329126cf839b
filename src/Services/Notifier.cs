/*
 * Shows a desktop notification on macOS by running osascript with a one-line AppleScript command;
 * on any other OS Show returns at once and does nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TorvaRo.Services;

/// <summary>Desktop notifications. macOS only — Avalonia has no notification API, and shelling out
/// to osascript avoids dragging in another package. Everywhere else this is a no-op.</summary>
public static class Notifier
{
    public static void Show(string title, string text)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        try
        {
            var p = new ProcessStartInfo("/usr/bin/osascript")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes the script as one argument without a shell, so only AppleScript
            // quoting is needed; the caller's title fills the subtitle under a fixed title.
            p.ArgumentList.Add("-e");
            p.ArgumentList.Add(
                $"display notification \"{EscapeAppleScript(text)}\" with title \"Goji\" subtitle \"{EscapeAppleScript(title)}\"");
            // The process handle is disposed right after starting, without waiting for osascript
            // to exit.
            Process.Start(p)?.Dispose();
        }
        catch { /* notifications are optional — never let them break connecting */ }
    }

    // AppleScript string literals need backslashes and quotes escaped.
    internal static string EscapeAppleScript(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
