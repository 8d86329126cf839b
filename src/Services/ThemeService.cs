/*
 * Keeps the interface theme: the mode (as in the system, light, dark) and the palette id, saved
 * in theme.json of the app data folder. Initialize loads them, sets the application's requested
 * theme variant and publishes the palette's colours through Palettes.Apply. Changed is raised when
 * the mode, the palette or the variant actually shown changes, so brushes built in code follow.
 */
using System;
using Avalonia;
using Avalonia.Styling;

namespace TorvaRo.Services;

public sealed class ThemeService
{
    /// <summary>The instance App created; controls without a reference read the theme through it.</summary>
    public static ThemeService? Current { get; private set; }

    private sealed record Saved(string Mode, string PaletteId);
    private static string FilePath => SecretFile.PathFor("theme.json");

    /// <summary>"auto" (as in the system), "light" or "dark".</summary>
    public string Mode { get; private set; } = "auto";
    public string PaletteId { get; private set; } = Palettes.DefaultId;

    /// <summary>True when the window is actually drawn dark (in "auto" it follows the system).</summary>
    public bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public event Action? Changed;

    public ThemeService() => Current = this;

    public void Initialize()
    {
        // Нет файла или он испорчен — тема по умолчанию.
        if (SecretFile.ReadJson<Saved>(FilePath) is { } s)
        {
            Mode = s.Mode is "light" or "dark" ? s.Mode : "auto";
            PaletteId = Palettes.ById(s.PaletteId).Id;
        }
        if (Application.Current is { } app)
            app.ActualThemeVariantChanged += (_, _) => Changed?.Invoke();
        Apply();
    }

    public void SetMode(string mode)
    {
        Mode = mode;
        Save();
    }

    public void SetPalette(string id)
    {
        PaletteId = Palettes.ById(id).Id;
        Save();
    }

    private void Save()
    {
        try { SecretFile.WriteJson(FilePath, new Saved(Mode, PaletteId)); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { /* выбор действует до перезапуска */ }
        Apply();
        Changed?.Invoke();
    }

    private void Apply()
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = Mode switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        Palettes.Apply(Palettes.ById(PaletteId));
    }
}
