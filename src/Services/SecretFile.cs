/*
 * Small text files of the app in the per-user application data folder
 * (LocalApplicationData/TorvaRo/<name>): path, read (null when missing) and write.
 */
using System;
using System.IO;

namespace TorvaRo.Services;

public static class SecretFile
{
    public static string PathFor(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TorvaRo", name);

    public static string? Read(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
