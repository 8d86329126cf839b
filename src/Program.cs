/*
 * Entry point: starts the Avalonia desktop lifetime and routes unhandled exceptions to LogCrash,
 * which leaves a crash report for CrashReporter to hand back at the next start.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using TorvaRo.Services;

namespace TorvaRo;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) LogCrash(ex); };
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash(e.Exception); e.SetObserved(); };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>Записывает отчёт о сбое; следующий запуск предложит отправить его в поддержку.</summary>
    public static void LogCrash(Exception ex)
    {
        try
        {
            Console.Error.WriteLine(ex);
            Directory.CreateDirectory(Path.GetDirectoryName(CrashReporter.FilePath)!);
            File.AppendAllText(CrashReporter.FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}\n\n");
        }
        catch { /* сбой записи отчёта не должен ронять приложение дальше */ }
    }
}
