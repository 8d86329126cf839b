/*
 * Holds the list of selectable palettes, turns each one into a light and a dark ToneSet of
 * nineteen colours, and publishes those colours as application theme resources. ById resolves a
 * stored id to a palette. Light and Dark either return one of six hand-made tone sets or derive
 * every tone from the palette's numbers through Hsl. Apply calls both for one palette and swaps
 * the results into the theme dictionaries. Nothing is cached between calls: each Apply rebuilds
 * both dictionaries from scratch, so the last palette applied wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace TorvaRo.Services;

public static class Palettes
{
    /// <summary>
    /// Must equal the Id of All[0], because ById falls back to the first entry while Light and Dark
    /// test this constant to pick the Orbit sets.
    /// </summary>
    public const string DefaultId = "orbit";

    /// <summary>
    /// Ids are compared with ordinal, case-sensitive equality, so each must be unique; with a
    /// duplicate only the first entry is ever found. Every entry except orbit, aurora-goji and sage
    /// gets all its tones from its five numbers.
    /// </summary>
    public static readonly IReadOnlyList<GojiPalette> All = new[]
    {
        new GojiPalette(DefaultId, "Orbit", "Orbit", "Orbit",
                        263, 0.53, 27, 0.22, 0.35),
        new GojiPalette("aurora-goji", "Северное сияние", "Northern lights", "北极光",
                        224, 0.30, 26, 0.20, 0.32),
        // Sage tones are built by hand, see SageLight/SageDark below.
        new GojiPalette("sage", "Шалфей", "Sage", "鼠尾草",
                        150, 0.17, 38, 0.06, 0.32),

        new GojiPalette("teal", "Бирюза", "Teal", "青绿",
                        175, 0.90, 16, 0.10, 0.21),
        new GojiPalette("ocean", "Океан", "Ocean", "海洋",
                        205, 0.75, 30, 0.10, 0.30),
        new GojiPalette("indigo", "Индиго", "Indigo", "靛蓝",
                        232, 0.55, 40, 0.09, 0.40),
        new GojiPalette("violet", "Фиалка", "Violet", "紫罗兰",
                        264, 0.50, 22, 0.09, 0.40),
        new GojiPalette("orchid", "Орхидея", "Orchid", "兰花",
                        305, 0.40, 140, 0.09, 0.38),
        new GojiPalette("rose", "Роза", "Rose", "玫瑰",
                        340, 0.55, 160, 0.10, 0.40),
        new GojiPalette("cherry", "Вишня", "Cherry", "樱桃",
                        355, 0.62, 190, 0.09, 0.38),
        new GojiPalette("terracotta", "Терракота", "Terracotta", "赤陶",
                        14, 0.58, 190, 0.10, 0.38),
        new GojiPalette("amber", "Янтарь", "Amber", "琥珀",
                        32, 0.85, 200, 0.12, 0.27),
        new GojiPalette("sand", "Песок", "Sand", "沙",
                        42, 0.38, 210, 0.13, 0.30),
        new GojiPalette("olive", "Олива", "Olive", "橄榄",
                        72, 0.55, 330, 0.12, 0.27),
        new GojiPalette("lime", "Лайм", "Lime", "青柠",
                        95, 0.60, 320, 0.11, 0.26),
        new GojiPalette("moss", "Мох", "Moss", "苔藓",
                        125, 0.45, 20, 0.10, 0.28),
        new GojiPalette("mint", "Мята", "Mint", "薄荷",
                        160, 0.65, 12, 0.10, 0.25),
        new GojiPalette("slate", "Сланец", "Slate", "石板",
                        215, 0.18, 35, 0.07, 0.34),
        new GojiPalette("graphite", "Графит", "Graphite", "石墨",
                        220, 0.04, 30, 0.02, 0.30),
    };

    /// <summary>
    /// Linear scan; a null, empty or unknown id yields All[0] (orbit), so callers always get a
    /// palette back.
    /// </summary>
    public static GojiPalette ById(string id) =>
        All.FirstOrDefault(p => p.Id == id) ?? All[0];

    // sRGB hex → Color
    static Color H(int rgb) => Color.FromRgb(
        (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    // HSL→RGB
    static Color Hsl(double h, double s, double l)
    {
        // Wraps any angle into 0..360, including negative ones: -30 becomes (-30 % 360 + 360) %
        // 360 = 330. A plain % would leave -30, which would land in the first switch arm.
        h = (h % 360 + 360) % 360;
        // Callers scale saturation by up to 1.5, so values above 1 are cut to 1 here; lightness is
        // not clamped, only the final channels are.
        s = Math.Clamp(s, 0, 1);
        // Worked case Hsl(120, 0.5, 0.25): c = (1 - |0.5 - 1|) * 0.5 = 0.25, x = 0.25 * (1 - |2 %
        // 2 - 1|) = 0, m = 0.25 - 0.125 = 0.125, and the h < 180 arm gives (0, 0.25, 0).
        double c = (1 - Math.Abs(2 * l - 1)) * s;
        double x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        double m = l - c / 2;
        (double r, double g, double b) = h switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        // Adds the offset m, clamps to 0..1 and rounds to the nearest byte, so the example's green
        // 0.375 becomes 95.625 and then 96, giving (32, 96, 32).
        byte B(double v) => (byte)Math.Round(Math.Clamp(v + m, 0, 1) * 255);
        return Color.FromRgb(B(r), B(g), B(b));
    }

    // ---- tone builders ----
    public static ToneSet Light(GojiPalette p)
    {
        // Three palettes skip the formulas and return fixed sets; every other id falls through to
        // derived tones.
        if (p.Id == DefaultId) return OrbitLight;
        if (p.Id == "aurora-goji") return AuroraLight;
        if (p.Id == "sage") return SageLight;

        // Neutral surfaces share the palette hue at the low neutral saturation and step down in
        // lightness from 0.965 to 0.86, so each container is a little darker than the one before.
        // Text and outlines are darker stops of the same hue. The accent-hue tertiary family uses
        // fixed saturations, so it does not follow the palette's saturation.
        double ns = p.NeutralSat, hue = p.Hue, sat = p.Sat;
        return new ToneSet(
            Surface: Hsl(hue, ns, 0.965),
            CLow: Hsl(hue, ns, 0.94),
            C: Hsl(hue, ns, 0.915),
            CHigh: Hsl(hue, ns, 0.89),
            CHighest: Hsl(hue, ns, 0.86),
            OnSurface: Hsl(hue, ns * 1.5, 0.11),
            OnSurfaceVariant: Hsl(hue, ns * 1.2, 0.27),
            Outline: Hsl(hue, ns, 0.36),
            OutlineVariant: Hsl(hue, ns, 0.76),
            Primary: Hsl(hue, sat, p.LightL),
            OnPrimary: Colors.White,
            PrimaryC: Hsl(hue, sat * 0.85, 0.85),
            OnPrimaryC: Hsl(hue, sat, 0.12),
            SecondaryC: Hsl(hue, sat * 0.45, 0.87),
            OnSecondaryC: Hsl(hue, sat * 0.6, 0.13),
            Tertiary: Hsl(p.AccentHue, 0.55, 0.36),
            TertiaryDeep: Hsl(p.AccentHue, 0.6, 0.27),
            TertiaryC: Hsl(p.AccentHue, 0.7, 0.90),
            OnTertiaryC: Hsl(p.AccentHue, 0.8, 0.12));
    }

    /// <summary>
    /// Mirrors Light with the same fixed-set exits, but surface lightness climbs from 0.095 to 0.22
    /// and text sits at 0.76 to 0.90.
    /// </summary>
    public static ToneSet Dark(GojiPalette p)
    {
        if (p.Id == DefaultId) return OrbitDark;
        if (p.Id == "aurora-goji") return AuroraDark;
        if (p.Id == "sage") return SageDark;

        // Primary saturation is cut to 80 % and capped at 0.7, so a saturation of 0.9 gives
        // min(0.72, 0.7) = 0.7 while 0.5 gives 0.4.
        double ns = p.NeutralSat, hue = p.Hue, sat = p.Sat;
        return new ToneSet(
            Surface: Hsl(hue, ns, 0.095),
            CLow: Hsl(hue, ns, 0.125),
            C: Hsl(hue, ns, 0.15),
            CHigh: Hsl(hue, ns, 0.185),
            CHighest: Hsl(hue, ns, 0.22),
            OnSurface: Hsl(hue, ns, 0.90),
            OnSurfaceVariant: Hsl(hue, ns, 0.76),
            Outline: Hsl(hue, ns, 0.62),
            OutlineVariant: Hsl(hue, ns, 0.28),
            Primary: Hsl(hue, Math.Min(sat * 0.8, 0.7), 0.74),
            OnPrimary: Hsl(hue, sat, 0.13),
            PrimaryC: Hsl(hue, sat * 0.7, 0.25),
            OnPrimaryC: Hsl(hue, sat * 0.8, 0.88),
            SecondaryC: Hsl(hue, sat * 0.35, 0.26),
            OnSecondaryC: Hsl(hue, sat * 0.5, 0.88),
            Tertiary: Hsl(p.AccentHue, 0.80, 0.78),
            TertiaryDeep: Hsl(p.AccentHue, 0.80, 0.88),
            TertiaryC: Hsl(p.AccentHue, 0.55, 0.26),
            OnTertiaryC: Hsl(p.AccentHue, 0.80, 0.88));
    }

    /// <summary>
    /// H splits each hex value into bytes, so 0xF4F5F2 becomes R 0xF4, G 0xF5, B 0xF2. Because
    /// Light and Dark return these sets by id, the numbers given for sage in All have no effect on
    /// its tones here.
    /// </summary>
    static readonly ToneSet SageLight = new(
        Surface: H(0xF4F5F2), CLow: H(0xFAFAF8), C: H(0xFFFFFF),
        CHigh: H(0xEDEFEA), CHighest: H(0xDADFDA),
        OnSurface: H(0x2A3430), OnSurfaceVariant: H(0x4A5651),
        Outline: H(0x5F6A65), OutlineVariant: H(0xDADFDA),
        Primary: H(0x4F6358), OnPrimary: H(0xFFFFFF),
        PrimaryC: H(0xDCE8DF), OnPrimaryC: H(0x24362C),
        SecondaryC: H(0xDCE8DF), OnSecondaryC: H(0x24362C),
        Tertiary: H(0x6B6444), TertiaryDeep: H(0x4D4830),
        TertiaryC: H(0xEFE9D6), OnTertiaryC: H(0x3A3626));

    static readonly ToneSet SageDark = new(
        Surface: H(0x1C2120), CLow: H(0x202625), C: H(0x242A28),
        CHigh: H(0x2B3230), CHighest: H(0x333B38),
        OnSurface: H(0xEEF2EF), OnSurfaceVariant: H(0xB8C2BD),
        Outline: H(0x9AA6A0), OutlineVariant: H(0x333B38),
        Primary: H(0xD9E1DC), OnPrimary: H(0x1C2120),
        PrimaryC: H(0x2F4038), OnPrimaryC: H(0xEAF3EE),
        SecondaryC: H(0x2F4038), OnSecondaryC: H(0xEAF3EE),
        Tertiary: H(0xE8E2CC), TertiaryDeep: H(0xF4F0E2),
        TertiaryC: H(0x3A372B), OnTertiaryC: H(0xF4F0E2));

    static readonly ToneSet AuroraLight = new(
        Surface: H(0xF0F3F8), CLow: H(0xF8FAFC), C: H(0xFFFFFF),
        CHigh: H(0xE7ECF5), CHighest: H(0xDCE4F1),
        OnSurface: H(0x15233C), OnSurfaceVariant: H(0x465672),
        Outline: H(0x5C6E89), OutlineVariant: H(0xCCD7E7),
        Primary: H(0x125B49), OnPrimary: H(0xFFFFFF),
        PrimaryC: H(0xD1EFE3), OnPrimaryC: H(0x123C31),
        SecondaryC: H(0xE0E7F8), OnSecondaryC: H(0x223861),
        Tertiary: H(0x9E4A36), TertiaryDeep: H(0x7A3627),
        TertiaryC: H(0xF6DBD1), OnTertiaryC: H(0x502619));

    static readonly ToneSet AuroraDark = new(
        Surface: H(0x0F1623), CLow: H(0x131E2D), C: H(0x182539),
        CHigh: H(0x213149), CHighest: H(0x283A53),
        OnSurface: H(0xF0F5FD), OnSurfaceVariant: H(0xB6C5DE),
        Outline: H(0x879CB9), OutlineVariant: H(0x30435E),
        Primary: H(0xAAEACB), OnPrimary: H(0x102B25),
        PrimaryC: H(0x204940), OnPrimaryC: H(0xC6F9E2),
        SecondaryC: H(0x293B59), OnSecondaryC: H(0xD8E6FF),
        Tertiary: H(0xF2AA89), TertiaryDeep: H(0xFFD8C5),
        TertiaryC: H(0x533527), OnTertiaryC: H(0xFFDECB));

    /// <summary>
    /// The Orbit sets are reached both through the DefaultId check and, for any unknown id, through
    /// ById's fallback to All[0].
    /// </summary>
    static readonly ToneSet OrbitLight = new(
        Surface: H(0xF4F0FA),
        CLow: H(0xEEE9F7),
        C: H(0xFDFAFF),
        CHigh: H(0xEEE8F8),
        CHighest: H(0xE5DCF4),
        OnSurface: H(0x211B36),
        OnSurfaceVariant: H(0x5E5575),
        Outline: H(0x6E6188),
        OutlineVariant: H(0xC8BDDB),
        Primary: H(0x0E7065),
        OnPrimary: H(0xFFFFFF),
        PrimaryC: H(0xCDECE6),
        OnPrimaryC: H(0x103932),
        SecondaryC: H(0xE5DCF4),
        OnSecondaryC: H(0x352752),
        Tertiary: H(0x7C470A),
        TertiaryDeep: H(0x663806),
        TertiaryC: H(0xFFE6C8),
        OnTertiaryC: H(0x462604)
    );

    static readonly ToneSet OrbitDark = new(
        Surface: H(0x111021),
        CLow: H(0x171429),
        C: H(0x1B1832),
        CHigh: H(0x231D40),
        CHighest: H(0x302450),
        OnSurface: H(0xF4F0FF),
        OnSurfaceVariant: H(0xB9B1CE),
        Outline: H(0xA198BA),
        OutlineVariant: H(0x3A3456),
        Primary: H(0x8EE8DF),
        OnPrimary: H(0x102521),
        PrimaryC: H(0x1D4843),
        OnPrimaryC: H(0xC5FFF4),
        SecondaryC: H(0x302450),
        OnSecondaryC: H(0xF4EEFF),
        Tertiary: H(0xFFD19F),
        TertiaryDeep: H(0xFFE1BC),
        TertiaryC: H(0x4C342D),
        OnTertiaryC: H(0xFFE8D1)
    );

    // Resolve a ToneSet to concrete theme-dictionary entries: every
    // semantic/shorthand brush the UI binds, plus *Color twins. Then
    // swap ThemeDictionaries for both variants — subsequent
    // DynamicResource lookups repaint instantly.
    public static void Apply(GojiPalette p)
    {
        // Linear blend truncated toward zero: t = 0 gives m, t = 1 gives n, and a channel going
        // from 240 to 200 at t = 0.28 yields 240 - 11.2 = 228.8, stored as 228.
        Color Mix(Color m, Color n, double t) => Color.FromRgb(
            (byte)(m.R + (n.R - m.R) * t),
            (byte)(m.G + (n.G - m.G) * t),
            (byte)(m.B + (n.B - m.B) * t));

        var app = Application.Current;
        // Without a running application there is no resource tree to update, so the call does
        // nothing.
        if (app == null) return;

        // Both variants are built on every call, so a later switch between light and dark already
        // finds the chosen palette's tones.
        foreach (bool dark in new[] { false, true })
        {
            var t = dark ? Dark(p) : Light(p);
            // A fresh dictionary per variant means keys left by an earlier palette never linger
            // after the swap.
            var d = new ResourceDictionary();

            // Keys get a Brush suffix, so B("Primary", …) stores PrimaryBrush; opacity is always
            // 1.
            void B(string key, Color c) => d[key + "Brush"] =
                new SolidColorBrush(c, 1);
            void C(string key, Color c) => d[key + "Color"] = c;

            // M3 roles
            B("SurfaceBase", t.Surface);
            B("SurfaceContainerLow", t.CLow);
            B("SurfaceContainer", t.C);
            B("SurfaceContainerHigh", t.CHigh);
            B("SurfaceContainerHighest", t.CHighest);
            B("Primary", t.Primary);
            B("OnPrimary", t.OnPrimary);
            B("PrimaryContainer", t.PrimaryC);
            B("OnPrimaryContainer", t.OnPrimaryC);
            B("SecondaryContainer", t.SecondaryC);
            B("OnSecondaryContainer", t.OnSecondaryC);
            B("TertiaryContainer", t.TertiaryC);
            B("OnTertiaryContainer", t.OnTertiaryC);
            B("Outline", t.Outline);
            B("OutlineVariant", t.OutlineVariant);

            // --- shorthand ---
            B("BgSolid", t.Surface);
            B("Surface", t.OnPrimary);      // shorthand "surface" = on-primary
            B("SurfaceGlass", t.CHigh);
            B("Ink", t.OnSurface);
            B("TextPrimary", t.OnSurface);
            B("TextSecondary", t.OnSurfaceVariant);
            B("TextMuted", t.Outline);
            // These key names are fixed and do not follow the palette's hue: Teal keys carry the
            // primary tone and Terracotta keys the tertiary ones. Bright, Deep and TintBorder all
            // collapse onto the same primary.
            B("Teal", t.Primary);
            B("TealBright", t.Primary);
            B("TealDeep", t.Primary);
            B("TealTint", t.PrimaryC);
            B("TealTintBorder", t.Primary);
            B("Terracotta", t.Tertiary);
            B("TerracottaDeep", t.TertiaryDeep);
            B("TerracottaTint", t.TertiaryC);
            B("ButtonBorder", t.Outline);

            // --- c.* keys ---
            B("Chip", t.CHigh);
            B("TrackBg", t.CHighest);
            B("BorderTeal", t.Primary);
            B("Hair", t.CHighest);
            // Selection, thumb and lens share the secondary container, so they always match each
            // other.
            B("SelBg", t.SecondaryC);
            B("Thumb", t.SecondaryC);
            B("Lens", t.SecondaryC);
            B("RingCore", t.C);
            B("InkBtn", t.Primary);
            B("InkBtnText", t.OnPrimary);
            B("BannerOk", t.PrimaryC);
            B("BannerWarn", t.TertiaryC);
            B("OffDot", t.Outline);
            B("Panel", t.C);
            B("PanelAlt", t.CHigh);
            B("Border", t.OutlineVariant);
            B("Accent", t.Primary);
            B("AccentDim", t.Primary);
            B("Text", t.OnSurface);

            // Busy (connecting/reconnecting) and online home tones: a blend of
            // surface and primary container, except for sage, which uses its
            // own tertiary and secondary stops.
            bool sage = p.Id == "sage";
            // For non-sage palettes, a surface channel of 244 and a container channel of 205 give
            // 244 - 10.92 → 233 for busy and 244 - 21.45 → 222 for online. The online fill
            // therefore sits closer to the container than the busy fill.
            B("HomeBusyFill", sage ? t.TertiaryC : Mix(t.Surface, t.PrimaryC, 0.28));
            B("HomeOnFill", sage ? t.SecondaryC : Mix(t.Surface, t.PrimaryC, 0.55));
            B("HomeBusyInk", sage ? t.OnTertiaryC : t.OnPrimaryC);
            B("HomeOnInk", sage ? t.OnSecondaryC : t.OnPrimaryC);
            B("HomeBusyBtn", sage ? t.Tertiary : t.Primary);

            // *Color twins
            C("Teal", t.Primary);
            C("Primary", t.Primary);
            C("OnPrimary", t.OnPrimary);
            C("PrimaryContainer", t.PrimaryC);
            C("Tertiary", t.Tertiary);
            C("OutlineVariant", t.OutlineVariant);
            C("TrackBg", t.CHighest);
            C("Glass", t.C);
            C("GlassStrong", t.CHigh);
            C("GlassFaint", t.CHighest);
            // All three stops get the surface colour, so anything drawn from them renders as a
            // flat fill.
            C("BaseTop", t.Surface);
            C("BaseMid", t.Surface);
            C("BaseBottom", t.Surface);

            // Indexed assignment adds or replaces the whole dictionary for this variant in one
            // step.
            app.Resources.ThemeDictionaries[
                dark ? ThemeVariant.Dark : ThemeVariant.Light] = d;
        }
    }
}
