/*
 * Drives a short paged introduction in which one index is the only state. The current page, button
 * label, dots, code and caption are all computed from that index, so changing it refreshes them
 * all. Next moves forward or, on the last page, finishes, and Skip finishes at once. Finishing
 * writes a marker file and then raises Done, and IsSeen checks for that file so callers can decide
 * whether to show the pages at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvaRo.ViewModels;

/// Короткий рассказ о сервисе — три экрана, которые показываются перед входом, чтобы человек,
/// впервые видящий приложение, понял, что это, прежде чем вводить почту.
///
/// Показываются один раз: факт хранится в файле в пользовательском каталоге.
public sealed partial class OnboardingViewModel : ObservableObject
{
    /// Каждая страница — заголовок и несколько пояснений.
    public IReadOnlyList<OnboardingPage> Pages { get; } =
    [
        new("Работает, когда другие — нет",
            ["Подключение в одно нажатие",
             "Российские сайты и банки — напрямую, мимо VPN",
             OperatingSystem.IsMacOS()
                ? "Значок в строке меню показывает, защищён ли Mac"
                : "Значок в трее показывает, защищён ли компьютер"]),
        new("Как начать",
            ["Войди по почте — придёт код, аккаунт создастся сам",
             "Включи пробный период на главном экране",
             "Нажми большую кнопку — и ты в сети"]),
        // Третья страница зависит от платформы: на macOS — запрос пароля, на Windows — права администратора.
        OperatingSystem.IsMacOS()
            ? new OnboardingPage("Одно разрешение",
                ["При первом подключении macOS попросит пароль от Mac",
                 "Он нужен, чтобы поднять защищённый туннель — Goji его не сохраняет",
                 "Goji не ведёт журнал сайтов, которые ты открываешь"])
            : new OnboardingPage("Права администратора",
                ["Goji запускается с правами администратора",
                 "Без них Windows не даёт создать сетевой адаптер для VPN",
                 "Goji не ведёт журнал сайтов, которые ты открываешь"])
    ];

    /// <summary>
    /// Recomputed on each access and resolves to LocalApplicationData/TorvaRo/onboarding-seen.
    /// </summary>
    private static string SeenPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "TorvaRo", "onboarding-seen");

    /// <summary>
    /// Only the file's existence counts here; its content is never read.
    /// </summary>
    public static bool IsSeen => File.Exists(SeenPath);

    /// Срабатывает по завершении — и по «Далее» на последней странице, и по пропуску.
    public event Action? Done;

    /// <summary>
    /// The generated Index property raises change notifications for every name listed, so any new
    /// property computed from Index must be added here or the view will not update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(IsLast), nameof(NextLabel), nameof(Dots),
                              nameof(Code), nameof(CodeCaption), nameof(NextLabelUpper))]
    private int index;

    public OnboardingPage Current => Pages[Index];
    public bool IsLast => Index == Pages.Count - 1;

    /// <summary>
    /// Any index above 1 falls to the default arm, so with three pages the last page gets "0".
    /// </summary>
    public string Code => Index switch { 0 => "DE", 1 => "LTE", _ => "0" };
    public string CodeCaption => Index switch
    {
        0 => "СТРАНА, ИЗ КОТОРОЙ ТЫ ВЫХОДИШЬ В СЕТЬ",
        1 => "РОССИЙСКИЕ УЗЛЫ, КОГДА МОБИЛЬНУЮ СВЯЗЬ ГЛУШАТ",
        _ => "БЕЗ ПАРОЛЯ И АВТОСПИСАНИЙ",
    };
    public string NextLabelUpper => NextLabel.ToUpperInvariant();
    /// <summary>
    /// With three pages, Index 0 and 1 give "Далее" and Index 2 gives "Начать".
    /// </summary>
    public string NextLabel => IsLast ? "Начать" : "Далее";

    /// По точке на страницу; текущая отмечена true.
    public IReadOnlyList<bool> Dots => Pages.Select((_, i) => i == Index).ToList();

    [RelayCommand]
    private void Next()
    {
        // At Index 2 of 3, IsLast is true, so Finish runs instead of an increment, which keeps
        // Current from reading past the end of Pages.
        if (IsLast) Finish(); else Index++;
    }

    [RelayCommand]
    private void Skip() => Finish();

    private void Finish()
    {
        try
        {
            // The folder may not exist on first run, so it is created before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(SeenPath)!);
            // Stores the current UTC time in round-trip format, and any exception from these two
            // calls is swallowed.
            File.WriteAllText(SeenPath, DateTime.UtcNow.ToString("O"));
        }
        catch { /* не записалось — страница появится ещё раз, не страшно */ }
        // Raised whether or not the write succeeded, so the introduction still closes.
        Done?.Invoke();
    }
}

/// <summary>
/// Immutable page data: a title and its lines of explanation.
/// </summary>
public sealed record OnboardingPage(string Title, IReadOnlyList<string> Points);
