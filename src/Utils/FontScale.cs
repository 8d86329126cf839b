/*
 * Global font scale: FontSizePreset chosen in settings → a factor that every {u:Fs} size follows.
 */
using System.ComponentModel;

namespace TorvaRo.Utils;

public enum FontSizePreset { Small, Normal, Large }

public sealed class FontScale : INotifyPropertyChanged
{
    public static FontScale Instance { get; } = new();

    public double Scale { get; private set; } = 1.0;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Apply(FontSizePreset preset)
    {
        var scale = preset switch { FontSizePreset.Small => 0.9, FontSizePreset.Large => 1.15, _ => 1.0 };
        if (scale == Scale) return;
        Scale = scale;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Scale)));
    }
}
