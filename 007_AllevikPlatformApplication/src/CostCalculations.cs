/*
 * Computes cost totals for a product cost tree and defines the header and line fields for such a
 * tree, alongside plain data holders for CRM history. Calculate prices each line's material and
 * its operation minutes, sums both, then applies five percentage ratios in order, each on the
 * running total, and converts the result to USD and EUR. The CRM classes carry no logic:
 * CrmHistoryData only groups lists of customers, salespeople and a shared row shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

public sealed record CostTreeTotals(CostTreeLineTotal[] Lines, decimal Material, decimal Operation, decimal Base, decimal[] Stages, decimal Net, decimal? Usd, decimal? Eur);

public static class CostProductTrees
{
    /// <summary>
    /// Each ProductionField gets a key, a display label and a type tag such as text, date, integer
    /// or decimal; there are five decimal ratio fields, the same count Calculate demands.
    /// </summary>
    public static readonly ProductionField[] Header =
    [
        new("No", "Kodu", "text"), new("Tarih", "Tarih", "date"), new("Aciklama", "Açıklama", "text"), new("MalzemeId", "Ürün", "integer"),
        new("AmortismanOrani", "Oran 1 · Amortisman", "decimal"), new("KarOrani", "Oran 2 · Kâr", "decimal"), new("EkOran1", "Oran 3", "decimal"), new("EkOran2", "Oran 4", "decimal"), new("EkOran3", "Oran 5", "decimal")
    ];

    public static readonly ProductionField[] Lines =
    [
        new("MalzemeId", "Malzeme / Hammadde", "integer"), new("Aciklama", "Açıklama", "text"), new("NetMiktar", "Miktar", "decimal"), new("Brm", "Birim", "text"),
        new("BrmKgMiktar", "Çarpan Kg Miktar", "decimal"), new("MalzemeBirimFiyat", "Birim Fiyat", "decimal")
    ];

    /// <summary>
    /// Exact, case-sensitive match against seven field names; any other name, including differently
    /// cased ones, returns false.
    /// </summary>
    public static bool Financial(string field) { return field is "MalzemeBirimFiyat" or "OperasyonMaliyeti" or "MalzemeMaliyeti" or "NetMaliyet" or "NetMaliyetUsd" or "ToplamMaliyet" or "GuncelBrmMaliyetiUsd"; }

    public static CostTreeTotals Calculate(IReadOnlyList<CostTreeLine> lines, IReadOnlyDictionary<int, decimal> rates, IReadOnlyList<decimal> ratios, decimal usd, decimal eur)
    {
        // Guarded because the stage loop below reads ratios[0] to ratios[4] and fills exactly five
        // stages.
        if (ratios.Count != 5) throw new ArgumentException("Beş maliyet oranı gereklidir.");
        // Material is quantity times kg multiplier times unit price; operation sums minutes times
        // rate per key, skipping non-positive minutes, and a key missing from rates costs zero.
        var items = lines.Select(l => new CostTreeLineTotal(l.Quantity * l.Kg * l.Price, l.Minutes.Where(p => p.Value > 0).Sum(p => p.Value * rates.GetValueOrDefault(p.Key)))).ToArray();
        var material = items.Sum(l => l.Material);
        var operation = items.Sum(l => l.Operation);
        var baseCost = material + operation;
        var stages = new decimal[5];
        // Ratios compound rather than add: with a base of 1000 and ratios 10, 20, 0, 0, 0, stage
        // one is 1100, stage two 1100 + 220 = 1320, and the last three stay 1320.
        for (var i = 0; i < 5; i++) { baseCost += baseCost / 100 * ratios[i]; stages[i] = baseCost; }
        // Base is recomputed because baseCost now holds the net; a zero currency rate yields null
        // instead of dividing by zero.
        return new CostTreeTotals(items, material, operation, material + operation, stages, baseCost, usd == 0 ? null : baseCost / usd, eur == 0 ? null : baseCost / eur);
    }
}

/// <summary>
/// Each list starts empty, so readers see no null collections unless a caller assigns one.
/// </summary>
public class CrmHistoryData : IDisposable
{
    public List<CrmHistoryCustomer> Cariler { get; set; } = [];
    public List<CrmHistorySalesperson> Plasiyer { get; set; } = [];
    public List<CrmHistoryRow> CrmMusteriGorusme { get; set; } = [];
    public List<CrmHistoryRow> CrmGorusmeAksiyon { get; set; } = [];
    public List<CrmHistoryRow> CrmOdemeLinkleri { get; set; } = [];
    public List<CrmHistoryRow> Teklifler { get; set; } = [];
    public List<CrmHistoryRow> Siparisler { get; set; } = [];
    public List<CrmHistoryRow> Belgeler { get; set; } = [];
    public List<CrmHistoryRow> CariHareketleri { get; set; } = [];
    public List<CrmHistoryRow> CrmFirsatlar { get; set; } = [];
    /// <summary>
    /// Dispose releases nothing, so a using block around this object frees no resources.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// The string properties use null! and stay null until assigned, despite their non-nullable type.
/// </summary>
public sealed class CrmHistoryCustomer
{
    public int CariId { get; set; }
    public string Kodu { get; set; } = null!;
    public string Adi { get; set; } = null!;
    public string SirketKodu { get; set; } = null!;
    public int? PlasiyerId { get; set; }
    public bool? Aktif { get; set; }
    public string Adres { get; set; } = null!;
    public string Ilce { get; set; } = null!;
    public string Il { get; set; } = null!;
}

public sealed class CrmHistorySalesperson
{
    public int PlasiyerId { get; set; }
    public string Kodu { get; set; } = null!;
    public string Adi { get; set; } = null!;
    public string SirketKodu { get; set; } = null!;
}

/// <summary>
/// One row shape serves every list in CrmHistoryData, so columns that a given list does not fill
/// keep their default values.
/// </summary>
public sealed class CrmHistoryRow
{
    public int Id { get; set; }
    /// <summary>
    /// Id and ID are separate properties, since C# names are case-sensitive, and each holds its own
    /// value.
    /// </summary>
    public int ID { get; set; }
    public int TeklifId { get; set; }
    public int SiparisId { get; set; }
    public int BelgeId { get; set; }
    public int? CariId { get; set; }
    public int? PlasiyerId { get; set; }
    public int? TemsilciId { get; set; }
    public int? OlusturulanCariId { get; set; }
    public int? CariHesapId { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
    public short? HareketModul { get; set; }
    public bool? Silindi { get; set; }
    public string SirketKodu { get; set; } = null!;
    public string No { get; set; } = null!;
    public string CariKodu { get; set; } = null!;
    public string CariAdi { get; set; } = null!;
    public string Konu { get; set; } = null!;
    public string Aciklamalar { get; set; } = null!;
    public string AksiyonTipi { get; set; } = null!;
    public string Aciklama { get; set; } = null!;
    public string FirmaAdi { get; set; } = null!;
    public string FırsatKonusu { get; set; } = null!;
    public string Detay { get; set; } = null!;
    public decimal? SiparisTutari { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? GenelToplam { get; set; }
    public decimal? HedefCiro { get; set; }
    public DateTime? GorusZamani { get; set; }
    public decimal? OdemeTutari { get; set; }
    public decimal? Alacak { get; set; }
    public short? Durumu { get; set; }
    public string GorusmeYapan { get; set; } = null!;
    public string SerbestCariAdi { get; set; } = null!;
}
