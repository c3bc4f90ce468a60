/*
 * Request and view-model classes for a personnel mobile service, plus a second namespace of daily
 * work and attendance records. They cover login, staff records, shifts, location tags, requests,
 * leave, entry and exit logs, and documents. Each class is a flat set of auto-properties on one
 * line with no logic, so any checks on these values happen in the code that fills or reads them.
 */
using System;

namespace Allevik.Platform.Application.PersonnelMobile
{
    public class LoginRequest { public string? TcvkNo { get; set; } public string? SmsKodu { get; set; } }
    /// <summary>
    /// TokenExp and UserId are value types, so a response built without them still reports
    /// DateTime.MinValue and 0.
    /// </summary>
    public class LoginResponse { public string? Token { get; set; } public DateTime TokenExp { get; set; } public bool IsAdmin { get; set; } public int UserId { get; set; } public string? Username { get; set; } }
    /// <summary>
    /// Mixes nullable and plain flags: Aktif and Admin are bool? and can be unknown, while Ayrildi
    /// and MobilAdminKullanici default to false; SonGirisTarihi and SonCikisTarihi likewise default
    /// to DateTime.MinValue.
    /// </summary>
    public class PersonelViewModel { public int Id { get; set; } public string? Adi { get; set; } public string? DepartmanKodu { get; set; } public int? VardiyaId { get; set; } public bool? Aktif { get; set; } public string? CepTelNo { get; set; } public decimal Maasi { get; set; } public bool Ayrildi { get; set; } public string? TckNo { get; set; } public string? Kodu { get; set; } public string? Cinsiyet { get; set; } public int YillikIzinGunSayisi { get; set; } public DateTime SonGirisTarihi { get; set; } public DateTime SonCikisTarihi { get; set; } public string? AktiflikDurumu { get; set; } public DateTime? AyrilmaTarihi { get; set; } public DateTime? DogumTarihi { get; set; } public DateTime? SigortaBaslangicTarihi { get; set; } public DateTime? IseBaslangicTarihi { get; set; } public bool? Admin { get; set; } public bool MobilAdminKullanici { get; set; } }
    /// <summary>
    /// Every member is nullable, so a field left null can be told apart from one set to false, zero
    /// or an empty string.
    /// </summary>
    public class CreateOrUpdatePersonelRequest { public string? Kodu { get; set; } public string? TckNo { get; set; } public string? SirketKodu { get; set; } public string? DepartmanKodu { get; set; } public string? Adi { get; set; } public string? Cinsiyet { get; set; } public DateTime? DogumTarihi { get; set; } public DateTime? IseBaslangicTarihi { get; set; } public DateTime? SigortaBaslangicTarihi { get; set; } public DateTime? AyrilmaTarihi { get; set; } public bool? Ayrildi { get; set; } public decimal? Maasi { get; set; } public string? CepTelNo { get; set; } public bool? Aktif { get; set; } public bool? Admin { get; set; } public int? YillikIzinGunSayisi { get; set; } public int? VardiyaId { get; set; } }
    public class PersonelVardiyaViewModel { public int Id { get; set; } public string? Aciklama { get; set; } public string? BaslangicSaat { get; set; } public string? BitisSaat { get; set; } }
    /// <summary>
    /// Unlike PersonelVardiyaViewModel it carries Tcvkno, and shift times stay strings, so the type
    /// does not check their format.
    /// </summary>
    public class CreateOrUpdatePersonelVardiyaRequest { public int Id { get; set; } public string? Aciklama { get; set; } public string? BaslangicSaat { get; set; } public string? BitisSaat { get; set; } public string? Tcvkno { get; set; } }
    /// <summary>
    /// Coordinates are kept as strings, not numbers, and GirisCikisTuru comes both as an int and as
    /// a text form in GirisCikisTuruSozel.
    /// </summary>
    public class KonumEtiketleriViewModel { public int Id { get; set; } public string? Kodu { get; set; } public string? KonumLat { get; set; } public string? KonumLan { get; set; } public int GirisCikisTuru { get; set; } public string? GirisCikisTuruSozel { get; set; } public string? YerGrubu { get; set; } }
    /// <summary>
    /// PersonelAdi is typed object, so its contents are whatever was assigned; BeklemeSuresi is an
    /// int? with no unit given here.
    /// </summary>
    public class PersonelTalepViewModel { public int Id { get; set; } public DateTime Tarih { get; set; } public int? PersonelId { get; set; } public string? Eposta { get; set; } public string? Konu { get; set; } public string? Detay { get; set; } public bool Cevaplandi { get; set; } public string? Cevaplayan { get; set; } public DateTime? CevaplamaZamani { get; set; } public object? PersonelAdi { get; set; } public int? BeklemeSuresi { get; set; } public string? CevapAciklama { get; set; } }
    public class PersonelIzinTalepleriViewModel { public int Id { get; set; } public int? PersonelId { get; set; } public DateTime IzınBitis { get; set; } public DateTime IzınBaslangic { get; set; } public DateTime TalepTarihi { get; set; } public string? Aciklama { get; set; } public bool? IzınGerceklesti { get; set; } public string? IzinDurumu { get; set; } public string? IslemYapan { get; set; } public DateTime? IslemTarihi { get; set; } public string? PersonelAdi { get; set; } public decimal? ToplamGun { get; set; } public string? IzınTuru { get; set; } public string? OnayAciklama { get; set; } }
    /// <summary>
    /// Carries the raw tag and staff ids alongside the names and codes of both, so a reader of one
    /// record needs no second lookup.
    /// </summary>
    public class PersonelGirisCikisKayitlariViewModel { public int Id { get; set; } public DateTime? Tarih { get; set; } public string? KonumLat { get; set; } public string? KonumLan { get; set; } public int? PersonelId { get; set; } public int? KonumEtiketId { get; set; } public int? GirisCikisTuru { get; set; } public string? KonumEtiketiYerGrubu { get; set; } public string? KonumEtiketiKodu { get; set; } public string? PersonelAdi { get; set; } public string? PersonelKodu { get; set; } public string? GirisCikisTuruYazi { get; set; } public string? DeviceData { get; set; } }
    /// <summary>
    /// Non-nullable ids, dates and ToplamGun default to 0 and DateTime.MinValue when absent;
    /// RaporluIzin and YillikIzin are separate flags next to the IzinTuru string, with nothing here
    /// tying them together.
    /// </summary>
    public class CreateOrUpdatePersonelIzinTalebiRequest { public int Id { get; set; } public int PersonelId { get; set; } public DateTime IzinBaslangic { get; set; } public DateTime IzinBitis { get; set; } public DateTime TalepTarihi { get; set; } public string? IzinTuru { get; set; } public string? IzinDurumu { get; set; } public string? Aciklama { get; set; } public decimal ToplamGun { get; set; } public bool RaporluIzin { get; set; } public bool YillikIzin { get; set; } }
    /// <summary>
    /// Document content travels inline as a Base64 string in BelgeBase64, together with file name,
    /// type and extension, so one object holds the whole file.
    /// </summary>
    public class PersonelDokumanViewModel { public int Id { get; set; } public int PersonelId { get; set; } public string? Aciklama { get; set; } public int BelgeTuru { get; set; } public string? BelgeTuruYazi { get; set; } public string? BelgeBase64 { get; set; } public string? DosyaAdi { get; set; } public string? DosyaTuru { get; set; } public string? Uzanti { get; set; } public string? YuklemeKonumu { get; set; } }
    /// <summary>
    /// Tcvkno is the one member initialised to an empty string instead of left null, so it is
    /// non-null after construction.
    /// </summary>
    public class CreateOrUpdatePersonelDokumaniRequest { public int Id { get; set; } public string? Aciklama { get; set; } public int BelgeTuru { get; set; } public string? BelgeBase64 { get; set; } public string? DosyaAdi { get; set; } public string? DosyaTuru { get; set; } public string? Uzanti { get; set; } public string? YuklemeKonumu { get; set; } public int PersonelId { get; set; } public string Tcvkno { get; set; } = ""; }
    public sealed class GirisCikisGuncelleRequest { public int Id { get; set; } public DateTime? Tarih { get; set; } public int? PersonelId { get; set; } public int? GirisCikisTuru { get; set; } }
}

namespace Allevik.Platform.Application.PersonnelDailyModel
{
    /// <summary>
    /// Header of a daily work entry; Durumu holds a status number and DurumYazi a text form of it,
    /// with nothing here keeping them in step.
    /// </summary>
    public sealed class PersonelCalismaMain { public int Id { get; set; } public string? Aciklama { get; set; } public DateTime? Tarih { get; set; } public int? VardiyaId { get; set; } public int? Durumu { get; set; } public string? DurumYazi { get; set; } public string? Onaylayan { get; set; } public bool? Onay { get; set; } public DateTime? OnayZamani { get; set; } public int? ProjeId { get; set; } }
    /// <summary>
    /// One staff member's line under a header, linked by MainId; entry and exit times are strings,
    /// while shortfall and overtime hours are decimal?.
    /// </summary>
    public sealed class PersonelCalisma { public int Id { get; set; } public int? PersonelId { get; set; } public DateTime? Tarih { get; set; } public int? VardiyaId { get; set; } public int? Depertman { get; set; } public string? DepertmanAdi { get; set; } public string? GorevAdi { get; set; } public int? MainId { get; set; } public int? GorevId { get; set; } public decimal? EksikCalismaSaat { get; set; } public decimal? FazlaCalismaSaat { get; set; } public string? Aciklama { get; set; } public string? GirisSaati { get; set; } public string? CikisSaati { get; set; } public int? ProjeId { get; set; } public bool? TamCalisma { get; set; } }
    public sealed class PersonelVardiya { public int Id { get; set; } public string? Aciklama { get; set; } public string? BaslangicSaat { get; set; } public string? BitisSaat { get; set; } public string? SirketKodu { get; set; } }
    /// <summary>
    /// Keeps entry and exit both as strings and as DateTime? values, and PuantajAktarildi as bool?,
    /// so it has three possible states.
    /// </summary>
    public sealed class PersonelDevamKontrolMerkezKayitlari { public int Id { get; set; } public string? SirketKodu { get; set; } public int? KonumId { get; set; } public DateTime? Tarih { get; set; } public string? GirisSaati { get; set; } public string? CikisSaati { get; set; } public DateTime? GirisSaatiDt { get; set; } public DateTime? CikisSaatiDt { get; set; } public int? PersonelId { get; set; } public int? MerkezId { get; set; } public bool? PuantajAktarildi { get; set; } public string? DeviceData { get; set; } }
}
