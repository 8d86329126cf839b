/*
 * Frees managed memory while the window is hidden or minimized (a full compacting GC).
 */
using System;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;

namespace TorvaRo.Utils;

public static class MemoryTrim
{
    public static void Attach(Window window)
    {
        window.PropertyChanged += (_, e) =>
        {
            if ((e.Property == Visual.IsVisibleProperty || e.Property == Window.WindowStateProperty)
                && (!window.IsVisible || window.WindowState == WindowState.Minimized))
            {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            }
        };
    }
}
