/*
 * Stand-in for the update info: GET /api/update answers the latest app version, taken from the
 * BELLATOR_LATEST_VERSION environment variable (1.0.0 when unset, i.e. the version the client has).
 */

namespace TorvaRo.Stubs.Backend;

public static class UpdateEndpoints
{
    public static void Map(WebApplication app, BackendState state)
    {
        app.MapGet("/api/update", () => Results.Json(new
        {
            version = Environment.GetEnvironmentVariable("BELLATOR_LATEST_VERSION") is { Length: > 0 } v ? v : "1.0.0",
            url = (string?)null,
            notes = "Исправления и улучшения"
        }));
    }
}
