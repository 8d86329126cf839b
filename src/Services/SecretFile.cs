/*
 * Small text files of the app in the per-user application data folder
 * (LocalApplicationData/TorvaRo/<name>): path, read (null when missing) and write, as text or as JSON
 * (ReadJson gives null for a missing or unreadable file).
 */
using System;
using System.IO;
using System.Text.Json;

namespace TorvaRo.Services;

public static class SecretFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string PathFor(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TorvaRo", name);

    public static string? Read(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public static T? ReadJson<T>(string path) where T : class
    {
        try { return Read(path) is { } json ? JsonSerializer.Deserialize<T>(json, Json) : null; }
        catch { return null; }
    }

    public static void WriteJson<T>(string path, T value) => Write(path, JsonSerializer.Serialize(value, Json));
}
