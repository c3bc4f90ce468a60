/*
 * Describes each sectoral definition screen by a kind string and turns submitted JSON values into
 * a column dictionary for that screen's table. Mode resolves the kind into a descriptor that holds
 * the program, form, title, table, company scope and field list. Parse takes that descriptor and
 * the request values. It converts each editable field by its declared type, renames the generic
 * code and name fields to table columns, and rejects any key that is not an editable field of the
 * mode.
 */
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Application;

public sealed record SectoralDefinitionField(
    string Field,
    string Title,
    string Type = "text",
    bool ReadOnly = false);

public sealed record SectoralDefinitionMode(
    string Kind,
    string Program,
    string Form,
    string Title,
    string Table,
    bool CompanyScoped,
    SectoralDefinitionField[] Fields);

public static class SectoralDefinitions
{
    /// <summary>
    /// Unknown kinds throw ArgumentException. The kind is kept on the descriptor because Parse uses
    /// it to pick the column for name.
    /// </summary>
    public static SectoralDefinitionMode Mode(string kind) => kind switch
    {
        "slaughter-species" => new(kind, "14-2-2", "FormHayvanTuruMezbaa", "Hayvan Türleri", "MezbaaHayvanTurleri", false, [
            new("code", "Kodu", "text", false), new("name", "Adı", "text", false),
            new("OnTanimliKantarId", "OnTanimliKantarId", "number", true), new("Kucukbas", "Küçükbaş", "checkbox", false)]),
        "dental-treatments" => new(kind, "14-4-1", "FormTedaviTurleri", "Tedavi Türleri", "DentalProcedure", false, [
            new("name", "Tedavi Açıklaması", "text", false), new("Fiyat", "Fiyat", "decimal", false),
            new("Zaman", "Zaman", "number", false), new("GroupTuru", "GroupTuru", "number", false), new("Type", "Type", "number", false)]),
        "construction-types" => new(kind, "14-5-7", "FormInsaatImalatTurleri", "İnşaat İmalat Türleri", "InsaatImalatTurleri", true, [
            new("code", "Kodu", "text", false), new("name", "Adı", "text", false), new("Birim", "Birim", "text", false)]),
        "slaughter-parameters" => new(kind, "14-2-10", "FormMezbaaParametre", "Mezbaa Parametre", "MezbaaGenelParametre", true, [
            new("YagliYagsizOran", "Yağlı Kesim Oran", "decimal", false), new("GiristeOtoBarkodYazilsin", "Girişte Oto Barkod Yazılsın", "checkbox", false),
            new("TartimdaOtoBarkodYazilsin", "Tartımda Oto Barkod Yazılsın", "checkbox", false), new("TartimdaOtoFisYazilsin", "Tartımda Oto Fiş Yazılsın", "checkbox", false),
            new("KesimdeOtoBarkodYazilsin", "Kesimde Oto Barkod Yazılsın", "checkbox", false)]),
        _ => throw new ArgumentException("Sektörel tanım modu geçersiz.")
    };

    public static Dictionary<string, object?> Parse(SectoralDefinitionMode mode, IReadOnlyDictionary<string, JsonElement> values)
    {
        var result = new Dictionary<string, object?>();
        // Read-only fields are never written, and fields absent from the request are skipped, so
        // the result holds only what was sent.
        foreach (var field in mode.Fields.Where(f => !f.ReadOnly))
        {
            if (!values.TryGetValue(field.Field, out var value)) continue;
            // A decimal accepts a JSON string or number with sign, point and exponent but no
            // thousands separator, so "-1.5e2" gives -150 and "1,5" fails. A number needs a JSON
            // integer, and a checkbox needs a JSON boolean. Any conversion failure becomes
            // ArgumentException carrying the field's title.
            try
            {
                // "code" becomes Kodu; "name" becomes Name for dental-treatments and Adi for the
                // other kinds; every other field keeps its own name.
                result[field.Field == "code" ? "Kodu" : (field.Field == "name" ? (mode.Kind == "dental-treatments" ? "Name" : "Adi") : field.Field)] = field.Type switch
                {
                    "decimal" => decimal.Parse(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture),
                    "number" => value.GetInt32(),
                    "checkbox" => value.GetBoolean(),
                    _ => value.GetString() ?? string.Empty
                };
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or JsonException) { throw new ArgumentException(field.Title + " değerini kontrol edin."); }
        }
        // The key check runs after conversion, so a bad value is reported before an unknown key. A
        // read-only field such as OnTanimliKantarId is rejected here as invalid.
        var allowed = mode.Fields.Where(f => !f.ReadOnly).Select(f => f.Field).ToHashSet(StringComparer.Ordinal);
        foreach (var key in values.Keys) if (!allowed.Contains(key)) throw new ArgumentException("Sektörel tanım alanı geçersiz: " + key);
        return result;
    }
}
