/*
 * Code-behind that catches two key chords on KeyDown and passes them outward. Ctrl+M raises
 * MiniRequested, and Shift+Meta+G calls HotkeyPressed. Both chords are marked handled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TorvaRo.Utils;

namespace TorvaRo.Views;

public partial class MainWindow : Window
{
    public Action? HotkeyPressed { get; set; }
    internal event Action? MiniRequested;
    internal void ToggleMini() => MiniRequested?.Invoke();

    public MainWindow()
    {
        InitializeComponent();
        MemoryTrim.Attach(this);
        KeyDown += (_, e) =>
        {
            // Ctrl+M — мини-режим.
            if (e.Key == Key.M && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                ToggleMini();
                return;
            }
            // Modifiers must match exactly, so Ctrl+Shift+G does not count here. If HotkeyPressed
            // is null, the chord is still swallowed.
            if (e.Key == Key.G && e.KeyModifiers == (KeyModifiers.Shift | KeyModifiers.Meta))
            {
                e.Handled = true;
                HotkeyPressed?.Invoke();
            }
        };
    }
}
