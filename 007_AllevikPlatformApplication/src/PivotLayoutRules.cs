using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Allevik.Platform.Application;

public static class PivotLayoutRules
{
    /// <summary>
    /// A design is a JSON object of at most 64 KB whose lists (groups, values, ...) name only the
    /// screen's fields, each at most once per list.
    /// </summary>
    public static void Validate(JsonElement layout, IReadOnlySet<string> fields)
    {
        if (layout.ValueKind != JsonValueKind.Object || layout.GetRawText().Length > 65536) throw new ArgumentException("Rapor düzeni geçersiz.");
        foreach (var list in layout.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Array))
        {
            var names = list.Value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new ArgumentException("Rapor düzeni geçersiz.")).ToList();
            if (names.Any(n => !fields.Contains(n)) || names.Distinct(StringComparer.Ordinal).Count() != names.Count)
                throw new ArgumentException("Rapor düzeni bu raporda olmayan veya tekrarlanan alan içeriyor.");
        }
    }
}
