using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// A field of the company card (a dbo.Sirketler column): its key, whether it holds a secret, and
/// its default (a boolean, a string, or the "year-start" marker).
/// </summary>
internal sealed record CompanyDefinitionField(string Key, string Label, bool Secret, JsonElement Default);

/// <summary>
/// The company card's fields, read from Configuration/company-definition.json ({"fields":[...]}).
/// Without that file no field has a default.
/// </summary>
internal sealed class CompanyDefinitionCatalog
{
    readonly Lazy<CompanyDefinitionField[]> fields = new(() =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Configuration", "company-definition.json");
        if (!File.Exists(path)) return [];
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.GetProperty("fields").EnumerateArray().Select(f => new CompanyDefinitionField(
            f.GetProperty("key").GetString()!,
            f.TryGetProperty("label", out var label) ? label.GetString() ?? "" : "",
            f.TryGetProperty("secret", out var secret) && secret.GetBoolean(),
            f.TryGetProperty("default", out var value) ? value.Clone() : default)).ToArray();
    });
    internal IReadOnlyList<CompanyDefinitionField> Fields => fields.Value;
}
