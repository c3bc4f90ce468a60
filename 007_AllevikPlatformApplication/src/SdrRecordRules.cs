/*
 * Maps rows read from the ERP, which are dictionaries keyed by ERP column name, into dictionaries
 * keyed by Açılım SDR header names. There is one mapper for each record kind, and all of them read
 * through the same three helpers. O tolerates a null row or a missing key. Unit turns a value into
 * text. Value requires a decimal. The reference mappers copy fields as they are, while Invoice
 * checks its inputs first and returns a row or a reason inside SdrLineMapping.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public static class SdrRecordRules
{
    /// <summary>
    /// A null row and an absent key both give null, so the reference mappers never throw on missing
    /// data.
    /// </summary>
    static object? O(IReadOnlyDictionary<string, object?> row, string key) => row is null ? null : row.GetValueOrDefault(key);
    /// <summary>
    /// Null or absent values end up as an empty string, so unit columns always hold text.
    /// </summary>
    static string Unit(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(O(row, key), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// A null or DBNull value throws InvalidOperationException naming the key. Invoice catches this
    /// and turns it into the mapping's Error, while Material lets it propagate to the caller.
    /// </summary>
    static decimal Value(IReadOnlyDictionary<string, object?> row, string key) => O(row, key) is null or DBNull
        ? throw new InvalidOperationException("Açılım SDR için zorunlu ERP alanı boş: " + key)
        : Convert.ToDecimal(row[key], CultureInfo.InvariantCulture);

    public static Dictionary<string, object?> Customer(IReadOnlyDictionary<string, object?> row) => new()
    {
        ["CARI_KODU"] = O(row, "Kodu"), ["CARI_IL"] = O(row, "Il"), ["CARI_ILCE"] = O(row, "Ilce"), ["CARI_ISIM"] = O(row, "Adi")
    };

    /// <summary>
    /// Each unit conversion is stored as PAY 1 over PAYDA the ERP multiplier; for example,
    /// Brm2Carpan 12 gives PAY_1 1 and PAYDA_1 12.
    /// </summary>
    public static Dictionary<string, object?> Material(IReadOnlyDictionary<string, object?> row) => new()
    {
        ["BIRIM_1"] = Unit(row, "Brm1"), ["BIRIM_2"] = Unit(row, "Brm2"), ["BIRIM_3"] = Unit(row, "Brm3"),
        ["KDV_ORAN"] = Value(row, "Kdv"), ["PAYDA_1"] = Value(row, "Brm2Carpan"), ["PAY_1"] = 1m,
        ["PAYDA_2"] = Value(row, "Brm3Carpan"), ["PAY_2"] = 1m, ["STOK_ISIM"] = O(row, "Adi"), ["STOK_KODU"] = O(row, "Kodu")
    };

    public static Dictionary<string, object?> Warehouse(IReadOnlyDictionary<string, object?> row) => new()
    {
        ["DEPO_ISIM"] = O(row, "Adi"), ["DEPO_KODU"] = O(row, "AmbarKodu")
    };

    public static Dictionary<string, object?> Sales(IReadOnlyDictionary<string, object?> row) => new()
    {
        ["PLASIYER_ISIM"] = O(row, "Adi"), ["PLASIYER_KODU"] = O(row, "Kodu")
    };

    /// <summary>
    /// A null quantity is recorded as 0, and the unit is always the material's primary unit Brm1.
    /// </summary>
    public static Dictionary<string, object?> Balance(IReadOnlyDictionary<string, object?> material, IReadOnlyDictionary<string, object?> depot, decimal? quantity) => new()
    {
        ["BAKIYE"] = quantity ?? 0m, ["BIRIM"] = Unit(material, "Brm1"), ["DEPO_KODU"] = O(depot, "AmbarKodu"),
        ["STOK_ISIM"] = O(material, "Adi"), ["STOK_KODU"] = O(material, "Kodu")
    };
    /// <summary>
    /// One invoice detail with its header, material, customer and salesperson. A missing customer or
    /// material, or an empty required amount, gives no row and the reason instead; a missing
    /// salesperson leaves its code empty.
    /// </summary>
    public static SdrLineMapping Invoice(IReadOnlyDictionary<string, object?> detail, IReadOnlyDictionary<string, object?> header,
        IReadOnlyDictionary<string, object?>? material, IReadOnlyDictionary<string, object?>? customer, IReadOnlyDictionary<string, object?>? sales)
    {
        // Material is checked before customer, so when both are missing the reason reported is the
        // material one.
        if (material is null) return new(null!, "malzeme kartı bulunamadı");
        if (customer is null) return new(null!, "cari kartı bulunamadı");
        try
        {
            var row = new Dictionary<string, object?>
            {
                ["FATURA_NO"] = O(header, "No"), ["FATURA_TARIHI"] = O(header, "Tarih"), ["CARI_KODU"] = O(customer, "Kodu"),
                ["PLASIYER_KODU"] = sales is null ? "" : O(sales, "Kodu"), ["STOK_KODU"] = O(material, "Kodu"), ["DEPO_KODU"] = O(detail, "AmbarKodu"),
                ["BIRIM"] = Unit(detail, "Brm"), ["MIKTAR"] = Value(detail, "Miktar"), ["BIRIM_FIYAT"] = Value(detail, "BrmFiyati"),
                ["KDV_ORAN"] = Value(detail, "KdvOran"), ["NET_TUTAR"] = Value(detail, "Net")
            };
            // Isk1 to Isk6 fill ISKONTO_1 to ISKONTO_6. A missing or DBNull discount becomes 0, so
            // only the required amounts can fail the line.
            for (var i = 1; i <= 6; i++) row["ISKONTO_" + i] = O(detail, "Isk" + i) is null or DBNull ? 0m : Value(detail, "Isk" + i);
            return new(row, null);
        }
        catch (InvalidOperationException ex) { return new(null!, ex.Message); }
    }
}
