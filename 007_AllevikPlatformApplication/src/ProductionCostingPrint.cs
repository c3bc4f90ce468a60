/*
 * Turns a costing result into a four-table report snapshot. Schema fixes each table's columns, and
 * Snapshot projects each source's rows onto them, reading summary records through reflection on
 * their public properties.
 */
using System.Reflection;

namespace Allevik.Platform.Application;

public static class ProductionCostingPrint
{
    public static readonly IReadOnlyDictionary<string, ReportDataColumn[]> Schema = new Dictionary<string, ReportDataColumn[]>
    {
        ["tabloOzetListesi"] = Columns(["IsemriNo", "Kategori", "AltKategori", "MalzemeKodu", "MalzemeAdi"],
            ["Miktar", "Brmfiyati", "ToplamAlimFiyati", "YansiyanMasraf", "BirimMasrafi", "ToplamBirimMaliyet"]),
        ["tabloMasrafToplamlari"] = Columns(["IsemriNo", "IsemriMalzemeAdi", "IsemriMalzemeKodu", "IsemriMalzemeKategori",
            "HesapKodu", "HesapAdi", "HizmetMalzemeKodu", "HizmetMalzemeAdi", "MasrafMerkezi", "Ay"], ["YansiyanMasraf"]),
        ["tabloUretimFireToplamlari"] = Columns(["Ay", "IsemriNo", "IsemriMalzemeAdi", "IsemriMalzemeKategori", "Tur"],
            ["SarfMiktar", "UretimMiktar", "FireHesaplanmayacakMiktarKgm", "FireHesaplanmayacakMiktarAd", "FarkMiktar"]),
        ["tabloUretimHammaddeToplamlari"] = Columns(["Ay", "IsemriNo", "MalzemeKodu", "MalzemeAdi", "MalzemeKategori",
            "IsemriMalzemeAdi", "IsemriMalzemeKategor"], ["Maliyet", "Miktar"])
    };
    /// <summary>
    /// Column order is string fields, one Tarih dateTime column, then decimal fields.
    /// </summary>
    static ReportDataColumn[] Columns(string[] strings, string[] decimals) =>
        [.. strings.Select(n => new ReportDataColumn(n, "string")), new ReportDataColumn("Tarih", "dateTime"),
            .. decimals.Select(n => new ReportDataColumn(n, "decimal"))];

    public static ReportDataSnapshot Snapshot(CostingResult result)
    {
        var summary = result.Summary.Select(s => typeof(CostingSummary).GetProperties().ToDictionary(p => p.Name, p => p.GetValue(s))).ToList();
        // Sources are matched to Schema tables by position through index, so this array must
        // follow the Schema's entry order: summary, expenses, waste, materials.
        var sources = new[] { summary, result.Expenses, result.Waste, result.Materials };
        int index = 0;
        // Each row keeps only its table's columns; a column the row lacks becomes null.
        return new ReportDataSnapshot("NewDataSet", "tabloOzetListesi", "XtraReportProductionCostingWeb",
            Schema.Select(pair => new ReportDataTable(pair.Key, pair.Value,
                sources[index++].Select(row => pair.Value.ToDictionary(c => c.Name, c => row.GetValueOrDefault(c.Name))).ToArray())).ToArray());
    }
}
