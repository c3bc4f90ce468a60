using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>One header field of a foreign trade voucher: column, label, kind (text, int,
/// decimal, date, boolean) and whether it must be filled.</summary>
public sealed record ExportVoucherField(string Key, string Label, string Kind, bool Required = false);

/// <summary>A foreign trade voucher as the screen posts it: screen scope, record id (0 new),
/// the version it was opened at and the header values by column.</summary>
public sealed record ExportVoucherWrite(string Scope, int Id, string Version, Dictionary<string, string?> Values);

/// <summary>The header fields the export and import vouchers share, and their parsing.</summary>
public static class ForeignTradeVoucherFields
{
    public static readonly ExportVoucherField[] Fields =
    [
        new("No", "Fiş No", "text", true), new("Tarih", "Tarih", "date", true), new("CariId", "Cari", "int", true),
        new("Aciklama", "Açıklama", "text"), new("DovizTuru", "Döviz Türü", "int"), new("DovizKuru", "Döviz Kuru", "decimal"),
        new("TeslimSekli", "Teslim Şekli", "text"), new("OdemeSekli", "Ödeme Şekli", "text"), new("YuklemeLimani", "Yükleme Limanı", "text"),
        new("VarisLimani", "Varış Limanı", "text"), new("NavlunTutari", "Navlun", "decimal"), new("SigortaTutari", "Sigorta", "decimal"),
        new("AracHacmi", "Araç Hacmi", "decimal"), new("AracAgirligi", "Araç Ağırlığı", "decimal"), new("YonetimOnayi", "Yönetim Onayı", "boolean"),
        new("BolumKodu", "Bölüm", "text"), new("YetkiKodu", "Yetki Kodu", "text"),
    ];

    /// <summary>
    /// Each field's text becomes its column value: numbers in the invariant culture, dates in ISO
    /// form (a blank date is today), "true" for a set flag. Unknown columns are refused; a blank
    /// required field or an unreadable value fails with the voucher's title.
    /// </summary>
    public static Dictionary<string, object?> Parse(ExportVoucherWrite input, DateTime today, string title)
    {
        if (input.Id < 0 || input.Values is null || input.Values.Keys.Any(k => Fields.All(f => f.Key != k)))
            throw new ArgumentException(title + " kaydı geçersiz.");
        var values = new Dictionary<string, object?>();
        foreach (var field in Fields)
        {
            var raw = input.Values.GetValueOrDefault(field.Key)?.Trim() ?? "";
            if (raw.Length == 0 && field.Kind == "date") { values[field.Key] = today.Date; continue; }
            if (raw.Length == 0 && field.Required) throw new ArgumentException($"{title}: {field.Label} boş bırakılamaz.");
            values[field.Key] = field.Kind switch
            {
                "boolean" => raw == "true",
                _ when raw.Length == 0 => null,
                "int" => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : throw new ArgumentException($"{title}: {field.Label} geçersiz."),
                "decimal" => decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : throw new ArgumentException($"{title}: {field.Label} geçersiz."),
                "date" => DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) && t.Year >= 1753 ? t : throw new ArgumentException($"{title}: {field.Label} geçersiz."),
                _ => raw
            };
        }
        return values;
    }
}
