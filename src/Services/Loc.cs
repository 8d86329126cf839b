/*
 * UI language: ru (the keys themselves), en and zh from the embedded Assets/Strings/<code>.json
 * tables. The choice is saved in the app data folder; a key without a translation shows as is.
 * Item(key) gives one object per key whose Value follows the language, for {c:T} bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace TorvaRo.Services;

public sealed class Loc
{
    public static string[] Codes { get; } = ["ru", "en", "zh"];
    public static string[] Titles { get; } = ["RU", "EN", "ZH"];
    public static Loc Instance { get; } = new();

    private static string FilePath => SecretFile.PathFor("lang");
    private readonly Dictionary<string, LocItem> _items = new();
    private Dictionary<string, string> _table = new();

    public string Lang { get; private set; } = "ru";
    public event Action? Changed;

    private Loc()
    {
        string? saved = null;
        try { saved = SecretFile.Read(FilePath)?.Trim(); } catch (IOException) { }
        if (saved != null && Array.IndexOf(Codes, saved) > 0) Load(saved);
    }

    public void Set(string code)
    {
        if (Array.IndexOf(Codes, code) < 0 || code == Lang) return;
        Load(code);
        try { SecretFile.Write(FilePath, code); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        foreach (var item in _items.Values) item.Refresh();
        Changed?.Invoke();
    }

    public LocItem Item(string key)
    {
        if (!_items.TryGetValue(key, out var item)) _items[key] = item = new LocItem(key);
        return item;
    }

    public static string T(string key) => Instance._table.TryGetValue(key, out var s) ? s : key;

    private void Load(string code)
    {
        Lang = code;
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Strings.{code}.json");
        _table = stream == null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}

/// <summary>Перевод одного ключа; Value меняется вместе с языком.</summary>
public sealed class LocItem : INotifyPropertyChanged
{
    private readonly string _key;
    internal LocItem(string key) => _key = key;
    public string Value => Loc.T(_key);
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
}
