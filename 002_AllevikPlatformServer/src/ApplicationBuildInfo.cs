/*
 * Serves build details over HTTP: a version string taken from the assembly and optional release
 * notes. Map reads the update timestamp, version and notes once at startup, and registers a GET
 * endpoint that returns them as JSON with caching disabled.
 */
namespace Allevik.Platform.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Reflection;
using System.Text.Json;

internal static class ApplicationBuildInfo
{
    internal static string Version
    {
        get
        {
            var informational = typeof(ApplicationBuildInfo).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Build metadata after '+' is dropped, so "1.4.0+abc123" becomes "1.4.0". Without an
            // informational version the assembly version is used, and "—" is used when neither
            // exists.
            return informational?.Split('+')[0]
                ?? typeof(ApplicationBuildInfo).Assembly.GetName().Version?.ToString()
                ?? "—";
        }
    }

    public static void Map(WebApplication app)
    {
        var updatedAtUtc = typeof(ApplicationBuildInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "WebAppUpdatedAtUtc")
            ?.Value;
        var version = Version;
        string? releaseNotes = null;
        var notesPath = Path.Combine(app.Environment.ContentRootPath, "release-notes.json");
        if (File.Exists(notesPath))
        {
            // The notes file is read only here, so a file changed after startup is not picked up
            // until the app restarts.
            using var notes = JsonDocument.Parse(File.ReadAllText(notesPath));
            // Notes are returned only when the file's version matches the running version, so
            // notes left from another build come back as null.
            if (notes.RootElement.GetProperty("version").GetString() == version)
            {
                releaseNotes = notes.RootElement.GetProperty("notes").GetString();
            }
        }
        app.MapGet("/health/application-build", (HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return Results.Ok(new { updatedAtUtc, version, releaseNotes });
        });
    }
}
