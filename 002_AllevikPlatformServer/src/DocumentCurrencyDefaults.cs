/*
 * Chooses the currency and exchange rate for a new document, using the company's rate-type
 * preference instead of the active rate.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class DocumentCurrencyDefaults
{
    // Aktif kur değil, Şirketler!SatisFaturalariKurTipi/AlisFaturalariKurTipi.
    internal static async Task<InvoiceCurrency> Read(SqlConnection c, SqlTransaction? tx, string company, IReadOnlyDictionary<string, object?> options, string kind, DateTime date, int timeout, CancellationToken ct, int? currency = null)
    {
        var type = currency ?? Convert.ToInt32(options.GetValueOrDefault("DovizTuru") ?? 1);
        // Types 1 or below, including the default when DovizTuru is missing, mean local currency
        // with rate 1.
        if (type <= 1) return new(1, 1);
        var preference = options.GetValueOrDefault(kind == "sales" ? "SatisFaturalariKurTipi" : "AlisFaturalariKurTipi");
        // With no stored preference, purchases pass true and sales false; otherwise a value of 0
        // passes true.
        var original = preference is null ? kind != "sales" : Convert.ToInt32(preference) == 0;
        try
        {
            var rate = await ErpCurrencyRateReader.Read(c, tx, company, type, date, original, 1, timeout, ct);
            return new(type, rate.Value);
        }
        catch (ArgumentException) { return new(type, 0); }
    }
}
