/*
 * Holds the app's appearance choices in static state and turns them into brushes, radii, sizes and
 * flags in the shared application resources. Init must run once at startup, once
 * Application.Current exists: it loads the saved choices, then applies them and reapplies them on
 * every theme change. Each StudioOptions panel edits the same static values through its combo
 * boxes and slider, rewrites the resources at once and saves six variant indexes plus transparency
 * as one JSON array.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorvaRo.Services;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorvaRo.Controls;

/// <summary>Кастомизация внешнего вида: выпадающими списками и ползунком
/// меняются детали оформления, выбор сразу сохраняется.</summary>
public sealed class StudioOptions : StackPanel
{
    private static readonly string FilePath = SecretFile.PathFor("flow-design.json");

    // Первый элемент каждой строки — заголовок, дальше идут варианты.
    private static readonly string[][] Options =
    [
        ["Поверхность", "Жидкое стекло", "Матовое", "Керамика"],
        ["Округление", "Строгое", "Мягкое", "Овальное"],
        ["Кнопка питания", "Круг", "Сквиркл", "Капсула"],
        ["Эффекты", "Все", "Меньше"],
        ["Фон", "Лагуна", "Ирис", "Закат", "Палитра"],
        ["Акцент", "Мята", "Ирис", "Персик", "Палитра"],
    ];

    /// <summary>Упрощённый режим: фоновые волны приглушаются,
    /// ореол вокруг кнопки питания скрывается.</summary>
    internal static bool Reduced => values[3] == 1;

    // Индексы выбранных вариантов в порядке Options.
    private static int[] values = [0, 1, 0, 0, 3, 3];
    /// <summary>
    /// Percent of panel transparency, kept within 0..85.
    /// </summary>
    private static int transparency = 40;
    public static void Init(ThemeService theme)
    {
        try
        {
            // A missing file deserializes "[]", which fails both length checks below, so the
            // defaults stay.
            var saved = JsonSerializer.Deserialize<int[]>(SecretFile.Read(FilePath) ?? "[]");
            if (saved != null && saved.Length == Options.Length + 1)
            {
                // Прозрачность хранится отдельным последним числом, чтобы
                // старые файлы без этого числа продолжали читаться.
                transparency = Math.Clamp(saved[Options.Length], 0, 85);
                // Example: [0,1,0,0,3,3,90] sets transparency to 85 and leaves [0,1,0,0,3,3] for
                // the index check. The transparency is kept even if that check then fails.
                saved = saved[..Options.Length];
            }
            if (saved?.Length == Options.Length
                && saved.Select((v, i) => v >= 0 && v < Options[i].Length - 1).All(v => v))
                values = saved;
        }
        catch (JsonException) { /* испорченный файл не мешает запуску */ }
        // Subscribing before the first Apply means a later theme switch rebuilds the brushes for
        // the new light or dark mode.
        theme.Changed += Apply;
        Apply();
    }

    /// <summary>Переписывает ресурсы приложения по выбранным вариантам
    /// и текущей теме.</summary>
    private static void Apply()
    {
        // Диагональный градиент от первого цвета ко второму.
        static LinearGradientBrush Fade(string start, string end) => new()
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = RelativePoint.BottomRight,
            GradientStops = [new GradientStop(Color.Parse(start), 0), new GradientStop(Color.Parse(end), 1)]
        };
        // Every key is overwritten on each call, so controls bound to these resources restyle
        // without being rebuilt.
        var res = Application.Current!.Resources;
        bool dark = ThemeService.Current?.IsDark ?? false;
        var palette = Palettes.ById(ThemeService.Current?.PaletteId);
        var tone = dark ? Palettes.Dark(palette) : Palettes.Light(palette);

        // Only three entries each: index 3 of background and accent takes the palette branch
        // below, so these arrays are read only with 0..2.
        string[] accents = dark ? ["#8EE8DF", "#BDA7FF", "#FFC59B"]
                                : ["#006659", "#5847A8", "#A03E13"];
        string[] scenes = dark ? ["#123D40", "#302A50", "#49302D"]
                               : ["#CDF2EC", "#E7DEFF", "#FFE3D4"];
        // Background index 3 takes the scene, panel and sidebar colours from the current palette's
        // tone; other indexes use the fixed colours.
        res["FlowScene"] = values[4] == 3 ? Fade(tone.CHigh.ToString(), tone.Surface.ToString())
                                          : Fade(scenes[values[4]], dark ? "#08151C" : "#F9FCFF");
        res["FlowPanel"] = values[4] == 3
            ? values[0] switch
            {
                0 => Fade(tone.CHigh.ToString(), tone.CLow.ToString()),
                1 => Fade(tone.CHighest.ToString(), tone.C.ToString()),
                _ => Fade(tone.C.ToString(), tone.C.ToString()),
            }
            : values[0] switch
            {
                0 => Fade(dark ? "#DC1F3537" : "#DBFFFFFF", dark ? "#EE0A1518" : "#4DFFFFFF"),
                1 => Fade(dark ? "#E32A3A43" : "#EBFFFFFF", dark ? "#DE152731" : "#DCE8EFF5"),
                _ => Fade(dark ? "#1E3039" : "#FFFFFF", dark ? "#1E3039" : "#FFFFFF"),
            };
        // The same corner value is published both as a plain double and as a CornerRadius.
        res["FlowPanelRadius"] = FlowDesign.Corners[values[1]];
        res["FlowRadius"] = new CornerRadius(FlowDesign.Corners[values[1]]);
        // Variant 2 gives a 184×74 button; variants 0 and 1 keep it 98×98.
        res["PowerWidth"] = values[2] == 2 ? (double)FlowDesign.Pill : FlowDesign.Power;
        res["PowerHeight"] = values[2] == 2 ? (double)FlowDesign.ShortSide : FlowDesign.Power;
        res["FlowHaloVisible"] = !Reduced && values[2] == 0;
        res["FlowWavesOpacity"] = Reduced ? 0.18 : 1.0;
        res["FlowSky"] = values[4] == 3 ? new SolidColorBrush(tone.Primary)
            : Brush.Parse(FlowDesign.Scenes[values[4]]);
        // Example: transparency 40 gives opacity 0.6. The cast holds because every FlowPanel
        // branch builds a LinearGradientBrush.
        double opacity = 1.0 - transparency / 100.0;
        ((LinearGradientBrush)res["FlowPanel"]!).Opacity = opacity;
        res["FlowSidebar"] = new SolidColorBrush(
            values[4] == 3 ? tone.CLow : Color.Parse(dark ? "#09191D" : "#F0F7F9")) { Opacity = opacity };
        // Скругление держателя кнопки питания под выбранную форму.
        res["PowerRadius"] = new CornerRadius(values[2] == 1 ? 23 : values[2] == 2 ? 37 : 49);
        res["FlowAccent"] = values[5] == 3 ? new SolidColorBrush(tone.Primary) : Brush.Parse(accents[values[5]]);
        res["FlowOnAccent"] = values[5] == 3 ? new SolidColorBrush(tone.OnPrimary)
                                             : Brush.Parse(dark ? "#091D23" : "#FFFFFF");
        res["OrbitName"] = Brush.Parse(dark ? "#BDA7FF" : "#5848AB");
        res["GojiName"] = Brush.Parse(dark ? "#F4F0FF" : "#17172C");
        res["FlowGold"] = Brush.Parse(dark ? "#FFDE99" : "#613405");
        // Called last, after all resources have been rewritten.
        WinterOverlay.RefreshMotion();
    }

    public StudioOptions()
    {
        Spacing = 10;
        for (int i = 0; i < Options.Length; i++)
        {
            // Copies the loop counter so each handler writes its own row; the lambda would
            // otherwise capture the shared loop variable.
            int group = i;
            var row = new DockPanel();
            // Skips the title at index 0, so the selected index equals the stored variant index.
            var pick = new ComboBox { Width = 195, ItemsSource = Options[i][1..].Select(Loc.T).ToArray(), SelectedIndex = values[i] };
            DockPanel.SetDock(pick, Dock.Right);
            pick.SelectionChanged += (_, _) =>
            {
                // A cleared selection reports -1, which would break the index rules Apply relies
                // on.
                if (pick.SelectedIndex < 0) return;
                values[group] = pick.SelectedIndex;
                Apply();
                try
                {
                    // Appending transparency produces the seven-number layout that Init reads
                    // back.
                    SecretFile.Write(FilePath, JsonSerializer.Serialize(values.Append(transparency).ToArray()));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* выбранного варианта просто не будет после перезапуска */ }
            };
            row.Children.Add(pick);
            row.Children.Add(new TextBlock { Text = Loc.T(Options[i][0]), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            Children.Add(row);
        }
        // Верхняя граница в 85 % оставляет панели видимыми.
        var transparencySlider = new Slider { Minimum = 0, Maximum = 85, Value = transparency, TickFrequency = 5, IsSnapToTickEnabled = true };
        var label = new TextBlock { Text = Loc.T("Прозрачность панелей") + $" · {transparency}%" };
        transparencySlider.ValueChanged += (_, _) =>
        {
            // Snapping uses steps of 5; rounding guards against fractional slider values.
            int value = (int)Math.Round(transparencySlider.Value);
            // Skips the restyle and write when the value did not change.
            if (value == transparency) return;
            transparency = value;
            label.Text = Loc.T("Прозрачность панелей") + $" · {value}%";
            Apply();
            try { SecretFile.Write(FilePath, JsonSerializer.Serialize(values.Append(value).ToArray())); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* значение будет видно только до перезапуска */ }
        };
        Children.Add(label);
        Children.Add(transparencySlider);
    }
}
