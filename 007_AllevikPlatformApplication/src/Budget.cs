/*
 * Describes five budget modes and turns form input into typed column values for them. A caller
 * gets a BudgetMode from Mode(key) and passes it to Parse with a BudgetCommand and, when editing,
 * the stored row. Parse returns a dictionary keyed by column name, adding derived columns for
 * targets, forecasts and groups. The remaining static methods work out balances, target
 * realization percentages and commission from decimal amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// Parse reads Id, which must not be negative, and Values, which must be present. For target modes
/// it also reads Lines. The other members are carried for callers.
/// </summary>
public sealed record BudgetCommand(string Scope, string Version, int Id = 0, Dictionary<string, string>? Values = null,
    BudgetTargetLine[]? Lines = null, int ParentId = 0, int[]? Ids = null, int Year = 0,
    BudgetMonthlyLine[]? Months = null, int CopyFromId = 0, string? CopyVersion = null);

/// <summary>
/// Lets JSON numbers arrive as quoted strings, so "12.5" binds to a decimal.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
public sealed record BudgetTargetLine(string Code, decimal Target, decimal Commission, int CustomerId = 0);

[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
public sealed record BudgetMonthlyLine(string Code, string Name, decimal[] Amounts);

public static class BudgetRules
{
    public static readonly string[] TargetTypes = { "Net TL", "Brüt TL", "Adet", "Koli", "Nokta", "Kg", "Genel TL" };
    /// <summary>
    /// A value's zero-based position plus one is stored as Turu, so reordering this array changes
    /// the stored codes.
    /// </summary>
    public static readonly string[] ForecastTypes =
    {
        "Genel", "Çek", "Senet", "Dbs", "Nakit", "Kredi kartı", "Banka Havale Eft", "Kredi", "Teminat", "Yatırım"
    };
    /// <summary>
    /// Entries come in pairs: each even index is a "contains" list and the odd index after it is a
    /// range on the same column. Parse relies on this order.
    /// </summary>
    public static readonly string[] GroupTypes =
    {
        "Kodu İçerir", "Kod Aralığı", "Kategori Kodu İçerir", "Kategori Kodu Aralığı", "Alt Kategori Kodu İçerir",
        "Alt Kategori Kodu Aralığı", "Grup Kodu İçerir", "Grup Kodu Aralığı"
    };
    public static readonly string[] Months =
        { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    /// <summary>
    /// customer-targets copies every targets field through a with-expression and overrides Key.
    /// IsTarget and DetailTable read the overridden Key. An unknown key throws.
    /// </summary>
    public static BudgetMode Mode(string key) => key switch
    {
        "targets" => new BudgetMode(key, "34-1-001", "REPORT_TBL_RAPORHEDEF", "ID", "SIRKETNO", "FormHedeflerSatis",
            "Satış Bütçesi(Hedefleri)",
            new BudgetField("ADI", "Hedef Adı", "text", Required: true),
            new BudgetField("URUN_GRUP", "Ürün Grubu", "group"),
            new BudgetField("HEDEF_TUR", "Hedef Türü", "select", Required: true, Options: TargetTypes),
            new BudgetField("TARIH_BAS", "Başlangıç Tarihi", "date", Required: true),
            new BudgetField("TARIH_BIT", "Bitiş Tarihi", "date", Required: true),
            new BudgetField("TAKIPTE", "Takipte", "boolean"),
            new BudgetField("LISTE_DISI", "Liste Dışı", "boolean"),
            new BudgetField("ANA_HEDEF", "Ana Hedef", "boolean")),
        "customer-targets" => Mode("targets") with
        { Key = key, Program = "34-1-005", Table = "REPORT_TBL_RAPORHEDEF_CARI", Form = "FormHedeflerSatisCari", Title = "Cari Bazında Satış Bütçesi (Hedefler)" },
        "groups" => new BudgetMode(key, "34-1-002", "ST_TABLO_RAPOR_URUNGRUP", "Id", "SirketKodu", "FormUrunGrupYonetimi",
            "Malzeme Dinamik Grup Yönetimi",
            new BudgetField("grupadi", "Grup Adı", "text", Required: true),
            new BudgetField("kriter", "Kriter", "select", Required: true, Options: new[] { "Ürün" }),
            new BudgetField("gruptur", "Grup Türü", "select", Required: true, Options: new[] { "Dinamik Grup" }),
            new BudgetField("tanimlamatur", "Tanımlama Türü", "select", Required: true, Options: GroupTypes),
            new BudgetField("deger1", "Değerler / Başlangıç", "text"),
            new BudgetField("deger2", "Bitiş", "text")),
        "services" => new BudgetMode(key, "34-1-003", "ButceTanimlari", "Id", "SirketKodu", "FormButceTanimlari",
            "Hizmet Gider Fiyat Farkı Bütçesi",
            new BudgetField("Kodu", "Kodu", "text", Required: true),
            new BudgetField("Adi", "Adı", "text"),
            new BudgetField("Aciklama", "Açıklama", "text"),
            new BudgetField("HarcamaHedefi", "Harcama Hedefi", "decimal"),
            new BudgetField("Baslangic", "Başlangıç Tarihi", "date", Required: true),
            new BudgetField("Bitis", "Bitiş Tarihi", "date", Required: true),
            new BudgetField("Aktif", "Aktif", "boolean")),
        "forecasts" => new BudgetMode(key, "34-1-004", "ButceOdemeTahsilatTahminleri", "Id", "SirketKodu", "FormButceFinansalTahminler",
            "Finansal Bütçe Planlama (Tahminler)",
            new BudgetField("Tarih", "Tarih", "date", Required: true),
            new BudgetField("TuruYazi", "Tür", "select", Required: true, Options: ForecastTypes),
            new BudgetField("Odeme", "Ödeme", "decimal"),
            new BudgetField("Tahsilat", "Tahsilat", "decimal"),
            new BudgetField("Aciklama", "Açıklama", "text")),
        _ => throw new ArgumentException("Bütçe modu geçersiz.")
    };

    public static bool IsTarget(string key) => key is "targets" or "customer-targets";
    /// <summary>
    /// Any key other than customer-targets, including non-target modes, gets the plain detail table
    /// and ST_KOD.
    /// </summary>
    public static string DetailTable(string key) => key == "customer-targets"
        ? "REPORT_TBL_RAPORHEDEFDETAY_CARI" : "REPORT_TBL_RAPORHEDEFDETAY";
    public static string DetailCode(string key) => key == "customer-targets" ? "CARI_KOD" : "ST_KOD";

    public static Dictionary<string, object?> Parse(BudgetMode mode, BudgetCommand input,
        IReadOnlyDictionary<string, object?>? existing = null)
    {
        if (input.Id < 0 || input.Values is null) throw new ArgumentException("Bütçe kaydı geçersiz.");
        var values = new Dictionary<string, object?>();
        foreach (var field in mode.Fields)
        {
            // A key missing from Values is treated the same as an empty string.
            var raw = input.Values.GetValueOrDefault(field.Key) ?? "";
            // A select or group field left blank while editing keeps its stored value, and skips the
            // Required check, only when that stored value is filled. Convert.ToString turns a null
            // stored value into an empty string, so null counts as empty.
            var keepExisting = existing is not null && (field.Options is not null || field.Kind == "group")
                && string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(Convert.ToString(existing.GetValueOrDefault(field.Key)));
            // Required uses IsNullOrWhiteSpace, but keepExisting uses IsNullOrEmpty. A
            // whitespace-only select therefore neither keeps the stored value nor passes this
            // check, and it throws.
            if (field.Required && string.IsNullOrWhiteSpace(raw) && !keepExisting)
                throw new ArgumentException(field.Label + " boş bırakılamaz.");
            // Only the exact text "true" gives true. A blank decimal becomes 0. A blank date
            // throws, because Date rejects empty text.
            if (keepExisting) values[field.Key] = existing!.GetValueOrDefault(field.Key);
            else values[field.Key] = field.Kind switch
            {
                "boolean" => raw == "true",
                "decimal" => Number(raw, field.Label),
                "date" => Date(raw, field.Label),
                _ => raw
            };
        }
        // customer-targets needs CustomerId > 0 on every line, and targets needs a non-empty Code.
        // An empty array passes and gives a HEDEF_TOP of 0.
        if (IsTarget(mode.Key))
        {
            if (input.Lines is null || input.Lines.Any(l => mode.Key == "customer-targets"
                ? l.CustomerId <= 0 : string.IsNullOrEmpty(l.Code)))
                throw new ArgumentException(mode.Key == "customer-targets" ? "Cari hedef satırları geçersiz." : "Satış Tems(Plasiyer) satırları geçersiz.");
            // For example, lines with targets 100 and 250.5 give HEDEF_TOP 350.5.
            values["HEDEF_TOP"] = input.Lines.Sum(l => l.Target);
        }
        if (mode.Key == "forecasts")
        {
            // "Nakit" sits at index 4, so Turu becomes 5. A kept stored value that is not in the
            // list leaves Turu unset.
            var t = Array.IndexOf(ForecastTypes, values["TuruYazi"] as string);
            if (t >= 0) values["Turu"] = t + 1;
            // Odeme and Tahsilat are decimal fields without Options, so they are always freshly
            // parsed and these casts hold.
            ValidateForecast((decimal)values["Odeme"]!, (decimal)values["Tahsilat"]!);
        }
        if (mode.Key == "groups")
        {
            // tanimlamatur is a select, so it may come from the stored row. A value outside
            // GroupTypes throws here.
            var type = (string)values["tanimlamatur"]!;
            var k = Array.IndexOf(GroupTypes, type);
            if (k < 0) throw new ArgumentException("Tanımlama türü geçersiz.");
            // Each line of deger1 is trimmed, which also strips a trailing '\r', and blank lines
            // are dropped. Only the even, list-type branch uses this list.
            var vals = ((string)values["deger1"]!).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var rangeStart = (string)values["deger1"]!;
            var rangeEnd = (string)values["deger2"]!;
            // k / 2 maps each pair to a column: 0 and 1 give Kodu, 2 and 3 give Kategorikodu, and
            // so on.
            var prefix = new[] { "Kodu", "Kategorikodu", "AltKategorikodu", "GrupKodu" }[k / 2];
            // For example, deger1 "A\nB" is stored as "+A+!+B+" and cumle ends in "IN (+A+!+B+)".
            // The stored deger1 keeps the raw values, while cumle passes each value through
            // GroupLiteral.
            if (k % 2 == 0)
            {
                values["deger1"] = string.Join('!', vals.Select(v => "+" + v + "+"));
                values["deger2"] = "-";
                values["cumle"] = $"SELECT MalzemeId FROM Malzemeler WHERE SirketKodu=+XXX+ AND {prefix} IN ({string.Join('!', vals.Select(v => "+" + GroupLiteral(v) + "+"))})";
            }
            else values["cumle"] = $"SELECT MalzemeId FROM Malzemeler WHERE SirketKodu=+XXX+ AND {prefix} BETWEEN +{GroupLiteral(rangeStart)}+ AND +{GroupLiteral(rangeEnd)}+";
            // aciklama is reset to an empty string on every group save.
            values["aciklama"] = "";
        }
        return values;
    }

    /// <summary>
    /// Both zero is rejected, and both positive is rejected. A negative amount next to a positive
    /// one passes, for example -5 and 10.
    /// </summary>
    public static void ValidateForecast(decimal payment, decimal receipt)
    {
        if (payment == 0 && receipt == 0) throw new ArgumentException("Ödeme veya Tahsilat tutarından biri mutlaka girilmelidir.");
        if (payment > 0 && receipt > 0) throw new ArgumentException("Aynı anda hem Ödeme hem Tahsilat girilemez.");
    }

    /// <summary>
    /// Null or empty input gives 0. Parsing uses the invariant culture with only a sign and a point
    /// allowed, so "1,234.5" and surrounding spaces throw.
    /// </summary>
    public static decimal Number(string? text, string label)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException(label + " geçersiz.");
        return value;
    }
    public static DateTime Date(string? text, string label)
    {
        // RoundtripKind keeps a trailing Z or offset as the DateTime kind. Years before 1753 are
        // rejected.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) || value.Year < 1753)
            throw new ArgumentException(label + " geçersiz.");
        return value;
    }
    public static (decimal Satis, decimal Bakiye, decimal Kazanc) Balances(decimal received, decimal provided, decimal debit, decimal credit)
    {
        // For example, received 500, provided 200, debit 80 and credit 30 give (300, 50, 350).
        return (received - provided, debit - credit, received - provided + debit - credit);
    }
    public static object TableRealized(decimal target, decimal sales)
    {
        // With a zero target the result is a symbol string instead of a decimal, which is why the
        // method returns object.
        return target != 0 ? TargetResult(target, sales).Gerceklesen :
            sales > 0 ? "∞" : sales < 0 ? "-∞" : "NaN";
    }
    public static (decimal Kalan, decimal Gerceklesen) TargetResult(decimal target, decimal sales)
    {
        // For example, target 200 and sales 150 give Kalan 50 and Gerceklesen 75.
        return (target - sales, target == 0 ? 0 : sales / target * 100);
    }
    public static decimal Commission(decimal target, decimal sales, decimal rate)
    {
        // Commission is paid only at 100% realization or more. For example, target 1000, sales
        // 1200 and rate 5 give 120%, so the commission is 1200 / 100 * 5 = 60. With a zero target,
        // any positive sales earn commission.
        return (target == 0 ? sales > 0 : sales / target * 100 >= 100) ? sales / 100 * rate : 0;
    }

    /// <summary>
    /// Doubles single quotes.
    /// </summary>
    internal static string Esc(string value) => value.Replace("'", "''");

    /// <summary>
    /// Also doubles '+', so a plus inside a value is written as "++".
    /// </summary>
    private static string GroupLiteral(string value) => Esc(value).Replace("+", "++");
}
