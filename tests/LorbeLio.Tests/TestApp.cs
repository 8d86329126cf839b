/*
 * Headless Avalonia for the UI tests: the real App (styles, resources, fonts) without a window system;
 * Skia draws, so the app's own fonts are loaded as in the program.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TorvaRo.Tests.TestApp))]

namespace TorvaRo.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
