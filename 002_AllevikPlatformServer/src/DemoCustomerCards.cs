using System.Globalization;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// The customer cards of demo mode (DemoMode=true), held in memory under the ERP's column names.
/// </summary>
internal static class DemoCustomerCards
{
    static readonly Dictionary<string, string>[] Cards =
    [
        Card(1, "120.001", "Anadolu Gıda Ltd. Şti.", 1, true, "Toptan", "Gıda", "İstanbul", "Kadıköy", "TR1", "TR10", 12500m),
        Card(2, "120.002", "Ege Tarım A.Ş.", 0, true, "Perakende", "Tarım", "İzmir", "Bornova", "TR3", "TR31", -3200m),
        Card(3, "320.001", "Marmara Ambalaj San.", 2, true, "Toptan", "Ambalaj", "Bursa", "Nilüfer", "TR4", "TR41", -8750m),
        Card(4, "120.003", "Karadeniz Lojistik", 1, false, "Perakende", "Lojistik", "Trabzon", "Ortahisar", "TR9", "TR90", 0m),
        Card(5, "120.004", "Çukurova Tekstil", 7, true, "Toptan", "Tekstil", "Adana", "Seyhan", "TR6", "TR62", 4100m)
    ];

    // Values are text, as the card form carries them.
    static Dictionary<string, string> Card(int id, string code, string name, short type, bool active, string usage, string sector,
        string city, string district, string region, string subRegion, decimal balance) => new()
    {
        ["CariId"] = id.ToString(CultureInfo.InvariantCulture), ["Kodu"] = code, ["Adi"] = name, ["Turu"] = type.ToString(CultureInfo.InvariantCulture),
        ["Aktif"] = active ? "true" : "false", ["KullanimAdi"] = usage, ["SektorAdi"] = sector, ["Il"] = city, ["Ilce"] = district,
        ["BolgeKodu"] = region, ["AltBolgeKodu"] = subRegion, ["BolumKodu"] = "01", ["Bakiye"] = balance.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// A copy of one card; an unknown id is refused as not found.
    /// </summary>
    internal static Dictionary<string, string> Read(int id) =>
        Cards.FirstOrDefault(c => c["CariId"] == id.ToString(CultureInfo.InvariantCulture)) is { } card ? new(card) : throw new CardRuleException("Cari bulunamadı.", 404);

    /// <summary>
    /// The cards as customer list rows.
    /// </summary>
    internal static CustomerRow[] Rows() => Cards.Select(c => new CustomerRow(c["Kodu"], c["Adi"])
    {
        Id = int.Parse(c["CariId"], CultureInfo.InvariantCulture), Type = short.Parse(c["Turu"], CultureInfo.InvariantCulture),
        Active = c["Aktif"] == "true", Usage = c["KullanimAdi"], Sector = c["SektorAdi"], City = c["Il"], District = c["Ilce"],
        Balance = decimal.Parse(c["Bakiye"], CultureInfo.InvariantCulture), CurrencyBalance = decimal.Parse(c["Bakiye"], CultureInfo.InvariantCulture),
        CurrencyCode = "TRY", Extra = new Dictionary<string, object?> { ["erpBolgeKodu"] = c["BolgeKodu"], ["erpAltBolgeKodu"] = c["AltBolgeKodu"] }
    }).ToArray();
}
