/*
 * Supplies the column list of an invoice report query as one SQL text constant. Each column comes
 * from the invoice row aliased b, from the account row aliased CAR, or from a correlated TOP(1)
 * subquery, most of them matched on the invoice's key and SirketKodu. Code values are turned into
 * labels with CASE expressions. The parameters @from, @end and @typeNames are echoed back as
 * filter columns, so every command using this text must bind all three.
 */
namespace Allevik.Platform.Server;

/// <summary>
/// Holds only the one constant. The text starts at the first column and ends at the last one with
/// no trailing comma, SELECT or FROM. A caller must therefore put SELECT before it and, after it, a
/// FROM clause that defines aliases b and CAR; columns are separated by a comma and CRLF. DurumKodu
/// and Durumu both read b.Durumu. DbsBaglantiBilgisi only tests whether any BankaDbsKayitlari row
/// has the invoice's BelgeId, and it yields one of two fixed labels.
/// </summary>
internal static class InvoiceReportProjection
{
    /// <summary>
    /// Lookups wrapped in COALESCE return N'' when no row matches, while unwrapped ones (Bolum,
    /// PlasiyerAdi, DovizTuruYazi, Sube, AmbarAdi, AmbarKodu) return NULL. DovizTuruYazi and the
    /// DBS check are not filtered by SirketKodu. DurumuYazi maps 0 and 1 to labels and anything
    /// else to N''. TurAdi maps types 1–4 and 6–9, so type 5 gives N''. Yazdirildi is 1 when
    /// YazdirlimaSayisi is above zero: 3 gives 1, while 0 or NULL gives 0. ResmiCariAdi uses
    /// CAR.Adi unless ResmiFaturaFarkli is 1 and ResmiFaturaCariId is positive; then an unmatched
    /// account yields NULL.
    /// </summary>
    internal const string Sql =
"b.[Aciklama] AS [Aciklama],\r\n" +
"b.[BelgeId] AS [BelgeId],\r\n" +
"b.[BelgeNo] AS [BelgeNo],\r\n" +
"b.[Brut] AS [Brut],\r\n" +
"b.[CariId] AS [CariId],\r\n" +
"(SELECT TOP(1) l.[Adi] FROM dbo.[Bolumler] l WHERE l.[BolumKodu]=b.[BolumKodu] AND l.SirketKodu=b.SirketKodu) AS [Bolum],\r\n" +
"(SELECT TOP(1) l.[Adi] FROM dbo.[Plasiyer] l WHERE l.[PlasiyerId]=b.[PlasiyerId] AND l.SirketKodu=b.SirketKodu) AS [PlasiyerAdi],\r\n" +
"CAR.[Kodu] AS [CariKodu],\r\n" +
"CAR.[Adi] AS [CariAdi],\r\n" +
"CAR.[Adi2] AS [CariAdi2],\r\n" +
"b.Durumu AS [DurumKodu],\r\n" +
"b.[Durumu] AS [Durumu],\r\n" +
"b.[EkKdv] AS [EkKdv],\r\n" +
"b.[GenelToplam] AS [GenelToplam],\r\n" +
"b.[Isk] AS [Isk],\r\n" +
"b.[Kdv] AS [Kdv],\r\n" +
"b.[Masraf] AS [Masraf],\r\n" +
"b.[Net] AS [Net],\r\n" +
"b.[No] AS [No],\r\n" +
"b.[Ozelkod] AS [Ozelkod],\r\n" +
"b.[Tarih] AS [Tarih],\r\n" +
"b.[Turu] AS [Turu],\r\n" +
"b.[SirketKodu] AS [SirketKodu],\r\n" +
"b.[BolumKodu] AS [BolumKodu],\r\n" +
"b.[GenelIsk1] AS [GenelIsk1],\r\n" +
"b.[GenelIskTutar1] AS [GenelIskTutar1],\r\n" +
"b.[Vade] AS [Vade],\r\n" +
"COALESCE((SELECT TOP(1) l.[Kodu] FROM dbo.[Personel] l WHERE l.[PersonelId]=b.[PersonelId] AND l.SirketKodu=b.SirketKodu),N'') AS [PersonelKodu],\r\n" +
"COALESCE((SELECT TOP(1) l.[Adi] FROM dbo.[Personel] l WHERE l.[PersonelId]=b.[PersonelId] AND l.SirketKodu=b.SirketKodu),N'') AS [PersonelAdi],\r\n" +
"COALESCE((SELECT TOP(1) l.[HesapKodu] FROM dbo.[BankaHesaplari] l WHERE l.[ID]=b.[BankaId] AND l.SirketKodu=b.SirketKodu),N'') AS [BankaKodu],\r\n" +
"COALESCE((SELECT TOP(1) l.[HesapAdi] FROM dbo.[BankaHesaplari] l WHERE l.[ID]=b.[BankaId] AND l.SirketKodu=b.SirketKodu),N'') AS [BankaAdi],\r\n" +
"(SELECT TOP(1) l.[MerkezBankasıKodu] FROM dbo.[Dovizturleri] l WHERE l.[DovizTuru]=b.[DovizTuru]) AS [DovizTuruYazi],\r\n" +
"b.[DovizKuru] AS [DovizKuru],\r\n" +
"b.[DovizTuru] AS [DovizTuru],\r\n" +
"b.[DovizGenelToplam] AS [DovizGenelToplam],\r\n" +
"b.[Banka] AS [Banka],\r\n" +
"b.[Personel] AS [Personel],\r\n" +
"CASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END AS [DurumuYazi],\r\n" +
"CASE b.Turu WHEN 1 THEN N'Alım Faturası' WHEN 2 THEN N'Müstahsil Alım Faturası' WHEN 3 THEN N'Toptan Satış İade Faturası' WHEN 4 THEN N'Alınan Hizmet Faturası' WHEN 6 THEN N'Alım İade Faturası' WHEN 7 THEN N'Perakende Satış Fişi' WHEN 8 THEN N'Toptan Satış Faturası' WHEN 9 THEN N'Verilen Hizmet Faturası' ELSE N'' END AS [TurAdi],\r\n" +
"(SELECT TOP(1) l.[Adi] FROM dbo.[CariSube] l WHERE l.[CariSubeId]=b.[CariSubeId] AND l.SirketKodu=b.SirketKodu) AS [Sube],\r\n" +
"b.[Efatura] AS [Efatura],\r\n" +
"b.[Earsivfatura] AS [Earsivfatura],\r\n" +
"b.[GibeGonderildi] AS [GibeGonderildi],\r\n" +
"b.[EfaturaDurumKodu] AS [EfaturaDurumKodu],\r\n" +
"b.[EfaturaDurumYazi] AS [EfaturaDurumYazi],\r\n" +
"b.[Muhasebelesti] AS [Muhasebelesti],\r\n" +
"b.[DisTicaret] AS [DisTicaret],\r\n" +
"b.[GizliBelge] AS [GizliBelge],\r\n" +
"CAST(CASE WHEN b.YazdirlimaSayisi>0 THEN 1 ELSE 0 END AS bit) AS [Yazdirildi],\r\n" +
"b.[YazdirlimaSayisi] AS [YazdirlimaSayisi],\r\n" +
"b.[YazdirmaZamani] AS [YazdirmaZamani],\r\n" +
"b.[OdemeNotu] AS [OdemeNotu],\r\n" +
"b.[OdemeIban] AS [OdemeIban],\r\n" +
"b.[TuccarPlasiyerFaturasi] AS [TuccarPlasiyerFaturasi],\r\n" +
"b.[OdemePlanlananTarih] AS [OdemePlanlananTarih],\r\n" +
"b.[OdemePlanlandi] AS [OdemePlanlandi],\r\n" +
"b.[DovizliNavlunTutari] AS [DovizliNavlunTutari],\r\n" +
"b.[DovizliSigortaTutari] AS [DovizliSigortaTutari],\r\n" +
"CAR.[VergiNo] AS [VergiNo],\r\n" +
"CAR.[VergiDaire] AS [VergiDaire],\r\n" +
"CAR.[TckNo] AS [TckNo],\r\n" +
"b.[Maliyet] AS [Maliyet],\r\n" +
"b.[KarZarar] AS [KarZarar],\r\n" +
"b.[IrsaliyeYerineGecer] AS [IrsaliyeYerineGecer],\r\n" +
"b.[TuccarPlasiyerFaturasiCariEtkisiz] AS [TuccarPlasiyerFaturasiCariEtkisiz],\r\n" +
"b.[YuvarlamaTutari] AS [YuvarlamaTutari],\r\n" +
"b.[TasiyiciAdi] AS [TasiyiciAdi],\r\n" +
"b.[TasiyiciPlaka] AS [TasiyiciPlaka],\r\n" +
"b.[SoforAdi] AS [SoforAdi],\r\n" +
"b.[KalemSayisi] AS [KalemSayisi],\r\n" +
"b.[PerakendeCariAdi] AS [PerakendeCariAdi],\r\n" +
"b.[PerakendeCariAdres] AS [PerakendeCariAdres],\r\n" +
"b.[PerakendeCariIl] AS [PerakendeCariIl],\r\n" +
"b.[PerakendeCariIlce] AS [PerakendeCariIlce],\r\n" +
"b.[PerakendeCariVergiDairesi] AS [PerakendeCariVergiDairesi],\r\n" +
"b.[PerakendeCariVknoTck] AS [PerakendeCariVknoTck],\r\n" +
"b.[PerakendeSahisAdi] AS [PerakendeSahisAdi],\r\n" +
"b.[PerakendeSahisSoyadi] AS [PerakendeSahisSoyadi],\r\n" +
"COALESCE((SELECT TOP(1) l.[No] FROM dbo.[YuklemeEmirleri] l WHERE l.[Id]=b.[YuklemeemirId] AND l.SirketKodu=b.SirketKodu),N'') AS [YuklemeEmriNo],\r\n" +
"COALESCE((SELECT TOP(1) l.[Aciklama] FROM dbo.[YuklemeEmirleri] l WHERE l.[Id]=b.[YuklemeemirId] AND l.SirketKodu=b.SirketKodu),N'') AS [YuklemeEmriAdi],\r\n" +
"b.[Arsivlendi] AS [Arsivlendi],\r\n" +
"b.[ArsivlenmeZamani] AS [ArsivlenmeZamani],\r\n" +
"b.[Arsivleyen] AS [Arsivleyen],\r\n" +
"b.[KontrolEden] AS [KontrolEden],\r\n" +
"b.[KontrolEdildi] AS [KontrolEdildi],\r\n" +
"b.[KontrolTarihi] AS [KontrolTarihi],\r\n" +
"b.[EbelgeTamamlandi] AS [EbelgeTamamlandi],\r\n" +
"b.[EBelgeDurumu] AS [EBelgeDurumu],\r\n" +
"b.[YetkiKodu] AS [YetkiKodu],\r\n" +
"CAR.[YetkiKodu] AS [CariYetkiKodu],\r\n" +
"CASE WHEN b.ResmiFaturaFarkli=1 AND b.ResmiFaturaCariId>0 THEN (SELECT TOP(1) l.[Adi] FROM dbo.[Cariler] l WHERE l.[CariId]=b.[ResmiFaturaCariId] AND l.SirketKodu=b.SirketKodu) ELSE CAR.Adi END AS [ResmiCariAdi],\r\n" +
"b.[YazdirmaAlani] AS [YazdirmaAlani],\r\n" +
"b.[SonYazdiranKullanici] AS [SonYazdiranKullanici],\r\n" +
"CASE WHEN (SELECT TOP(1) d.TanimId FROM dbo.BankaDbsKayitlari d WHERE d.BelgeId=b.BelgeId) IS NOT NULL THEN N'Dbs Bağlantısı Var' ELSE N'Dbs Kayıtlı Değil' END AS [DbsBaglantiBilgisi],\r\n" +
"(SELECT TOP(1) l.[Adi] FROM dbo.[MalzemeAmbarlari] l WHERE l.[ID]=b.[AmbarId] AND l.SirketKodu=b.SirketKodu) AS [AmbarAdi],\r\n" +
"(SELECT TOP(1) l.[AmbarKodu] FROM dbo.[MalzemeAmbarlari] l WHERE l.[ID]=b.[AmbarId] AND l.SirketKodu=b.SirketKodu) AS [AmbarKodu],\r\n" +
"@from AS [FiltreBilgisiBaslangicTarihi],\r\n" +
"@end AS [FiltreBilgisiBitisTarihi],\r\n" +
"@typeNames AS [FiltreBilgisiFaturaTurleri]";
}
