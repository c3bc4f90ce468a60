using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed record FirstInstallWebDesign(int Module, int Type, string Title, string File);

/// <summary>
/// The Web App's standard layouts a new company gets: the "webDesigns" list of
/// Configuration/first-install/catalog.json with each layout file that is shipped.
/// </summary>
internal static class FirstInstallWebDesigns
{
    internal static IEnumerable<(FirstInstallWebDesign Type, byte[] Layout)> Read()
    {
        var path = Path.Combine(FirstInstallCatalog.Root, "catalog.json");
        if (!File.Exists(path)) yield break;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty("webDesigns", out var list)) yield break;
        foreach (var design in list.Deserialize<FirstInstallWebDesign[]>(new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [])
        {
            var file = Path.Combine(FirstInstallCatalog.Root, design.File);
            if (File.Exists(file)) yield return (design, File.ReadAllBytes(file));
        }
    }
}
