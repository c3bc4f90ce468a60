/*
 * Validation and calculation rules for bank movements: which document types fit a movement's
 * direction, reading a rate out of a text field, suggesting a type from description words, turning
 * currency text into numeric currency ids, and converting an inter-account transfer into a TL
 * amount plus an amount and rate for each account. HesaplarArasiTutarlariHesapla is the core. It
 * reads the counter movement's amount through CanliHareketTutariAl and, when no rate is given,
 * asks HesaplarArasiKurOner, which maps currencies through CanliParaBirimindenDovizTuru. Currency
 * id 1 stands for TL throughout. The other classes are stateless guards that throw on bad input,
 * plus helpers for counter-side movements and POS commission splits.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>
/// Carries a signed amount, an unsigned amount and currency text. CanliHareketTutariAl prefers the
/// signed amount.
/// </summary>
public sealed record BankLiveTransferMovement(decimal? TutarEksiArti, decimal? Tutar, string ParaBirimi);

public static class BankLiveBulkRules
{
    /// <summary>
    /// Only these type ids pass DirectionAllowed, which also limits some of them by direction.
    /// </summary>
    public static readonly int[] Types = [2, 4, 6, 7, 54, 11];
    /// <summary>
    /// Rejects a non-positive account, a null, empty or over-10,000 list, and any non-positive or
    /// repeated transaction id. Project ids are checked only when projectRequired is set.
    /// </summary>
    public static void DemandBatch(int accountId, IReadOnlyList<(int BankTransactionId, int ProjectId)> rows, bool projectRequired)
    {
        if (accountId <= 0 || rows == null || rows.Count is < 1 or > 10000 || rows.Any(r => r.BankTransactionId <= 0) ||
            rows.Select(r => r.BankTransactionId).Distinct().Count() != rows.Count)
            throw new ArgumentException("1–10.000 farklı onaylı hareket seçin.");
        if (projectRequired && rows.Any(r => r.ProjectId <= 0))
            throw new ArgumentException("Onaylanan bütün hareketlerde Proje Kodu seçilmesi gerekli.");
    }
    public static bool DirectionAllowed(int type, bool outgoing)
    {
        var ok = Types.Contains(type);
        if (ok)
        {
            // Types 2 and 7 are allowed only for incoming movements, 4 and 54 only for outgoing
            // ones, and 6 and 11 for both.
            ok = (outgoing && type != 2 && type != 7) || (!outgoing && type != 4 && type != 54);
        }
        return ok;
    }

    /// <summary>
    /// Turns "KUR=35.5" into 35.5, reading the number with invariant culture so the dot is the
    /// decimal point. The prefix is matched case-insensitively. An unparsable or non-positive value
    /// gives 0.
    /// </summary>
    public static decimal BankRate(string? faiz) =>
        faiz?.StartsWith("KUR=", StringComparison.OrdinalIgnoreCase) == true &&
        decimal.TryParse(faiz[4..].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var r) && r > 0 ? r : 0m;

    public static int SuggestedType(string description, bool outgoing, IEnumerable<(int Type, IReadOnlyList<string> Tags)> mappings)
    {
        // Words come from splitting on single spaces, and matching is case-sensitive, so the
        // description and the tags must share the same casing.
        var upperWords = (description ?? "").Split(' ');
        // Mappings are tried in order, and the first one that fits the direction and matches wins.
        // The method returns 0 when none does.
        foreach (var (type, tags) in mappings)
        {
            if (!DirectionAllowed(type, outgoing) || tags.Count == 0) continue;
            // The last tag must appear as a whole word. Otherwise the first word must start with
            // some tag longer than one character. For example, tags ["HAV","EFT"] match "HAVALE
            // GELEN" through the prefix rule.
            var ok = upperWords.Contains(tags[^1]);
            if (!ok) foreach (var tag in tags) if (tag?.Length > 1 && upperWords[0].StartsWith(tag)) ok = true;
            if (ok) return type;
        }
        return 0;
    }

    /// <summary>Banka paraBirimi yoksa veya TL ise ERP'ye TL (1) olarak gider.</summary>
    public static short CanliParaBirimindenDovizTuru(BankLiveCurrencyCatalog? erp, string? paraBirimi)
    {
        // The fixed codes are checked first. Then the catalog is searched case-insensitively, and
        // an unknown code or a missing catalog falls back to 1, so it is treated as TL.
        if (CanliParaBirimiTlMi(paraBirimi)) return 1;
        var ud = (paraBirimi ?? "").Trim().ToUpperInvariant();
        if (ud == "USD") return 2;
        if (ud is "EUR" or "EURO") return 3;
        if (ud is "GBP" or "GB") return 5;
        if (erp != null)
        {
            var erpCur = erp.Dovizturleri.FirstOrDefault(f => string.Equals(f.MerkezBankasıKodu, ud, StringComparison.OrdinalIgnoreCase));
            if (erpCur != null) return erpCur.DovizTuru;
        }
        return 1;
    }

    public static bool CanliParaBirimiTlMi(string? paraBirimi)
    {
        // Null, empty or blank currency text counts as TL.
        if (string.IsNullOrWhiteSpace(paraBirimi)) return true;
        var u = paraBirimi.Trim().ToUpperInvariant();
        return u == "TL" || u == "TR" || u == "TRY" || u == "YTL";
    }

    /// <summary>Karşı canlı hareket dövizi ana hesap dövizi ile farklı olduğunda banka kuru = bu tutar ÷ karşı canlı tutar (örn. 30000 TL / 100 USD).</summary>
    public static decimal HesaplarArasiKurOner(BankLiveCurrencyCatalog? erp, decimal canliTutar, short canliDovizTuru, BankLiveTransferMovement? karsiCanli,
        short anaDovizTuru, short karsiDovizTuru)
    {
        // Returns 0 when there is no counter movement or either amount is not positive.
        if (karsiCanli == null || canliTutar <= 0) return 0;
        var karsi = CanliHareketTutariAl(karsiCanli);
        if (karsi <= 0) return 0;
        var karsiCanliDovizTuru = CanliParaBirimindenDovizTuru(erp, karsiCanli.ParaBirimi);
        // The TL side is divided by the foreign side, giving TL per unit. In the reverse case, 100
        // USD here and 30000 TL on the counter gives 300.
        if (canliDovizTuru == 1 && karsiCanliDovizTuru != 1) return canliTutar / karsi;
        if (canliDovizTuru != 1 && karsiCanliDovizTuru == 1) return karsi / canliTutar;
        // When both movements report the same currency class, the account currencies decide
        // instead. Every remaining combination gives 0.
        if (anaDovizTuru == 1 && karsiDovizTuru != 1 && canliDovizTuru == 1) return canliTutar / karsi;
        if (anaDovizTuru != 1 && karsiDovizTuru == 1 && canliDovizTuru != 1) return karsi / canliTutar;
        return 0m;
    }

    /// <summary>
    /// Fills the TL amount and each account's amount and rate, where a rate means TL per unit and
    /// the TL side's rate is 1. It returns false with a message in hata on failure. All outputs are
    /// reset first, so a failed call leaves amounts at 0 and rates at 1.
    /// </summary>
    public static bool HesaplarArasiTutarlariHesapla(
        BankLiveCurrencyCatalog? erp,
        short anaDovizTuru,
        short karsiDovizTuru,
        short canliDovizTuru,
        decimal canliTutar,
        decimal gridKur,
        BankLiveTransferMovement? karsiCanli,
        out decimal tutarTl,
        out decimal anaDovizKuru,
        out decimal anaDovizTutar,
        out decimal karsiDovizKuru,
        out decimal karsiDovizTutar,
        out string hata)
    {
        tutarTl = 0m;
        anaDovizKuru = 1m;
        anaDovizTutar = 0m;
        karsiDovizKuru = 1m;
        karsiDovizTutar = 0m;
        hata = "";
        if (canliTutar <= 0m)
        {
            hata = "Canlı hareket tutarı geçersiz.";
            return false;
        }

        // A TL-to-TL transfer copies the live amount everywhere and uses a rate of 1.
        if (anaDovizTuru == 1 && karsiDovizTuru == 1)
        {
            tutarTl = canliTutar;
            anaDovizKuru = 1m;
            anaDovizTutar = canliTutar;
            karsiDovizKuru = 1m;
            karsiDovizTutar = canliTutar;
            return true;
        }

        // Between two different foreign currencies, the side in the live currency uses gridKur,
        // and the other side's rate is derived so both give the same TL. For example, 100 EUR on
        // the main side at 36 with 110 USD on the counter gives 3600 TL and a counter rate of
        // about 32.727.
        if (anaDovizTuru != 1 && karsiDovizTuru != 1 && anaDovizTuru != karsiDovizTuru)
        {
            var karsiCanliTutar = CanliHareketTutariAl(karsiCanli);
            if (karsiCanliTutar <= 0m || gridKur <= 0m)
            {
                hata = "Farklı dövizli hesaplar arası EFT için Kur ve karşı hesabın canlı tutarı zorunludur. KurAlis kullanılmaz; banka serbest kurunu giriniz.";
                return false;
            }

            if (canliDovizTuru == anaDovizTuru)
            {
                anaDovizTutar = canliTutar;
                anaDovizKuru = gridKur;
                tutarTl = anaDovizTutar * anaDovizKuru;
                karsiDovizTutar = karsiCanliTutar;
                karsiDovizKuru = tutarTl / karsiDovizTutar;
            }
            else if (canliDovizTuru == karsiDovizTuru)
            {
                karsiDovizTutar = canliTutar;
                karsiDovizKuru = gridKur;
                tutarTl = karsiDovizTutar * karsiDovizKuru;
                anaDovizTutar = karsiCanliTutar;
                anaDovizKuru = tutarTl / anaDovizTutar;
            }
            else
            {
                hata = "Canlı para birimi ana/karşı hesap dövizi ile uyuşmuyor.";
                return false;
            }

            // Returns false with no message if any computed rate or the TL amount is not positive.
            return anaDovizKuru > 0m && karsiDovizKuru > 0m && tutarTl > 0m;
        }

        var kurZorunlu = anaDovizTuru != 1 || karsiDovizTuru != 1;
        if (kurZorunlu && gridKur <= 0m)
        {
            // A missing rate is first suggested from the movement pair, and it is only used if the
            // suggestion is positive.
            var oneri = HesaplarArasiKurOner(erp, canliTutar, canliDovizTuru, karsiCanli, anaDovizTuru, karsiDovizTuru);
            if (oneri > 0m) gridKur = oneri;
        }

        if (kurZorunlu && gridKur <= 0m)
        {
            hata = "Dövizli hesaplar arası EFT için Kur zorunludur. Bankadan kur gelmediyse Kur alanını doldurunuz. Entegrasyon durduruldu.";
            return false;
        }

        // A rate of exactly 1 is refused because it is the default and not a real rate.
        if (kurZorunlu && gridKur == 1m)
        {
            hata = "Dövizli hesaplar arası EFT için varsayılan kur=1 kullanılamaz. Banka serbest kurunu Kur alanına giriniz.";
            return false;
        }

        // When both accounts use the same currency, a live TL amount is divided by the rate (3000
        // TL at 30 gives 100), and a live amount in that currency is multiplied. Both accounts get
        // the same amount and rate.
        if (anaDovizTuru == karsiDovizTuru)
        {
            if (canliDovizTuru != anaDovizTuru && canliDovizTuru != 1)
            {
                hata = "Canlı para birimi hesap dövizi ile uyuşmuyor.";
                return false;
            }
            if (canliDovizTuru == 1)
            {
                tutarTl = canliTutar;
                anaDovizTutar = canliTutar / gridKur;
            }
            else
            {
                anaDovizTutar = canliTutar;
                tutarTl = anaDovizTutar * gridKur;
            }
            anaDovizKuru = gridKur;
            karsiDovizKuru = gridKur;
            karsiDovizTutar = anaDovizTutar;
            return true;
        }

        // With a TL main account, the main amount always equals the TL amount. For example, 100
        // USD live on a USD counter at 32 gives 3200 TL.
        if (anaDovizTuru == 1 && karsiDovizTuru != 1)
        {
            anaDovizKuru = 1;
            karsiDovizKuru = gridKur;
            if (canliDovizTuru == 1)
            {
                tutarTl = canliTutar;
                anaDovizTutar = canliTutar;
                karsiDovizTutar = canliTutar / karsiDovizKuru;
            }
            else if (canliDovizTuru == karsiDovizTuru)
            {
                karsiDovizTutar = canliTutar;
                tutarTl = karsiDovizTutar * gridKur;
                anaDovizTutar = tutarTl;
            }
            else
            {
                // A live amount in a third currency is priced with gridKur, and the counter rate
                // is derived from the counter movement's own amount.
                var karsiCanliTutar = CanliHareketTutariAl(karsiCanli);
                if (karsiCanliTutar > 0m && canliDovizTuru != 1)
                {
                    tutarTl = canliTutar * gridKur;
                    anaDovizTutar = tutarTl;
                    karsiDovizTutar = karsiCanliTutar;
                    karsiDovizKuru = tutarTl / karsiDovizTutar;
                }
                else
                {
                    hata = "Canlı para birimi ana (TL) / karşı döviz hesabı ile uyuşmuyor. Kur veya karşı canlı tutarı kontrol edin.";
                    return false;
                }
            }
            return true;
        }

        // This mirrors the case above: a live amount in the main currency is multiplied by the
        // rate, and a live TL amount is divided by it.
        if (anaDovizTuru != 1 && karsiDovizTuru == 1)
        {
            anaDovizKuru = gridKur;
            karsiDovizKuru = 1;
            if (canliDovizTuru == anaDovizTuru)
            {
                anaDovizTutar = canliTutar;
                tutarTl = canliTutar * gridKur;
                karsiDovizTutar = tutarTl;
            }
            else if (canliDovizTuru == 1)
            {
                tutarTl = canliTutar;
                karsiDovizTutar = canliTutar;
                anaDovizTutar = canliTutar / anaDovizKuru;
            }
            else
            {
                hata = "Canlı para birimi ana döviz / karşı TL hesabı ile uyuşmuyor.";
                return false;
            }

            return true;
        }

        hata = "Desteklenmeyen döviz kombinasyonu.";
        return false;
    }

    public static decimal CanliHareketTutariAl(BankLiveTransferMovement? hareket)
    {
        // The signed amount wins unless it is null or zero, and the result is always absolute. For
        // example, (-250, 300) gives 250 and (0, -300) gives 300.
        if (hareket == null) return 0m;
        if (hareket.TutarEksiArti.HasValue && hareket.TutarEksiArti.Value != 0m)
            return Math.Abs(hareket.TutarEksiArti.Value);
        if (hareket.Tutar.HasValue)
            return Math.Abs(hareket.Tutar.Value);
        return 0m;
    }
}

public static class BankLiveContextRules
{
    public static void DemandLegacyUnmark(bool matched, bool cancelled, int movementId, int voucherId, bool partial)
    {
        // Throws with status 409 unless the movement is matched, not cancelled, has no movement
        // id, has a positive voucher id and is not partial.
        if (!matched || cancelled || movementId != 0 || voucherId <= 0 || partial)
            throw new CardRuleException("Eski ERP eşlendi işareti bu durumda kaldırılamaz. İlgili eşleştirme akışını kullanın.", 409);
    }
    /// <summary>
    /// Negative movements allow 3, 4, 10, 13, 52 and 54, and positive ones allow 1, 2, 51 and 59. A
    /// zero amount allows none, so DemandPosting always throws for it.
    /// </summary>
    public static int[] PostingTypes(decimal signed) => signed < 0m ? [3, 4, 10, 13, 52, 54] : signed > 0m ? [1, 2, 51, 59] : Array.Empty<int>();
    public static void DemandPosting(int type, decimal signed)
    {
        if (!PostingTypes(signed).Contains(type)) throw new ArgumentException("Canlı hareketin yönü seçilen belge türüne uygun değil.");
    }
    /// <summary>
    /// Both amounts must be positive and, after rounding to cents, differ by at most 1. So 100.00
    /// against 101.00 passes and 101.01 fails.
    /// </summary>
    public static void DemandChequeDifference(decimal bank, decimal card)
    { if (bank <= 0m || card <= 0m || Math.Abs(decimal.Round(bank, 2) - decimal.Round(card, 2)) > 1m) throw new ArgumentException("Banka tutarı ile çek/senet tutarı arasındaki fark 1,00 tutarını geçemez."); }
    /// <summary>
    /// Splits the commission, total minus net, across the amounts in proportion to their size. The
    /// last share takes the remainder so the shares add up to the commission exactly. For example,
    /// 33.33, 33.33 and 33.34 with net 99 give 0.33, 0.33 and 0.34.
    /// </summary>
    public static decimal[] PosCommission(IReadOnlyList<decimal> amounts, decimal net)
    {
        var total = decimal.Round(amounts.Sum(), 2);
        // Net must already have at most two decimals, and it is compared against the rounded
        // total.
        if (amounts.Count == 0 || amounts.Any(a => a <= 0m) || net <= 0m || decimal.Round(net, 2) != net || total < net)
            throw new ArgumentException("Seçilen bloke toplamı bankaya yatan tutardan küçük olamaz; tutarları kontrol edin.");
        var commission = decimal.Round(total - net, 2); var result = new decimal[amounts.Count]; decimal used = 0m;
        for (var i = 0; i < result.Length; i++) { result[i] = i == result.Length - 1 ? decimal.Round(commission - used, 2) : decimal.Round(amounts[i] / total * commission, 2); used += result[i]; }
        return result;
    }
}

public static class BankLiveCounterRules
{
    /// <summary>
    /// Uses amount unless it is null or zero, then falls back to the signed value, and returns the
    /// absolute value.
    /// </summary>
    public static decimal Amount(decimal? amount, decimal? signed) => Math.Abs(amount is null or 0m ? signed ?? 0m : amount.Value);
    /// <summary>
    /// A/ALACAK gives 1 and B/BORC/BORÇ gives -1. Anything else takes the sign of the signed
    /// amount, and 0 when that is missing.
    /// </summary>
    public static int Direction(string? direction, decimal? signed) => direction?.Trim().ToUpperInvariant() switch { "A" or "ALACAK" => 1, "B" or "BORC" or "BORÇ" => -1, _ => Math.Sign(signed ?? 0m) };
    /// <summary>
    /// Matches when the candidate equals either reference after rounding to cents, but only if that
    /// reference is positive.
    /// </summary>
    public static bool Same(decimal candidate, decimal original, decimal local) =>
        decimal.Round(candidate, 2) == decimal.Round(original, 2) && original > 0m ||
        decimal.Round(candidate, 2) == decimal.Round(local, 2) && local > 0m;
}
