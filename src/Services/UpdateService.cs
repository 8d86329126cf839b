/*
 * Asks the backend (GET /api/update) which version of the app is the latest and returns it when
 * it is newer than this build; any failure counts as "no update". CurrentVersion is the version
 * of this assembly.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace TorvaRo.Services;

/// <summary>A newer version the backend offers; Url is where to get it, when the backend names one.</summary>
public sealed record UpdateInfo(string Version, string? Url, string? Notes);

public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Version CurrentVersion { get; } =
        typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var info = await Http.GetFromJsonAsync<UpdateInfo>(new Uri(ApiClient.DefaultBaseAddress, "api/update"), ApiClient.Json);
            return info != null && Version.TryParse(info.Version, out var v) && v > CurrentVersion ? info : null;
        }
        catch { return null; }   // нет сети, нет адреса, не тот ответ — просто нет обновления
    }
}
