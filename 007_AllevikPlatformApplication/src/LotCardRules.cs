/*
 * Validates a JSON lot-card payload and converts it into typed values keyed by field name. It also
 * maps screen kinds to lot type numbers and program codes. Normalize rejects unknown keys,
 * converts each value according to its kind in Fields, and then checks the lot number, type and
 * material id. Movement turns an incoming/outgoing pair into a non-negative quantity and a
 * direction flag.
 */
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Application;

public static class LotCardRules
{
    /// <summary>
    /// These are the only keys accepted, and the value names the conversion Normalize applies. The
    /// default comparer makes key matching case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string> {
        ["LOTNO"]="text",["ACIKLAMA"]="text",["KAYNAKLOTNO"]="text",["TURU"]="integer",["MalzemeID"]="integer",
        ["BELGETARIHI"]="date",["SKTDATE"]="date",["SertifikaTarihi"]="date",["SertifikaNo"]="text",["URETIMPARTINO"]="text",
        ["Agirlik"]="number",["En"]="number",["Boy"]="number",["Yukseklik"]="number",["OlcuOuthDim"]="number",["OlcuIInnDim"]="number",["ParcaAdeti"]="number",["ToplamKg"]="number"
    };
    /// <summary>
    /// Only "products" (1) and "raw" (2) are valid here, while Program also accepts "movements".
    /// </summary>
    public static int Type(string kind) => kind switch { "products" => 1, "raw" => 2, _ => throw new ArgumentException("Lot rehber türü geçersiz.") };
    public static string Program(string kind) => kind switch { "products" => "19-1-1", "raw" => "19-1-2", "movements" => "19-2-4", _ => throw new ArgumentException("Lot ekranı geçersiz.") };
    public static Dictionary<string, object?> Normalize(Dictionary<string, JsonElement>? input)
    {
        // A null payload or any unknown key rejects the whole card before any value is converted.
        if (input is null || input.Any(p => !Fields.ContainsKey(p.Key))) throw new ArgumentException("Lot kartında tanınmayan alan var.");
        var values = new Dictionary<string, object?>();
        foreach (var (key, raw) in input)
        {
            // A JSON null becomes an empty string for text fields and null for every other kind.
            if (raw.ValueKind == JsonValueKind.Null) { values[key] = Fields[key] == "text" ? "" : null; continue; }
            // Number fields accept either a JSON number or an invariant-culture string such as
            // "-12.5", with no thousands separators or exponent. Date fields keep only the date
            // part.
            try { values[key] = Fields[key] switch {
                "integer" => raw.GetInt32(),
                "number" => raw.ValueKind == JsonValueKind.String ? decimal.Parse(raw.GetString()!, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) : raw.GetDecimal(),
                "date" => raw.GetDateTime().Date,
                _ => raw.GetString() ?? ""
            }; }
            catch(Exception ex) when(ex is InvalidOperationException or FormatException or OverflowException) { throw new ArgumentException("Lot kartı alan biçimi geçersiz: " + key); }
            if(values[key] is string text && text.Length > 2000) throw new ArgumentException("Lot kartı metni çok uzun.");
            // The year 1753 is the lower bound of the SQL date range named in the message.
            if(values[key] is DateTime date && date.Year < 1753) throw new ArgumentException("Lot tarihi SQL tarih aralığının dışında."); }
        // LOTNO must be present and non-blank, so a JSON null (stored as "") fails.
        if (!values.TryGetValue("LOTNO", out var code) || string.IsNullOrWhiteSpace(Convert.ToString(code))) throw new ArgumentException("Lot numarası boş olamaz.");
        // A missing or null TURU counts as 0 and fails the 1–2 check.
        var type = Convert.ToInt32(values.GetValueOrDefault("TURU") ?? 0);
        if (type is < 1 or > 2) throw new ArgumentException("Lot tipini seçin.");
        // A missing MalzemeID counts as 0 and passes, so only negative ids are rejected.
        if (Convert.ToInt32(values.GetValueOrDefault("MalzemeID") ?? 0) < 0) throw new ArgumentException("Malzeme seçimi geçersiz.");
        return values;
    }

    public static (decimal Quantity, int Flag) Movement(decimal incoming, decimal outgoing)
    {
        // For example, incoming 5 and outgoing 8 give (3, -1), and equal values give (0, -1). The
        // subtraction can overflow only when the signs differ near decimal's limits.
        try { return incoming > outgoing ? (incoming - outgoing, 1) : (outgoing - incoming, -1); }
        catch(OverflowException) { throw new ArgumentException("Lot hareket miktarı decimal sınırını aşıyor."); }
    }
}
