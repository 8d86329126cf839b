/*
 * Two immutable records describe a theme: a palette's names and colour parameters, and the full
 * set of resolved interface colours.
 */
using Avalonia.Media;

namespace TorvaRo.Services;

public sealed record GojiPalette(
    string Id, string Ru, string En, string Zh,
    double Hue,
    double Sat,
    double AccentHue,
    double NeutralSat,
    double LightL = 0.32)
{
    /// <summary>
    /// Only "en" and "zh" match exactly; any other code, including null or a different case,
    /// returns Ru.
    /// </summary>
    public string Name(string lang) => lang switch { "en" => En, "zh" => Zh, _ => Ru };
}

/// <summary>
/// Record equality compares all nineteen colours, so two sets differing in any token are unequal.
/// </summary>
public sealed record ToneSet(
    Color Surface, Color CLow, Color C, Color CHigh, Color CHighest,
    Color OnSurface, Color OnSurfaceVariant,
    Color Outline, Color OutlineVariant,
    Color Primary,
    Color OnPrimary, Color PrimaryC, Color OnPrimaryC,
    Color SecondaryC, Color OnSecondaryC,
    Color Tertiary, Color TertiaryDeep, Color TertiaryC, Color OnTertiaryC);
