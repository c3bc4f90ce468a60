/*
 * Normalizes currency type, exchange rate and foreign amount for POS and voucher data, treating
 * type 1 at rate 1 as the local-currency default. Mobile finds the currency from the POS's bank
 * account and converts the amount. RepairDraft fills missing currency fields of a draft row in
 * place, using the caller's connection and transaction. Save applies the same defaults to a
 * voucher line without database access. A rate lookup that throws ArgumentException or returns a
 * non-positive value falls back to rate 1.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Amount is the amount already divided by Rate, not the original local amount.
/// </summary>
internal readonly record struct PosCurrency(int Type, decimal Rate, decimal Amount);

internal static class PosCurrencyDefaults
{
    internal static async Task<PosCurrency> Mobile(SqlConnection c, SqlTransaction? tx, string company,
        IReadOnlyDictionary<string, object?> pos, DateTime date, decimal amount, int timeout, CancellationToken ct)
    {
        // A missing or non-positive BankaHesapId means no bank account, so the amount stays in
        // local currency at rate 1.
        var account = Convert.ToInt32(pos.GetValueOrDefault("BankaHesapId") ?? 0);
        if (account <= 0) return new PosCurrency(1, 1, amount);
        // HOLDLOCK keeps the read account row locked until the caller's transaction ends, and
        // SingleOrDefault throws if several rows match.
        var row = (await SqlRowReader.Read(c, tx,
            "SELECT DovizTuru FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            timeout, ct, ("@id", account), ("@company", company))).SingleOrDefault();
        // A missing row or null column gives type 1, which the next check treats as local
        // currency.
        var currency = Convert.ToInt32(row?.GetValueOrDefault("DovizTuru") ?? 1);
        if (currency <= 1) return new PosCurrency(1, 1, amount);
        decimal rate;
        try { rate = (await ErpCurrencyRateReader.Read(c, tx, company, currency, date, false, 1, timeout, ct)).Value; }
        catch (ArgumentException) { rate = 0; }
        if (rate <= 0) rate = 1;
        // Example: amount 1000 at rate 32.5 gives 30.769230…, rounded to five decimals as
        // 30.76923.
        return new PosCurrency(currency, rate, decimal.Round(amount / rate, 5, MidpointRounding.AwayFromZero));
    }

    internal static async Task RepairDraft(SqlConnection c, SqlTransaction? tx, string company, DateTime date,
        Dictionary<string, object?> row, int timeout, CancellationToken ct)
    {
        // Missing or null values read as 0; values are converted with invariant culture.
        static decimal C(string key, Dictionary<string, object?> row) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
        var type = (int)C("DovizTuru", row);
        if (type <= 0)
        {
            type = 1;
        }
        // A positive stored rate is kept as it is, even for type 1; a lookup happens only when the
        // rate is non-positive and the type is foreign.
        var rate = C("DovizKuru", row);
        if (rate <= 0)
        {
            if (type > 1)
            {
                try { rate = (await ErpCurrencyRateReader.Read(c, tx, company, type, date, false, 1, timeout, ct)).Value; }
                catch (ArgumentException) { rate = 0; }
            }
            if (rate <= 0) rate = 1;
            row["DovizKuru"] = rate;
        }
        row["DovizTuru"] = type;
        // Filled only when empty and Tutar is nonzero; example: Tutar 500, rate 25, type 2 gives
        // 20.
        if (C("DovizTutar", row) <= 0 && C("Tutar", row) != 0)
            row["DovizTutar"] = type <= 1 ? C("Tutar", row) : decimal.Round(C("Tutar", row) / rate, 5, MidpointRounding.AwayFromZero);
        // Unlike DovizTutar, these overwrite any existing value whenever the key is present, and
        // are not rounded.
        if (row.ContainsKey("DovizBorc")) row["DovizBorc"] = type > 1 ? C("Borc", row) / rate : C("Borc", row);
        if (row.ContainsKey("DovizAlacak")) row["DovizAlacak"] = type > 1 ? C("Alacak", row) / rate : C("Alacak", row);
        // If no currency row matches, the field becomes null.
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("DovizTuruYazi"))))
            row["DovizTuruYazi"] = (await SqlRowReader.Read(c, tx, "SELECT [MerkezBankasıKodu] Code FROM dbo.Dovizturleri WHERE DovizTuru=@id",
                timeout, ct, ("@id", type))).FirstOrDefault()?.GetValueOrDefault("Code");
    }

    /// <summary>
    /// ForeignAmount is kept when positive; otherwise type 1 copies Amount and other types divide
    /// unrounded, e.g. Amount 200 at rate 4 gives 50.
    /// </summary>
    internal static CustomerVoucherLine Save(CustomerVoucherLine line)
    {
        var type = line.CurrencyId <= 0 ? 1 : line.CurrencyId;
        var rate = line.Rate <= 0 ? 1 : line.Rate;
        return line with
        {
            CurrencyId = type,
            Rate = rate,
            ForeignAmount = line.ForeignAmount <= 0 ? type <= 1 ? line.Amount : line.Amount / rate : line.ForeignAmount
        };
    }
}
