/*
 * Defines the field layout of each personnel contract section and checks submitted values for the
 * sections that can be edited. Parse finds the section by key and refuses read-only ones. It hands
 * the raw strings to PersonnelRules.Parse, requires every field key in the result, and applies
 * date, wage, bank, BES and enforcement-file rules. It then normalises the IBAN, keeps only the
 * chosen deduction value and trims and caps text. Overlap is a separate inclusive date-range test.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public static class PersonnelContractRules
{
    /// <summary>
    /// Wage, bank and BES start with the shared period fields, and the enforcement file puts them
    /// just before its note. The last three sections pass a trailing true, and Parse refuses them
    /// as read-only.
    /// </summary>
    public static readonly PersonnelContractMode[] Modes = {
        new("wage","PersonelUcretGecmisi","Ücret Geçmişi",[..Period,
            F("UcretNevi","Ücret Nevi","integer",["Aylık","Günlük","Saatlik"]),
            F("NetBrut","Net / Brüt","integer",["Net","Brüt"]),
            F("Tutar","Tutar","decimal"),
            F("Aciklama","Açıklama")])
        ,
        new("bank","PersonelBankaGecmisi","Banka",[..Period,
            F("BankaAdi","Banka"),
            F("Sube","Şube"),
            F("HesapNo","Hesap No"),
            F("Iban","IBAN"),
            F("BankaKodu","Banka Kodu"),
            F("SubeNo","Şube No"),
            F("EkHesapNo","Ek Hesap"),
            F("Aciklama","Açıklama")]),
        new("bes","PersonelBesSozlesme","BES",[..Period,
            F("BesSirketi","BES Şirketi"),
            F("SozlesmeNo","Sözleşme No"),
            F("Fon","Fon"),
            F("Yontem","Yöntem","text",["Oran","Sabit"]),
            F("Oran","Oran / Tutar","decimal"),
            F("Durum","Durum","text",["Aktif","Durduruldu","Bitti"]),
            F("Aciklama","Açıklama")]),
        new("execution","PersonelIcraDosya","İcra",[
            F("DosyaYil","Dosya Yılı","integer"),
            F("DosyaNo","Dosya No"),
            F("TebligTarihi","Tebliğ Tarihi","date"),
            F("Daire","İcra Dairesi"),
            F("Alacakli","Alacaklı"),
            F("Iban","Alacaklı IBAN"),
            F("Borc","Borç","decimal"),
            F("OncekiTahsilat","Önceden Tahsil","decimal"),
            F("Oncelik","Öncelik","integer"),
            F("Yontem","Yöntem","text",["Oran","Sabit"]),
            F("Oran","Oran","decimal"),
            F("SabitTutar","Sabit Tutar","decimal"),
            ..Period,
            F("Aciklama","Açıklama")]),
        new("collections","PersonelIcraTahsilat","İcra Tahsilatı",[
            F("DosyaNo","Dosya No"),F("DonemYil","Yıl","integer"),F("DonemAy","Ay","integer"),
            F("Tutar","Tutar","decimal"),F("Iptal","İptal","boolean"),F("Aciklama","Açıklama")],true),
        new("payroll-lines","PersonelBordroKalemSatiri","Bordro Kalemleri",[
            F("KalemKodu","Kod"),F("KalemAdi","Kalem"),F("Tur","Tür"),F("Tutar","Tutar","decimal"),
            F("MuafTutar","Muaf Tutar","decimal"),F("Aciklama","Açıklama")],true),
        new("payroll-steps","PersonelBordroHesapAdimi","Bordro Hesap Adımları",[
            F("Sira","Sıra","integer"),F("Adim","Adım"),F("Tutar","Tutar","decimal"),
            F("Uyari","Uyarı")],true)
    };
    /// <summary>
    /// This is a property, so each use builds a new two-field array that is spread into the
    /// section.
    /// </summary>
    static PersonnelField[] Period => [F("Baslangic", "Başlangıç", "date"), F("Bitis", "Bitiş", "date")];
    /// <summary>
    /// The kind defaults to "text", and the third constructor argument is always an empty string.
    /// </summary>
    static PersonnelField F(string key, string label, string kind = "text", string[]? options = null) =>
        new(key, label, "", kind, options);
    /// <summary>
    /// An unknown key throws, and so would a key that appeared twice.
    /// </summary>
    public static PersonnelContractMode Mode(string key) => Modes.SingleOrDefault(m => m.Key == key)
        ?? throw new ArgumentException("Personel sözleşme bölümü geçersiz.");
    public static string? Iban(string? value)
    {
        // Keeps only letters and digits and uppercases them, so "tr 12-34" becomes "TR1234", which
        // then fails the length test.
        var iban = new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // Empty input gives null, so an IBAN is optional. A filled one must be 26 characters: "TR"
        // followed by 24 digits.
        return iban.Length == 0 ? null : iban.Length == 26 && iban.StartsWith("TR", StringComparison.Ordinal) &&
            iban[2..].All(char.IsDigit) ? iban :
            throw new ArgumentException("IBAN boş bırakılabilir; doluysa TR ile başlayan 26 karakter olmalıdır.");
    }
    /// <summary>
    /// Compares whole days, inclusive at both ends. A missing start never overlaps, and a missing
    /// end is open-ended, so 1–31 Jan overlaps a range starting 31 Jan.
    /// </summary>
    public static bool Overlap(DateTime? start, DateTime? end, DateTime? otherStart, DateTime? otherEnd)
        => start is not null && otherStart is not null &&
            start.Value.Date <= (otherEnd ?? DateTime.MaxValue).Date &&
            otherStart.Value.Date <= (end ?? DateTime.MaxValue).Date;

    public static Dictionary<string, object?> Parse(string key, Dictionary<string, string?> input)
    {
        var mode = Mode(key);
        if (mode.ReadOnly)
            throw new ArgumentException("Bu bölüm salt okunurdur.");
        var v = PersonnelRules.Parse(mode.Fields, input);
        // S turns a missing or null value into "", N gives null or a decimal, and D gives null for
        // anything that is not a DateTime.
        string S(string field) => Convert.ToString(v.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";
        decimal? N(string field) => v.GetValueOrDefault(field) is null ? null : Convert.ToDecimal(v[field]);
        DateTime? D(string field) => v.GetValueOrDefault(field) as DateTime?;
        // Every field key must be present, even with a null value.
        foreach (var f in mode.Fields)
            if (!v.ContainsKey(f.Key))
                throw new ArgumentException(f.Label + " alanı istekte eksik.");
        DateTime? start = D("Baslangic"), end = D("Bitis");
        // The enforcement section is the only editable one where the start date may be empty. An
        // end date on the same day as the start is accepted.
        if (key != "execution" && start is null) throw new ArgumentException("Başlangıç tarihi girin.");
        if (start.HasValue && end.HasValue && end.Value.Date < start.Value.Date)
            throw new ArgumentException("Bitiş tarihi başlangıçtan önce olamaz.");
        if (key == "wage")
        {
            // Zero is allowed, but a missing amount is not.
            if (N("Tutar") is null or < 0)
                throw new ArgumentException("Ücret tutarı sıfırdan küçük olamaz.");
            // Ücret nevi may be empty but otherwise must be an option index from 0 to 2, and
            // net/brüt must be exactly 0 or 1.
            if (N("UcretNevi") is { } x && (x < 0 || x > 2) || N("NetBrut") is not (0 or 1))
                throw new ArgumentException("Ücret nevi veya net/brüt seçimi geçersiz.");
        }
        // The normalised IBAN replaces the raw text, and a malformed one throws here.
        if (key is "bank" or "execution") v["Iban"] = Iban(S("Iban"));
        if (key == "bank" && string.IsNullOrWhiteSpace(S("BankaAdi")) && v["Iban"] is null)
            throw new ArgumentException("Banka adı veya IBAN girin.");
        if (key == "bes")
        {
            // A rate must be positive and at most 100, and a fixed amount only positive. The
            // "Bitti" status also needs an end date.
            if (S("Yontem") is not ("Oran" or "Sabit") || N("Oran") is null or <= 0 ||
                S("Yontem") == "Oran" && N("Oran") > 100)
                throw new ArgumentException("BES yöntemi veya oran/tutar geçersiz.");
            if (S("Durum") is not ("Aktif" or "Durduruldu" or "Bitti") || S("Durum") == "Bitti" && end is null)
                throw new ArgumentException("BES durumu veya bitiş tarihi geçersiz.");
        }
        if (key == "execution")
        {
            if (string.IsNullOrWhiteSpace(S("DosyaNo")))
                throw new ArgumentException("İcra dosya numarası girin.");
            // Comparisons with a null amount are false, so empty amounts pass. Borç 1000 with 1200
            // already collected fails.
            if (N("Borc") < 0 || N("OncekiTahsilat") < 0 || N("OncekiTahsilat") > N("Borc"))
                throw new ArgumentException("Borç ve önceden tahsil edilen tutarı kontrol edin.");
            if (S("Yontem") is not ("Oran" or "Sabit") || S("Yontem") == "Oran" && N("Oran") is null or <= 0 ||
                S("Yontem") == "Sabit" && N("SabitTutar") is null or <= 0)
                throw new ArgumentException("İcra kesinti yöntemi ve değerini kontrol edin.");
            // Only the value for the chosen method is kept, and the other is cleared.
            if (S("Yontem") == "Oran") v["SabitTutar"] = null;
            else v["Oran"] = null;
        }
        // Over-long text is cut, not rejected: a 600-character note keeps 500 characters. Choice
        // fields and the IBAN are text too, with the default cap of 50, and blank values become
        // null.
        foreach (var f in mode.Fields.Where(f => f.Kind == "text"))
        {
            var item = S(f.Key).Trim();
            var max = f.Key switch {"Aciklama"=>500,"Daire"or"Alacakli"=>200,
                "BankaAdi"or"Sube"or"BesSirketi"=>150,"BankaKodu"or"SubeNo"=>20,"Fon"=>100,_=>50 };
            if (item.Length > max) item = item[..max];
            v[f.Key] = item.Length == 0 ? null : item;
        }
        return v;
    }
}
