/*
 * Rules of the shared pieces: converters, language switch with fallback, markup keys that carry
 * their spaces, font scale follow-up, crash report handed back once.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using TorvaRo.Converters;
using TorvaRo.Services;
using TorvaRo.Utils;
using TorvaRo.Views;

namespace TorvaRo.Tests;

public class InfraTests
{
    /// <summary>
    /// Passes bool as the target type and the invariant culture, so the result does not depend on
    /// the machine's culture.
    /// </summary>
    private static object? ConvertWith(Avalonia.Data.Converters.IValueConverter c, object? v, object? p) =>
        c.Convert(v, typeof(bool), p, CultureInfo.InvariantCulture);

    [Fact]
    public void Converters()
    {
        // IntEquals compares the value with its string parameter read as a number.
        Assert.Equal(true, ConvertWith(Conv.IntEquals, 2, "2"));
        Assert.Equal(false, ConvertWith(Conv.IntEquals, 1, "2"));
        // StringIn takes a parameter list split by spaces, commas or pipes and matches whole
        // entries only: "iss" does not match "issue".
        Assert.Equal(true, ConvertWith(Conv.StringIn, "issue", "ok issue,switch"));
        Assert.Equal(true, ConvertWith(Conv.StringIn, "switch", "ok|switch"));
        Assert.Equal(false, ConvertWith(Conv.StringIn, "iss", "issue"));
        Assert.Equal(true, ConvertWith(Conv.NonZero, 3, null));
        Assert.Equal(true, ConvertWith(Conv.IsZero, 0, null));
    }

    // On the UI thread, where the language picker switches it: what follows the language touches views.
    [AvaloniaFact]
    public void LanguageSwitchFollowsAndFallsBack()
    {
        var item = Loc.Instance.Item("Повторить");
        // Item gives the same object for the same key each time, so every binding to a key shares
        // one change notification.
        Assert.Same(item, Loc.Instance.Item("Повторить"));
        var raised = 0;
        item.PropertyChanged += (_, _) => raised++;
        try
        {
            Loc.Instance.Set("en");
            Assert.Equal("Retry", item.Value);
            Assert.Equal("нет такого ключа", Loc.T("нет такого ключа"));
            // Set also writes the chosen language code to the "lang" file.
            Assert.Equal("en", SecretFile.Read(SecretFile.PathFor("lang")));
            Loc.Instance.Set("zh");
            Assert.NotEqual("Повторить", Loc.T("Повторить"));
        }
        finally { Loc.Instance.Set("ru"); }
        Assert.Equal("Повторить", item.Value);
        // Three notifications, one for each Set: en, zh and back to ru.
        Assert.Equal(3, raised);
    }

    [AvaloniaFact]
    public void MarkupKeysWithSpacesAreTranslated()
    {
        static string[] Runs(Control view) => view.GetLogicalDescendants().OfType<TextBlock>()
            .SelectMany(t => t.Inlines?.OfType<Run>() ?? []).Select(r => r.Text ?? "").ToArray();
        foreach (var (code, sent) in new[] { ("en", "Sent to "), ("zh", "已发送至 ") })
        {
            try
            {
                Loc.Instance.Set(code);
                // The translated texts keep the spaces at the edges of their keys: a trailing one
                // in "Sent to " and a leading one in " MB/s".
                Assert.Contains(sent, Runs(new LoginView()));
                Assert.Contains(" MB/s", Runs(new ConnectView()));
            }
            finally { Loc.Instance.Set("ru"); }
        }
    }

    [AvaloniaFact]
    public void FontSizeFollowsScale()
    {
        var text = new TextBlock();
        // ProvideValue returns a binding for base size 10 that follows FontScale.
        text.Bind(TextBlock.FontSizeProperty, (IBinding)new FsExtension(10).ProvideValue(null));
        try
        {
            FontScale.Instance.Apply(FontSizePreset.Large);
            Assert.True(text.FontSize > 10);
        }
        finally { FontScale.Instance.Apply(FontSizePreset.Normal); }
        // After the Normal preset the size is exactly the base 10 again.
        Assert.Equal(10, text.FontSize);
    }

    [Fact]
    public void CrashReportIsTakenOnce()
    {
        // Clears any report left over from an earlier run first.
        CrashReporter.TakePendingReport();
        Program.LogCrash(new InvalidOperationException("boom"));
        Assert.Contains("boom", CrashReporter.TakePendingReport());
        // A report is handed back only once; taking it again gives null.
        Assert.Null(CrashReporter.TakePendingReport());
    }
}
