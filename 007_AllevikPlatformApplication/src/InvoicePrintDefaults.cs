/*
 * Fills missing "Masraf" and "EkKdv" flags when new rows are inserted into three document tables.
 * PrepareInsert acts only for id 0 and checks "Turu" per table, then hands a copied,
 * case-insensitive dictionary to Apply, which writes each absent flag.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Yeni belge kayıtlarında baskı bayraklarının varsayılan değerleri.
/// </summary>
public static class InvoicePrintDefaults
{
    /// <summary>Belge, malzeme fişi ve belge detayı eklemelerinde eksik bayrakları varsayılanla doldurur.</summary>
    public static IReadOnlyDictionary<string, object> PrepareInsert(string table, int id, IReadOnlyDictionary<string, object> values)
    {
        // Only id 0 for one of the three tables gets defaults.
        if (id != 0 || table is not ("Belgeler" or "MalzemeFisleri" or "BelgeDetaylari"))
        {
            return values;
        }

        // Example: Turu 12 sets insertWaybill and Turu 5 sets insertDocument. A missing or DBNull
        // Turu sets neither, so only Belgeler still passes.
        var insertWaybill = values.TryGetValue("Turu", out object? type) && type is not null && type is not DBNull && Convert.ToInt32(type) is >= 11 and <= 19;
        var insertDocument = values.TryGetValue("Turu", out type) && type is not null && type is not DBNull && Convert.ToInt32(type) is >= 1 and <= 9;
        if (!(table == "Belgeler" || table == "MalzemeFisleri" && insertWaybill || table == "BelgeDetaylari" && (insertDocument || insertWaybill)))
        {
            return values;
        }

        // Writing into a copy leaves the caller's dictionary unchanged. The case-insensitive
        // comparer lets a "masraf" key count as present.
        Dictionary<string, object> result = new(values, StringComparer.OrdinalIgnoreCase);
        InvoicePrintDefaults.Apply(result);
        return result;
    }

    /// <summary>Eksik "Masraf" ve "EkKdv" bayraklarını önceki değerle, o da yoksa sıfırla doldurur.</summary>
    public static void Apply(IDictionary<string, object> values, IReadOnlyDictionary<string, object>? previous = null)
    {
        foreach (var column in new[] { "Masraf", "EkKdv" })
        {
            if (!values.TryGetValue(column, out object? value) || value is null || value is DBNull)
            {
                // PrepareInsert passes no previous values, so inserts fill 0m.
                values[column] = previous is not null && previous.TryGetValue(column, out object? original) && original is not null && original is not DBNull ? original : 0m;
            }
        }
    }
}
