/*
 * Journal rotation of the log folder: a log file whose last archive is older than the interval is
 * compressed into <name>-<time>.log.gz and emptied; then the oldest archives are deleted while all
 * archives together exceed the limit in MB.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TorvaRo.Services;

public static class LogRotation
{
    public static void Run(string dir, int limitMb, int intervalHours)
    {
        if (!Directory.Exists(dir)) return;
        var now = DateTime.UtcNow;
        foreach (var log in Directory.GetFiles(dir, "*.log"))
        {
            var name = Path.GetFileNameWithoutExtension(log);
            var last = Directory.GetFiles(dir, name + "-*.log.gz").Select(File.GetLastWriteTimeUtc)
                .DefaultIfEmpty(File.GetCreationTimeUtc(log)).Max();
            if (new FileInfo(log).Length == 0 || now - last < TimeSpan.FromHours(intervalHours)) continue;
            try
            {
                // The writers append, so emptying the file in place keeps their handles valid.
                using var src = new FileStream(log, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                using (var gz = new GZipStream(File.Create(Path.Combine(dir, $"{name}-{now:yyyyMMdd-HHmmss}.log.gz")), CompressionLevel.Optimal))
                    src.CopyTo(gz);
                src.SetLength(0);
            }
            catch (IOException) { /* файл занят — в следующий раз */ }
        }
        long total = 0, limit = limitMb * 1024L * 1024L;
        foreach (var archive in new DirectoryInfo(dir).GetFiles("*.log.gz").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            total += archive.Length;
            if (total > limit)
                try { archive.Delete(); } catch (IOException) { }
        }
    }
}
