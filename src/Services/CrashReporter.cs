/*
 * Keeps the report of the last crash (written by Program.LogCrash) until the next start takes it.
 */
using System.IO;

namespace TorvaRo.Services;

public static class CrashReporter
{
    internal static string FilePath => SecretFile.PathFor("crash-report.txt");

    /// <summary>Отчёт о сбое прошлого запуска (один раз) или null.</summary>
    public static string? TakePendingReport()
    {
        try
        {
            var report = SecretFile.Read(FilePath);
            if (report != null) File.Delete(FilePath);
            return string.IsNullOrWhiteSpace(report) ? null : report;
        }
        catch (IOException) { return null; }
    }
}
