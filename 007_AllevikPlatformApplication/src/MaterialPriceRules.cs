/*
 * Checks price-rule input against a fixed set of allowed fields and checks that the caller may
 * define the given price type, throwing CardRuleException with a 400 or 403 status.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Application;

public static class MaterialPriceRules
{
    /// <summary>
    /// Each allowed field name maps to its value kind.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>
    {
        ["No"] = "text", ["Aciklama"] = "text", ["Turu"] = "integer", ["Aktif"] = "boolean",
        ["KdvDahil"] = "boolean", ["FiyatYeni"] = "number", ["DovizTuru"] = "integer",
        ["BaslangicTarihi"] = "date", ["BitisTarihi"] = "date", ["CariKodu"] = "text",
        ["CariGrupKodu"] = "text", ["CariAltGrupKodu"] = "text", ["CariOzelKod1"] = "text",
        ["CariOzelKod2"] = "text", ["CariOzelKod3"] = "text", ["CariOzelKod4"] = "text",
        ["CariOzelKod5"] = "text", ["OzelKodu"] = "text", ["AmbarKodu"] = "text",
        ["OdemeKodu"] = "text", ["OdemeId"] = "integer", ["VaryantTablosuId"] = "integer"
    };

    /// <summary>
    /// Rejects a null or empty map and any map with more entries than Fields. Each key must be in
    /// Fields, and each value must be at most 4000 characters; null values pass.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string, string> values)
    {
        if (values == null || values.Count == 0 || values.Count > Fields.Count)
            throw new CardRuleException("Fiyat alanları geçersiz.", 400);

        foreach (var value in values)
            if (!Fields.ContainsKey(value.Key) || value.Value?.Length > 4000)
                throw new CardRuleException("Fiyat alanı desteklenmiyor: " + value.Key, 400);
    }

    /// <summary>
    /// Type 0 needs the sales right and types 1 and 2 need the purchase right; types outside 0–2
    /// fail with 400 before the rights are checked.
    /// </summary>
    public static void Authorize(int type, bool sales, bool purchase)
    {
        if (type is < 0 or > 2)
            throw new CardRuleException("Fiyat türü geçersiz.", 400);
        if (type == 0 ? !sales : !purchase)
            throw new CardRuleException("Bu fiyat türü için fiyat tanımlama yetkiniz bulunmuyor.", 403);
    }
}
