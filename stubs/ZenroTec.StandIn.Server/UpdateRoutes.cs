// Stand-in for the maker's update server (006 UpdateClientService): check, heartbeat, package download and log
// push. It serves the real packages found in the folder given at start (--updates), laid out as
// <product>/<version>[-<runtime>].<zip|msi|deb|rpm>, with their SHA-256 computed from the files. Every call
// must carry X-ZenroTec-Update-Key equal to the server's own setting.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZenroTec.StandIn.Server;

public static class UpdateRoutes
{
    public const string UpdateKeyHeader = "X-ZenroTec-Update-Key";
    private static readonly string[] PackageKinds = ["zip", "msi", "deb", "rpm"];

    public static void Map(WebApplication app, StandInState state)
    {
        var heartbeats = new ConcurrentDictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var logs = new ConcurrentDictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
        var logger = app.Logger;

        app.MapPost("/api/updates/{product}/heartbeat", (string product, JsonElement body, HttpContext http) =>
        {
            if (!HasUpdateKey(http, state))
                return Results.Unauthorized();
            var clientId = body.TryGetProperty("clientId", out var id) ? id.GetString() ?? "" : "";
            heartbeats[product + "/" + clientId] = body.Clone();
            logger.LogInformation("Update: heartbeat {Product} client {ClientId} version {Version}", product, clientId,
                body.TryGetProperty("currentVersion", out var v) ? v.GetString() : "?");
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/updates/{product}/check", (string product, string? currentVersion, string? clientId, string? runtime, string? packageFormat, HttpContext http) =>
        {
            if (!HasUpdateKey(http, state))
                return Results.Unauthorized();
            var latest = FindLatest(state, product, runtime, packageFormat);
            if (latest is null || (Version.TryParse(currentVersion, out var current) && latest.Value.Version <= current))
                return Results.Json(new { latestVersion = (string?)null, downloadUrl = (string?)null, sha256 = (string?)null, packageKind = (string?)null });
            var (version, file, kind) = latest.Value;
            using var stream = File.OpenRead(file);
            return Results.Json(new
            {
                latestVersion = version.ToString(),
                downloadUrl = $"api/updates/{Uri.EscapeDataString(product)}/packages/{Uri.EscapeDataString(Path.GetFileName(file))}",
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                packageKind = kind,
            });
        });

        app.MapGet("/api/updates/{product}/packages/{fileName}", (string product, string fileName, HttpContext http) =>
        {
            if (!HasUpdateKey(http, state))
                return Results.Unauthorized();
            var folder = ProductFolder(state, product);
            var path = folder is null ? null : Path.GetFullPath(Path.Combine(folder, fileName));
            return path is not null && Path.GetDirectoryName(path) == folder && File.Exists(path)
                ? Results.File(path, "application/octet-stream", fileName)
                : Results.NotFound();
        });

        app.MapPost("/api/agent-logs/push", (JsonElement body, HttpContext http) =>
        {
            if (!HasUpdateKey(http, state))
                return Results.Unauthorized();
            var source = body.TryGetProperty("sourceApp", out var s) ? s.GetString() ?? "" : "";
            var items = body.TryGetProperty("items", out var i) && i.ValueKind == JsonValueKind.Array ? i.EnumerateArray().Select(e => e.Clone()).ToList() : [];
            var stored = logs.GetOrAdd(source, _ => []);
            lock (stored)
                stored.AddRange(items);
            var last = items.Count == 0 ? "" : items[^1].TryGetProperty("localRecordId", out var r) ? r.GetString() ?? "" : "";
            return Results.Json(new { success = true, acceptedCount = items.Count, lastAckRecordId = last, message = "" });
        });
    }

    private static bool HasUpdateKey(HttpContext http, StandInState state) =>
        AgentPortalRoutes.HeaderEquals(http, UpdateKeyHeader, state.Options.UpdateApiKey);

    private static string? ProductFolder(StandInState state, string product)
    {
        if (string.IsNullOrWhiteSpace(state.Options.UpdatesPath) || product.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || product is "." or "..")
            return null;
        var folder = Path.GetFullPath(Path.Combine(state.Options.UpdatesPath, product));
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>Newest package of the product; with a runtime, files for another runtime are skipped.</summary>
    private static (Version Version, string File, string Kind)? FindLatest(StandInState state, string product, string? runtime, string? packageFormat)
    {
        var folder = ProductFolder(state, product);
        if (folder is null)
            return null;
        (Version Version, string File, string Kind)? best = null;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var kind = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            if (!PackageKinds.Contains(kind) || (!string.IsNullOrWhiteSpace(packageFormat) && !string.Equals(kind, packageFormat.Trim(), StringComparison.OrdinalIgnoreCase)))
                continue;
            var name = Path.GetFileNameWithoutExtension(file);
            var dash = name.IndexOf('-');
            var fileRuntime = dash < 0 ? "" : name[(dash + 1)..];
            if (!Version.TryParse(dash < 0 ? name : name[..dash], out var version) ||
                (fileRuntime.Length > 0 && !string.IsNullOrWhiteSpace(runtime) && !string.Equals(fileRuntime, runtime.Trim(), StringComparison.OrdinalIgnoreCase)))
                continue;
            if (best is null || version > best.Value.Version)
                best = (version, file, kind);
        }
        return best;
    }
}
