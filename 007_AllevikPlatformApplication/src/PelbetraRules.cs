
/*
 * Helpers for the import: prefixed customer codes, length-capped strings, collection dates and
 * titles, and matching unit text against a material's Brm1 to Brm4 slots.
 */
namespace Allevik.Platform.Application;

public sealed record PelbetraResolvedUnit(
    InvoiceUnit Unit,
    Dictionary<string, object?> Material);

public static class PelbetraRules
{
    public static string CustomerCode(string? prefix, string code) =>
        string.IsNullOrWhiteSpace(code) ? "" : (prefix ?? "").Trim() + code.Trim();

    /// <summary>
    /// Null becomes "", and a string shorter than length is returned unchanged.
    /// </summary>
    public static string Left(string? value, int length) =>
        string.IsNullOrEmpty(value) ? value ?? "" : value[..Math.Min(value.Length, length)];

    /// <summary>
    /// An unset date (DateTime.MinValue) falls back to today; the time of day is always dropped.
    /// </summary>
    public static DateTime CollectionDate(PelbetraTahsilat value, DateTime today) =>
        value.Tarih == DateTime.MinValue ? today.Date : value.Tarih.Date;

    /// <summary>
    /// Any value other than the three named ones gets the "Çek Tahsilat" title.
    /// </summary>
    public static string CollectionTitle(PelbetraTahsilatTur type) => type switch
    {
        PelbetraTahsilatTur.Nakit => "Nakit Tahsilat",
        PelbetraTahsilatTur.KrediKarti => "Kredi Kartı Tahsilat",
        PelbetraTahsilatTur.Senet => "Senet Tahsilat",
        _ => "Çek Tahsilat"
    };

    /// <summary>
    /// Works on the row from DalberaRules.MaterialUnits; blank input resolves to unit 1 with an
    /// empty code.
    /// </summary>
    public static PelbetraResolvedUnit Unit(IReadOnlyDictionary<string, object?> material, string input)
    {
        var row = DalberaRules.MaterialUnits(material);
        var wanted = (input ?? "").Trim().ToUpperInvariant();
        if (wanted == "")
        {
            return new(InvoiceUnits.Resolve(row, new(0, 1, "", 1m, 0m, 0m, [], "", 1)), row);
        }

        var unit = 1;
        var matched = false;
        for (var i = 1; i <= 4; i++)
        {
            var current = Convert.ToString(row.GetValueOrDefault("Brm" + i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            var normalized = current.Trim().ToUpperInvariant();
            if (normalized == "")
            {
                continue;
            }

            // KOL and KL count as the same unit, so input "kol" matches a slot holding "KL"; the
            // slot's trimmed spelling is written back into the row.
            if (wanted == normalized || (wanted == "KOL" && normalized == "KL") || (wanted == "KL" && normalized == "KOL"))
            {
                unit = i;
                row["Brm" + i] = current.Trim();
                matched = true;
                break;
            }
        }

        // Without a match, unit is still 1, so an unknown unit takes Brm1's code.
        var code = Convert.ToString(row.GetValueOrDefault("Brm" + unit), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        if (!matched)
        {
            unit = 1;
        }

        return new(InvoiceUnits.Resolve(row, new(0, 1, code, 1m, 0m, 0m, [], "", unit)), row);
    }
}
