/*
 * One server node of the subscription or one custom node added from a share link: address,
 * the full xray config used to connect, and the country/city shown on the lists.
 */
namespace TorvaRo.Models;

public sealed class VlessNode
{
    public string Id { get; set; } = "";           // "custom-xxxxxxxx" у своих узлов
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string? Uuid { get; set; }
    public string ConnectPayloadJson { get; set; } = "";   // полный JSON-конфиг xray
    public string CountryCode { get; set; } = "ZZ";        // ISO-2, "ZZ" — неизвестно
    public string? City { get; set; }
    public bool IsCustom => Id.StartsWith("custom-");
}
