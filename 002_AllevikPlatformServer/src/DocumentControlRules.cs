/*
 * Checks one document header against its lines and returns a Turkish explanation of every amount
 * mismatch, or an empty string when everything agrees within 0.01.
 */
using System.Globalization;

namespace Allevik.Platform.Server;

internal static class DocumentControlRules
{
    /// <summary>
    /// Missing keys, null and DBNull all read as 0, so absent amounts compare as zero rather than
    /// failing.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object?> row, string key) => row.TryGetValue(key, out var v) && v is not null and not DBNull ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;
    // Tutarlar satır satır denetlenir ve her tutar karşılaştırması 0,01 tolerans uygular.
    // İskontolar sırayla düşülür.
    internal static string Reason(IReadOnlyDictionary<string, object?> header, IEnumerable<IReadOnlyDictionary<string, object?>> lines)
    {
        string F(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        decimal net = 0, gross = 0;
        int count = 0, gross_mismatch = 0, net_mismatch = 0;
        bool seen = false, type_mismatch = false;
        foreach (var l in lines)
        {
            seen = true;
            // A line whose type differs from the header is skipped entirely: it is neither counted
            // nor added to the totals.
            if (N(l, "Turu") != N(header, "Turu")) { type_mismatch = true; continue; }
            count++;
            var g = Math.Round(N(l, "Miktar") * N(l, "BrmFiyati"), 5);
            var n = g;
            foreach (var k in new[] { "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "Isk7", "GenelIsk1", "GenelIsk2" })
                n -= n / 100m * N(l, k);
            n = Math.Round(Math.Max(0, n), 5);
            if (Math.Abs(g - N(l, "Brut")) > .01m) gross_mismatch++;
            if (Math.Abs(n - N(l, "Net")) > .01m) net_mismatch++;
            // Header totals are compared with the stored line Brut/Net, not with the recomputed
            // values.
            gross += N(l, "Brut"); net += N(l, "Net");
        }
        var header_gross_mismatch = Math.Abs(gross - N(header, "Brut")) > .01m;
        var header_net_mismatch = Math.Abs(net - N(header, "Net")) > .01m;
        // A document with no matching lines and zero header totals passes, so "no lines" is
        // reported only when the header carries amounts.
        if (gross_mismatch == 0 && net_mismatch == 0 && !header_gross_mismatch && !header_net_mismatch) return "";
        var parts = new List<string>();
        if (count == 0) parts.Add(seen && type_mismatch ? "Satır türü belge türü ile uyuşmuyor." : "Belgede satır yok.");
        else
        {
            if (gross_mismatch > 0) parts.Add(gross_mismatch == 1 ? "Satır brüt tutarı miktar x birim fiyat ile uyuşmuyor." : $"{gross_mismatch} satırda brüt tutar, miktar x birim fiyat ile uyuşmuyor.");
            if (net_mismatch > 0) parts.Add(net_mismatch == 1 ? "Satır net tutarı iskonto sonrası hesap ile uyuşmuyor." : $"{net_mismatch} satırda net tutar, iskonto sonrası hesap ile uyuşmuyor.");
        }
        if (header_gross_mismatch) parts.Add($"Belge brüt tutarı {F(N(header, "Brut"))}; satır brüt toplamı {F(gross)}.");
        if (header_net_mismatch) parts.Add($"Belge net tutarı {F(N(header, "Net"))}; satır net toplamı {F(net)}.");
        return string.Join(" ", parts);
    }
}
