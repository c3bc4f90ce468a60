using System.Globalization;

namespace Allevik.Platform.Application;

public static class PersonnelRules
{
    /// <summary>
    /// The personnel menu programs a personnel print may be checked against: the personnel card.
    /// </summary>
    public static readonly string[] Programs = ["7-1-1"];

    /// <summary>
    /// The personnel card's fields (dbo.Personel columns) as the card store and the payroll read
    /// and write them. UcretNevi and NetBrut keep the option's index, as the wage contract writes
    /// their labels (0 Aylık, 1 Günlük, 2 Saatlik; 0 Net, 1 Brüt).
    /// </summary>
    public static readonly PersonnelField[] CardFields = [
        new("Kodu", "Kodu", "Genel"), new("Adi", "Adı", "Genel"), new("Soyad", "Soyadı", "Genel"), new("TckNo", "TC Kimlik No", "Genel"),
        new("Aktif", "Aktif", "Genel", "boolean"), new("IstenAyrildi", "İşten Ayrıldı", "Genel", "boolean"), new("DepartmanKodu", "Bölüm", "Genel"),
        new("GorevKodu", "Görevi", "Genel"), new("CepTelNo", "Cep Tel", "Genel"), new("Adres", "Adres", "Genel"),
        new("IseGirisTarihi", "İşe Giriş Tarihi", "Genel", "date"), new("IstenCikisTarihi", "İşten Çıkış Tarihi", "Genel", "date"),
        new("IsyeriId", "İşyeri", "Genel", "integer"), new("VardiyaId", "Vardiya", "Genel", "integer"),
        new("Maasi", "Maaşı", "Ücret", "decimal"), new("UcretNevi", "Ücret Nevi", "Ücret", "integer", ["Aylık", "Günlük", "Saatlik"]),
        new("NetBrut", "Net/Brüt", "Ücret", "integer", ["Net", "Brüt"]), new("AsgariUcret", "Asgari Ücret", "Ücret", "boolean"),
        new("KanunId", "Kanun", "Ücret", "integer"), new("SigortaKoduId", "Sigorta Kodu", "Ücret", "integer")];

    /// <summary>
    /// Parses each sent value by its field's kind (invariant culture); blank text becomes null.
    /// A key that is not one of the fields, a value that does not parse or a text outside the
    /// field's options is rejected. Only the keys sent appear in the result.
    /// </summary>
    public static Dictionary<string, object?> Parse(IReadOnlyList<PersonnelField> fields, IReadOnlyDictionary<string, string?> input)
    {
        var result = new Dictionary<string, object?>();
        foreach (var (key, raw) in input)
        {
            var field = fields.FirstOrDefault(f => f.Key == key) ?? throw new ArgumentException("Personel alanı geçersiz: " + key);
            var text = raw?.Trim();
            if (string.IsNullOrEmpty(text)) { result[key] = null; continue; }
            var invalid = new ArgumentException(field.Label + " değeri geçersiz.");
            result[key] = field.Kind switch
            {
                "integer" => int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ? number : throw invalid,
                "decimal" => decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) ? amount : throw invalid,
                "date" => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : throw invalid,
                "boolean" => bool.TryParse(text, out var flag) ? flag : throw invalid,
                _ => field.Options is null || field.Options.Contains(text) ? text : throw invalid
            };
        }
        return result;
    }

    /// <summary>
    /// The card must carry a name. The code may be empty; the save then takes it from the number
    /// template.
    /// </summary>
    public static void Required(IReadOnlyDictionary<string, object?> card)
    {
        if (string.IsNullOrWhiteSpace(Convert.ToString(card.GetValueOrDefault("Adi"), CultureInfo.InvariantCulture))) throw new ArgumentException("Personel adı girin.");
    }

    /// <summary>
    /// A card with movements stays; an approved one stays until its approval is cleared.
    /// </summary>
    public static void CanDelete(IReadOnlyDictionary<string, object?> card, bool movements)
    {
        if (movements) throw new CardRuleException("Hareketi olan personel silinemez.", 409);
        if (card.GetValueOrDefault("Onay") is true) throw new CardRuleException("Onaylı personel silinemez. Önce onayı kaldırın.", 409);
    }
}
