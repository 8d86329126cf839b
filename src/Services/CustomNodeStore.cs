/*
 * The nodes the user added by hand (share links read by NodeLinkParser.Parse), kept as a JSON list
 * in custom-nodes.json in the app's data folder.
 */
using System.Collections.Generic;
using System.Linq;
using TorvaRo.Models;

namespace TorvaRo.Services;

public sealed class CustomNodeStore
{
    private static string FilePath => SecretFile.PathFor("custom-nodes.json");
    private readonly List<VlessNode> _nodes;

    public CustomNodeStore()
    {
        _nodes = SecretFile.ReadJson<List<VlessNode>>(FilePath) ?? new();
    }

    public IReadOnlyList<VlessNode> All => _nodes.ToList();

    public void Add(VlessNode node)
    {
        SubscriptionService.SetPlace(node);
        _nodes.Add(node);
        Save();
    }

    public void Remove(string id)
    {
        if (_nodes.RemoveAll(n => n.Id == id) > 0) Save();
    }

    private void Save() => SecretFile.WriteJson(FilePath, _nodes);
}
