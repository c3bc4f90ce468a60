/*
 * Builds the membership settings from a JSON file. A missing file gives inactive settings with an
 * empty admin hash; otherwise the active flag, admin password hash and payment address are read
 * leniently.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class MembershipConfiguration
{
    /// <summary>
    /// Reads membership.local.json ({"active":true,"adminPasswordHash":"...","paymentUrl":"..."}).
    /// Without the file membership is off.
    /// </summary>
    internal static MembershipConfiguration Load(string path, bool testMode)
    {
        // A missing file uses the two-argument constructor, so no payment address is passed.
        if (!File.Exists(path)) return new(false, "");
        // Invalid JSON throws out of Load. The document is disposed after the values are copied
        // out.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        // A missing or non-string property gives "", so "paymentUrl": 5 reads as empty.
        string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        // Only the JSON literal true turns membership on; "true" as a string or the number 1
        // leaves it off.
        bool active = root.TryGetProperty("active", out var flag) && flag.ValueKind == JsonValueKind.True;
        return new(active, Text("adminPasswordHash"), Text("paymentUrl"));
    }
}
