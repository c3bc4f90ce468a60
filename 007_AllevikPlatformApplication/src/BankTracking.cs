namespace Allevik.Platform.Application;

/// <summary>
/// One bank tracking screen: its program, table and key, the column tying its rows to a parent
/// row (DBS records to their definition, loan plans to their loan) and the fields its form edits.
/// </summary>
public sealed record BankTrackingMode(string Kind, string Title, string Program, string Table, string Key, string? Parent, IReadOnlyList<string> Fields);

/// <summary>
/// The bank tracking screens: loans and their payment plans, credit cards, POS terminals, DBS
/// definitions and records, letters of guarantee and letters of credit.
/// </summary>
public static class BankTracking
{
    public static readonly IReadOnlyList<BankTrackingMode> Modes =
    [
        new("loans", "Krediler", "4-1-13", "Kredi", "Id", null, ["No", "Aciklama", "BankaId", "Tutar", "Tarih", "Vade", "Kapandi", "BolumKodu"]),
        new("loan-plans", "Kredi Ödeme Planı", "4-1-13", "KrediOdemePlani", "Id", "KrediId", ["TaksitNo", "Vade", "TaksitTutari", "AnaParaTutar", "FaizTutari", "VergiTutari", "Aciklama"]),
        new("credit-cards", "Kredi Kartları", "4-1-12", "KrediKartlari", "Id", null, ["KartAdi", "KartSon4No", "BankaId", "YetkiKodu", "BolumKodu"]),
        new("pos", "POS Tanımları", "4-1-11", "VisaPoslar", "PosId", null, ["Kodu", "Adi", "BankaId", "Aktif", "YetkiKodu", "BolumKodu"]),
        new("dbs", "DBS Tanımları", "4-1-14", "BankaDbsTanimlari", "Id", null, ["No", "BankaHesapId", "CariId", "Aciklama", "BolumKodu"]),
        new("dbs-records", "DBS Kayıtları", "4-1-14", "BankaDbsKayitlari", "Id", "TanimId", ["CariId", "BelgeId", "Turu", "Tutar", "VadeTarihi", "Aciklama", "Kapandi"]),
        new("guarantees", "Teminat Mektupları", "4-1-15", "Teminatlar", "Id", null, ["No", "Aciklama", "BankaId", "Tutar", "Tarih", "Vade", "BolumKodu"]),
        new("letters-of-credit", "Akreditifler", "4-1-17", "Akreditifler", "Id", null, ["No", "Aciklama", "BankaId", "Tutar", "Tarih", "Vade", "BolumKodu"])
    ];

    /// <summary>An unknown kind is refused rather than mapped to a default screen.</summary>
    public static BankTrackingMode Mode(string kind) => Modes.SingleOrDefault(m => m.Kind == kind) ?? throw new ArgumentException("Banka takip türü geçersiz.");
}
