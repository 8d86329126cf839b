/*
 * Ids of the nodes marked as favourite, kept as a JSON list in favorites.json in the app's data
 * folder.
 */
using System.Collections.Generic;

namespace TorvaRo.Services;

public sealed class FavoriteServersStore
{
    private static string FilePath => SecretFile.PathFor("favorites.json");
    private readonly HashSet<string> _ids;

    public FavoriteServersStore()
    {
        _ids = SecretFile.ReadJson<HashSet<string>>(FilePath) ?? new();
    }

    public bool IsFavorite(string id) => _ids.Contains(id);

    public void Toggle(string id)
    {
        if (!_ids.Remove(id)) _ids.Add(id);
        SecretFile.WriteJson(FilePath, _ids);
    }
}
