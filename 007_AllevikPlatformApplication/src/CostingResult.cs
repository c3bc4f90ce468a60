/*
 * Holds a costing run's output: typed summary rows whose computed properties multiply Miktar by
 * per-unit values, plus untyped row dictionaries and an int-keyed price map.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Platform.Application
{
    public sealed record CostingSummary(
        DateTime? Tarih,
        string IsemriNo,
        string Kategori,
        string AltKategori,
        string MalzemeKodu,
        string MalzemeAdi,
        decimal Miktar,
        decimal Brmfiyati,        // birim alım fiyatı
        decimal ToplamAlimFiyati,
        decimal YansiyanMasraf,
        decimal BirimMasrafi,
        decimal ToplamBirimMaliyet)

    {
        /// <summary>
        /// Computed on each read from Miktar and Brmfiyati, e.g. 3 × 2.5 = 7.5; it is not tied to
        /// the separately passed ToplamAlimFiyati.
        /// </summary>
        public decimal WeightedMaterialCost => Miktar * Brmfiyati;
        public decimal WeightedExpenseCost => Miktar * BirimMasrafi;
        public decimal WeightedTotalCost => Miktar * ToplamBirimMaliyet;
    }

    /// <summary>
    /// Record equality compares these collections by reference, so results holding equal but
    /// distinct lists are unequal.
    /// </summary>
    public sealed record CostingResult(
        List<CostingSummary> Summary,
        List<Dictionary<string, object>> Details,
        List<Dictionary<string, object>> Expenses,
        List<Dictionary<string, object>> Waste,
        List<Dictionary<string, object>> Materials,
        Dictionary<int, decimal> Prices);
}
