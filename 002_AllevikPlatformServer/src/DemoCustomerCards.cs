using System.Globalization;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// The customer cards of demo mode (DemoMode=true), held in memory under the ERP's column names.
/// </summary>
internal static class DemoCustomerCards
{
    static readonly List<Dictionary<string, string>> Cards =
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
    internal static Dictionary<string, string> Read(int id) { lock (Cards) return new(Find(id)); }
    static Dictionary<string, string> Find(int id) =>
        Cards.FirstOrDefault(c => c["CariId"] == id.ToString(CultureInfo.InvariantCulture)) ?? throw new CardRuleException("Cari bulunamadı.", 404);

    /// <summary>
    /// Saves a card in memory: an edit must carry the card's current version; new cards and copies
    /// take the next id. Codes stay unique.
    /// </summary>
    internal static CardSaveResult Save(SaveCustomerCard input)
    {
        lock (Cards)
        {
            var card = input.Mode == "edit" ? Find(input.Id) : input.Mode == "copy" ? CustomerCardRules.Copy(Find(input.Id)) : CustomerCardRules.Defaults();
            if (input.Mode == "edit" && input.Version != CustomerCardRules.Fingerprint(card)) throw new CardRuleException("Cari başka bir işlemde değişti. Yeniden açıp kontrol edin.", 409);
            var values = new Dictionary<string, string>(card); foreach (var pair in input.Values) values[pair.Key] = pair.Value;
            CustomerCardRules.ValidateValues(values, new[] { "Kodu", "Adi" }, input.Mode == "edit" ? input.Values.Keys : null);
            var id = input.Mode == "edit" ? input.Id : Cards.Max(c => int.Parse(c["CariId"], CultureInfo.InvariantCulture)) + 1;
            if (Cards.Any(c => c["Kodu"] == values["Kodu"] && c["CariId"] != id.ToString(CultureInfo.InvariantCulture))) throw new CardRuleException("Cari kodu başka bir kartta kullanılıyor.", 409);
            values["CariId"] = id.ToString(CultureInfo.InvariantCulture); values.TryAdd("Bakiye", "0"); foreach (var key in Cards[0].Keys) values.TryAdd(key, "");
            if (input.Mode == "edit") { card.Clear(); foreach (var pair in values) card[pair.Key] = pair.Value; } else Cards.Add(values);
            return new(id, values["Kodu"]);
        }
    }

    /// <summary>
    /// Deletes a passive card whose version is unchanged since the delete preview.
    /// </summary>
    internal static void Delete(DeleteCustomerCard input)
    {
        lock (Cards)
        {
            var card = Find(input.Id);
            if (CustomerCardRules.Fingerprint(card) != input.Version) throw new CardRuleException("Cari değişti. Yeniden kontrol edip silin.", 409);
            if (card.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
            Cards.Remove(card);
        }
    }

    /// <summary>
    /// The demo period is 2025: a card's balance stands as one January movement of that year.
    /// </summary>
    internal static CustomerAccountTotals AccountTotals(int id, int year)
    {
        var balance = id > 0 && year == 2025 ? decimal.Parse(Read(id)["Bakiye"], CultureInfo.InvariantCulture) : 0m;
        return CustomerAccountTotalsRules.Build(year, 2025, balance == 0 ? Array.Empty<CustomerAccountBucket>() : new[] { new CustomerAccountBucket(1, Math.Max(balance, 0), Math.Max(-balance, 0)) });
    }

    /// <summary>
    /// The cards as customer list rows.
    /// </summary>
    internal static CustomerRow[] Rows() { lock (Cards) return Cards.Select(c => new CustomerRow(c["Kodu"], c["Adi"])
    {
        Id = int.Parse(c["CariId"], CultureInfo.InvariantCulture), Type = short.Parse(c["Turu"], CultureInfo.InvariantCulture),
        Active = c["Aktif"] == "true", Usage = c["KullanimAdi"], Sector = c["SektorAdi"], City = c["Il"], District = c["Ilce"],
        Balance = decimal.Parse(c["Bakiye"], CultureInfo.InvariantCulture), CurrencyBalance = decimal.Parse(c["Bakiye"], CultureInfo.InvariantCulture),
        CurrencyCode = "TRY", Extra = new Dictionary<string, object?> { ["erpBolgeKodu"] = c["BolgeKodu"], ["erpAltBolgeKodu"] = c["AltBolgeKodu"] }
    }).ToArray(); }
}
