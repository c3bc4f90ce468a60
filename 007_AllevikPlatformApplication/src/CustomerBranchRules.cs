/*
 * Describes the editable fields of a customer branch card and turns change sets into values for
 * storage: Fields is the one schema that Defaults, ValidateChanges and WriteValues all read, while
 * ListFields adds read-only columns for list views. Callers should run ValidateChanges before
 * WriteValues, because WriteValues assumes every key is known and every number or select value
 * parses.
 */
using System.Globalization;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public static class CustomerBranchRules
{
  private static CardField F(string key, string label, string tab = "Genel", string kind = "text") => new(key, label, tab, kind);

  /// <summary>
  /// Option values are digit strings so WriteValues can parse a chosen scenario with int.Parse.
  /// </summary>
  public static readonly CardOption[] InvoiceScenarios =
  [
    new("0", "TEMELFATURA"), new("1", "TICARIFATURA"), new("2", "IHRACAT"), new("3", "YOLCUBERABERFATURA"), new("4", "HKS"), new("5", "KAMU")
  ];

  public static readonly CardOption[] DispatchScenarios = [new("0", "TEMELIRSALIYE")];

  public static readonly CardField[] Fields = [
    F("Kodu", "Kodu", "Başlık"), F("Adi", "Adı", "Başlık"), F("Ilgili", "İlgili", "Başlık"),
    F("Adres", "Adres", "Genel", "memo"), F("Ilce", "İlçe"), F("Il", "İl"), F("Tel1", "Tel 1"), F("Tel2", "Tel 2"), F("Tel3", "Tel 3"), F("CepTel", "Cep Tel"), F("Fax", "Fax"), F("GrupKodu", "Grup", kind: "group"), F("AltGrupKodu", "Alt Grup", kind: "group"), F("Ozelkod1", "Kod 1"), F("Ozelkod2", "Kod 2"), F("Ozelkod3", "Kod 3"), F("Ozelkod4", "Kod 4"), F("Ozelkod5", "Kod 5"),
    F("Not1", "Not", "Diğer", "memo"), F("WebSite", "Web Adresi", "Diğer"), F("Email", "E-mail", "Diğer"), F("Facebook", "Facebook", "Diğer"), F("Twitter", "Twitter", "Diğer"), F("KonumLatitude", "Konum Latitude", "Diğer", "number"), F("KonumLongitude", "Konum Longitude", "Diğer", "number"),
    F("EfaturaPkEtiketi", "E-Fatura Posta Kutusu Etiketi", "E-Belge", "label"), F("EfaturaGbEtiketi", "E-Fatura Gönderici Birim Etiketi", "E-Belge", "label"),
    new("EfaturaSenaryo", "E-Fatura Gönderim Senaryo", "E-Belge", "select", InvoiceScenarios),
    F("EIrsaliyePkEtiketi", "E-İrsaliye Posta Kutusu Etiketi", "E-Belge", "label"), F("EIrsaliyeGbEtiketi", "E-İrsaliye Gönderici Birim Etiketi", "E-Belge", "label"),
    new("EIrsaliyeSenaryo", "E-İrsaliye Gönderim Senaryo", "E-Belge", "select", DispatchScenarios)
  ];

  public static readonly CardField[] ListFields = BuildList();
  private static CardField[] BuildList()
  {
    CardField[] hidden = [
      new("CariSubeId", "Şube ID", ReadOnly: true), new("EfaturaSenaryoText", "E-Fatura Senaryo", ReadOnly: true),
      new("EIrsaliyeSenaryoText", "E-İrsaliye Senaryo", ReadOnly: true), new("Not2", "Not 2", ReadOnly: true),
      new("IlKodu", "İl Kodu", ReadOnly: true), new("IlceKodu", "İlçe Kodu", ReadOnly: true)
    ];
    // ToDictionary throws if a hidden key repeats a Fields key, so keys must stay unique across
    // both arrays.
    var all = Fields.Concat(hidden).ToDictionary(f => f.Key);
    string[] order = ["Adi", "Adres", "Ilce", "Il", "Tel1", "Kodu", "EfaturaPkEtiketi", "EIrsaliyePkEtiketi", "EfaturaSenaryoText", "EIrsaliyeSenaryoText", "KonumLatitude", "KonumLongitude"];
    // Columns named in order come first in that order, then every other field; an order entry
    // missing from both arrays throws when the list is built.
    return order.Select(k => all[k]).Concat(all.Values.Where(f => !order.Contains(f.Key))).ToArray();
  }

  /// <summary>
  /// Number and select fields start at "0", which is also the first option in both scenario lists;
  /// text-like fields start empty.
  /// </summary>
  public static Dictionary<string, string> Defaults() => Fields.ToDictionary(f => f.Key, f => f.Kind is "number" or "select" ? "0" : "");
  public static void ValidateChanges(IReadOnlyDictionary<string, string> changes)
  {
    // Caps the change set at one entry per field and 128,000 characters in total before looking at
    // single values.
    if (changes == null || changes.Count > Fields.Length || changes.Values.Sum(v => v?.Length ?? 0) > 128_000) throw new CardRuleException("Şube alanları geçersiz.");
    foreach (var pair in changes)
    {
      var field = Fields.SingleOrDefault(f => f.Key == pair.Key) ?? throw new CardRuleException("Desteklenmeyen veya korumalı şube alanı.");
      if (pair.Value?.Length > 4000) throw new CardRuleException(field.Label + " çok uzun.");
      // A select value must match an option exactly, so a null or empty selection is rejected.
      if (field.Options != null && field.Options.All(o => o.Value != pair.Value)) throw new CardRuleException(field.Label + " seçimi geçersiz.");
      if (field.Kind == "number") CustomerLocationRules.Validate(field.Key, pair.Value);
    }
  }
  public static Dictionary<string, string> Text(IReadOnlyDictionary<string, object> row) => CardRecordValues.Text(row);
  public static string Version(IReadOnlyDictionary<string, object> row) => CardRecordValues.Version(row);
  /// <summary>
  /// Blank numbers become 0m and others parse with the invariant culture, so "41.5" gives 41.5m; a
  /// null text value is stored as an empty string.
  /// </summary>
  public static Dictionary<string, object?> WriteValues(IReadOnlyDictionary<string, string> values)
    => values.ToDictionary(p => p.Key, p => (object?)(Fields.Single(f => f.Key == p.Key).Kind switch { "number" => string.IsNullOrWhiteSpace(p.Value) ? 0m : decimal.Parse(p.Value, CultureInfo.InvariantCulture), "select" => int.Parse(p.Value, CultureInfo.InvariantCulture), _ => p.Value ?? "" }));
}
