/*
 * Defines the Panorama mode catalog and the rules that turn Panorama rows into ERP incoming lines.
 * Packet builds the list-call method, data class and SQL-style filter for a mode. Line normalises
 * a source row's discounts into six percentages; WarehouseLine and WarehouseLines reuse it for
 * depot movements, and Amounts turns a normalised line back into totals. InvoiceMode is shared by
 * the catalog, Packet and the date filter, so changing its mode set changes all three.
 */
using System.Data;
using System.Globalization;
using System.Xml.XPath;


namespace Allevik.Platform.Application;

public sealed record PanoramaRemoteField(string Name, string Type);

/// <summary>Panorama modlarının canlı ekranındaki davranışını ve kaynak yönünü tanımlayan salt kayıt.</summary>
public sealed record PanoramaMode(int Id, string Name, bool CanList, bool CanTransfer, string Direction);

public static class PanoramaModeCatalog
{
    /// <summary>
    /// A mode's id is its index in this array, and the rules below switch on those ids, so
    /// reordering changes behaviour. In All, every mode can list. Invoice modes and modes 4 and
    /// 10–13 and 17 can transfer. Only 11, 12, 13 and 17 are outgoing; for example id 8 lists,
    /// cannot transfer, and is incoming.
    /// </summary>
    private static readonly string[] Names =
    [
        "Satış Faturaları", "Alım Faturaları", "T.Satış İade Faturaları", "Alım İade Faturaları", "Tahsilatlar", "Alınan Hizmet Faturaları",
        "Verilen Hizmet Faturaları", "Alınan Siparişler", "Generic Test", "Satış İrsaliyeleri", "Depo Fişleri",
        "ERP’den Panorama’ya Havale/EFT Tahsilat", "ERP’den Panorama’ya Satış Fatura Aktarımı",
        "ERP’den Panorama’ya Satıştan İade Fatura Aktarımı", "Cari Hesap Kontrol", "Cari Hesap Bakiye Kontrol", "Panorama Tahsilat Dökümü Data",
        "ERP’den Panorama’ya Diğer Cari Hareket Aktarımı"
    ];

    /// <summary>Panorama'nın canlı ekranı gibi ID→ad→ne yapıyor eşlemesini tutar.</summary>
    public static IReadOnlyList<PanoramaMode> All { get; } = Names.Select((name, id) => new PanoramaMode(id, name, true, PanoramaIncomingRules.InvoiceMode(id) || id is 4 or 10 or 11 or 12 or 13 || id == 17, id is 11 or 12 or 13 or 17 ? "outgoing" : "incoming")).ToArray();
}

public static class PanoramaIncomingRules
{
    /// <summary>Depo hareketi satırını iskontolar ve malzeme adı olmadan üretir.</summary>
    public static PanoramaIncomingLine WarehouseLine(PanoramaRow row) => Line(row) with { Discounts = new decimal[6], MaterialName = "" };

    /// <summary>İrsaliye/stok listesinde yan yana gelen çıkış+giriş transfer satırlarının giriş deposu önceki satırın hedef deposu olarak işlenir.</summary>
    public static List<PanoramaWarehouseLine> WarehouseLines(IReadOnlyList<PanoramaRow> rows)
    {
        var items = new List<PanoramaWarehouseLine>();
        foreach (var row in rows)
        {
            var line = WarehouseLine(row);
            // A row with Tur 0, Harekettip 5 and Stoktip 1 is the entry half of a transfer pair.
            // It is never added as an item; it only supplies the target depot.
            var pair = row.Number("Tur") == 0 && row.Number("Harekettip") == 5 && row.Number("Stoktip") == 1;
            if (pair)
            {
                // The pair's depot overwrites the target of the last added item. If the first row
                // is a pair half, nothing precedes it and it is dropped.
                if (items.Count > 0) items[^1] = items[^1] with { TargetDepot = line.Depot };
                continue;
            }
            items.Add(new(line, ""));
        }
        return items;
    }

    /// <summary>ERP ile Panorama bakiyesi arasındaki farkı ve 5'i aşan farklar için sorunlu nedenini üretir.</summary>
    public static (decimal Difference, string Reason) Balance(decimal erp, decimal panorama)
    {
        var difference = erp - panorama;
        // The sign of the difference is kept; only its magnitude is tested. For example 100 vs 94
        // gives 6, which is flagged, while an exact 5 counts as without issue.
        return (difference, Math.Abs(difference) > 5M ? "Fark Var(Sorunlu)" : "Sorunsuz.");
    }

    /// <summary>Fatura listeleyen modları belirler.</summary>
    public static bool InvoiceMode(int mode) => mode is 0 or 1 or 2 or 3 or 5 or 6;

    /// <summary>Panorama fatura türünü ERP gelen belge türü koduna çevirir.</summary>
    public static int InvoiceType(int remoteType) => remoteType switch { 0 => 8, 1 => 1, 5 => 9, 6 => 4, 3 => 6, 2 => 3, _ => 1 };

    public static (string Method, string Data, string Filter) Packet(PanoramaQuery query, int distributor)
    {
        // Modes 8, 11, 12, 13, 17 and any unknown id throw here, before a data class or filter is
        // built.
        var method = query.Mode switch { 0 or 1 or 2 or 3 or 5 or 6 => "VIEWFATURAGENERIC", 4 or 16 => "VIEWTAHSILATGENERIC", 7 => "VIEWSIPARISGENERIC", 9 => "VIEWIRSALIYEGENERIC", 10 => "VIEWDEPOHAREKETGENERIC", 14 => "VIEWMUSTERIGENERIC", 15 => "CUSTOMVIEW_ENT_BAKIYEBIRPA", _ => throw new ArgumentException("Panorama listeleme modu geçersiz.") };
        var data = query.Mode switch { 0 or 1 or 2 or 3 or 5 or 6 => "clsFaturaGeneric", 4 or 16 => "clsTahsilatGeneric", 7 => "clsSiparisGeneric", 9 => "clsIrsaliyeGeneric", 10 => "clsDepoHareketGeneric", 14 => "clsMusteriGeneric", 15 => "CustomData", _ => "" };
        var filter = $" (LNGDISTKOD = {distributor}) ";
        // Modes 0, 1 and 3 map to the same BYTTUR. Mode 2 covers types 2 and 4, and modes 5 and 6
        // map crosswise to 6 and 5.
        if (InvoiceMode(query.Mode)) filter += $" AND BYTTUR IN({query.Mode switch { 0 => "0", 1 => "1", 2 => "2,4", 3 => "3", 5 => "6", 6 => "5", _ => "" }}) ";
        // Modes 7 and 9 replace the whole filter, so their packets carry no distributor clause.
        if (query.Mode == 7) filter = " (BYTDURUM = 0) AND BYTTUR IN(0,1) ";
        if (query.Mode == 9) filter = " BYTTUR IN(0) ";
        if (query.Mode == 10) filter += " AND BYTTUR <> 2 ";
        if (query.Mode is 4 or 16) filter += " AND BYTDURUM=0 ";
        if (query.Mode == 4) filter += " AND BYTTIP IN(0,2,4,6,7,8,9,10,13,15) ";
        // Customer (14) and balance (15) lists get no date clause.
        if (query.Mode is not (14 or 15))
        {
            var start = query.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var end = query.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Invoice modes use a half-open range ending at midnight after End. Other modes
            // include End up to 23:59:59.999, except mode 4, whose upper bound is End at 00:00.
            filter += InvoiceMode(query.Mode) ? $" AND TRHISLEMTARIHI>=CONVERT(DATETIME, '{start}T00:00:00.000', 126) AND TRHISLEMTARIHI<CONVERT(DATETIME, '{query.End.Date.AddDays(1):yyyy-MM-dd}T00:00:00.000', 126) " : $" AND TRHISLEMTARIHI>=CONVERT(DATETIME, '{start}T00:00:00.000', 126) AND TRHISLEMTARIHI<=CONVERT(DATETIME, '{end}T{(query.Mode == 4 ? "00:00:00.000" : "23:59:59.999")}', 126) ";
        }
        return (method, data, filter);
    }

    /// <summary>Satırda işlem tarihi yoksa satır geçerli sayılır; varsa sorgunun tarih aralığıyla karşılaştırılır.</summary>
    public static bool InDateRange(PanoramaRow row, PanoramaQuery query)
    {
        // Only a DateTime value is checked; a missing key or a value of another type passes. Times
        // are ignored because both sides compare dates.
        if (row.GetValueOrDefault("Islemtarihi") is not DateTime value) return true;
        return value.Date >= query.Start.Date && value.Date <= query.End.Date;
    }

    /// <summary>Kaynak satırdan gelen satırı üretir; tutar olarak verilen 4., 7. ve 8. iskontolar orana çevrilir.</summary>
    public static PanoramaIncomingLine Line(PanoramaRow source)
    {
        var discounts = Enumerable.Range(1, 6).Select(i => source.Number("Iskyuzde" + i)).ToArray();
        var baseAmount = source.Number("Birimfiyat") * source.Number("Miktar");
        // Discounts compound on the running net: price 100 × quantity 1 with 10% and 10% leaves
        // 81, not 80.
        for (var i = 0; i < 4; i++) baseAmount -= baseAmount / 100M * discounts[i];
        // Only when the fourth rate is empty is its amount turned into a percentage of the net
        // after the first three. For example 8.1 on 81 gives 10%.
        if (discounts[3] == 0 && source.Number("Isktutar4") > 0 && baseAmount != 0)
        {
            var percent = source.Number("Isktutar4") / (baseAmount / 100M);
            if (percent > 0) { discounts[3] = percent; baseAmount -= baseAmount / 100M * discounts[3]; }
        }
        for (var i = 4; i < 6; i++) baseAmount -= baseAmount / 100M * discounts[i];
        var seven = source.Number("Iskyuzde7");
        if (source.Number("Isktutar7") > 0 && seven == 0)
        {
            if (baseAmount == 0) throw new CardRuleException("Yedinci iskonto oranı sıfır net tutardan hesaplanamaz.", 409, null);
            // The seventh amount becomes a percentage of the net after all six discounts.
            seven = source.Number("Isktutar7") / baseAmount * 100M;
        }
        // The seventh discount is applied first, so the eighth rate is relative to the already
        // reduced net.
        baseAmount -= baseAmount / 100M * seven;
        var eight = source.Number("Iskyuzde8");
        if (source.Number("Isktutar8") > 0 && eight == 0)
        {
            if (baseAmount == 0) throw new CardRuleException("Sekizinci iskonto oranı sıfır net tutardan hesaplanamaz.", 409, null);
            eight = source.Number("Isktutar8") / baseAmount * 100M;
        }
        // Stores a derived rate in the highest empty slot from index 5 down to 2. If all four are
        // filled, the value is lost; the eighth is placed before the seventh, so it gets the
        // higher slot.
        void Append(decimal value)
        {
            if (value == 0) return;
            for (var i = 5; i >= 2; i--) if (discounts[i] == 0) { discounts[i] = value; return; }
        }
        Append(eight);
        Append(seven);
        // Conversion factor and unit order default to 1 when the key is absent or null.
        var periodicity = source.TryGetValue("Cevrim", out var rawPeriodicity) && rawPeriodicity is not null ? source.Number("Cevrim") : 1M;
        var sortOrder = source.TryGetValue("Birimsira", out var rawSortOrder) && rawSortOrder is not null ? (int)source.Number("Birimsira") : 1;
        // Maturity is passed both as an int and as text. The text is empty when Vadegunu is
        // missing or null.
        return new(source.Text("Urunkod"), source.Text("UrunAdi"), source.Text("Urunbirim"), sortOrder, periodicity, source.Number("Miktar"), source.Number("Birimfiyat"), source.Number("Detaykdvoran"), discounts, source.Text("DepoKod"), (int)source.Number("Vadegunu"), source.TryGetValue("Vadegunu", out var maturity) && maturity is not null ? ((int)source.Number("Vadegunu")).ToString(CultureInfo.InvariantCulture) : ""); }

    public static PanoramaRow Amounts(PanoramaIncomingLine line)
    {
        var amounts = ErpImportedInvoiceRules.Amounts(line.Quantity, line.Price, line.Vat, line.Discounts);
        // Totals come from ErpImportedInvoiceRules.Amounts. The row also holds each of the six
        // rates as Isk1–Isk6 and its computed amount as Isk1Tutar–Isk6Tutar.
        var row = new PanoramaRow { ["Brut"] = amounts.Gross, ["IskTutari"] = amounts.Discount, ["Net"] = amounts.Net, ["Kdv"] = amounts.Tax, ["GenelTutar"] = amounts.Total };
        for (var i = 0; i < 6; i++) { row["Isk" + (i + 1)] = line.Discounts[i]; row["Isk" + (i + 1) + "Tutar"] = amounts.Discounts[i]; }
        return row;
    }
}
