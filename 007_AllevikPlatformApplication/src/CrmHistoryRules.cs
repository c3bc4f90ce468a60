/*
 * Builds a combined, newest-first activity feed for customers and sales representatives from eight
 * sources: meetings, meeting actions, payment links, quotes, orders, documents, account movements
 * and opportunities. Each source is filtered by the same date window and optional customer and
 * representative filters, then trimmed to a per-source cap. Ids from each batch fill two shared
 * in-memory lookups for customer code, customer name and representative name, which are then used
 * to build uniform history rows. AkisGetir merges the rows and cuts them to an overall cap.
 * GunlukKumuleGetir groups that feed by day and by activity kind.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application
{
  /// <summary>
  /// Reads history through the CrmHistoryData context given at construction, and limits the quote,
  /// order, document and account-movement queries to one company code.
  /// </summary>
  public sealed class CrmHistoryRules
  {
    /// <summary>
    /// Data context shared by the whole instance; AkisGetir runs every query through it.
    /// </summary>
    private CrmHistoryData _erp;
    /// <summary>
    /// Compared with SirketKodu on Teklifler, Siparisler, Belgeler and CariHareketleri only; the
    /// other sources are not filtered by company.
    /// </summary>
    private string _company;

    public CrmHistoryRules(CrmHistoryData data, string company)
    {
      _erp = data;
      _company = company;
    }

    /// <summary>
    /// Queries each source in turn, newest first, capped at satirUstu rows each. After each fetch
    /// it fills the lookups only for ids not already cached and maps the rows. It then drops
    /// undated rows and returns the newest maksUst rows. ToplamKayit counts every fetched row
    /// before that cut, so Sinirlandi tells the caller the list was trimmed. Throws
    /// ArgumentNullException when parametreler is null.
    /// </summary>
    public CrmHistorySonuc AkisGetir(CrmHistorySorguParametreleri parametreler)
    {
      if (parametreler == null)
        throw new ArgumentNullException(nameof(parametreler));

      using (var erp = _erp)
      {
        // The window covers whole days: the start is taken at midnight and the end at the last
        // tick of the Bitis day, so the inclusive comparisons below keep everything dated on the
        // end day.
        var baslangic = parametreler.Baslangic.Date;
        var bitis = parametreler.Bitis.Date.AddDays(1).AddTicks(-1);
        // Clamps the overall cap to 50..2000: MaxKayit 200 stays 200, 10 becomes 50 and 5000
        // becomes 2000.
        var maksUst = Math.Max(50, Math.Min(parametreler.MaxKayit, 2000));
        // Per-source cap, an eighth of the overall cap plus 10, never below 30: 200 gives 35, 50
        // gives 16 raised to 30, and 2000 gives 260.
        var satirUstu = Math.Max(30, maksUst / 8 + 10);
        // Both lookups are shared by every source below, so an id resolved for one source is not
        // queried again for a later one.
        var cariLookup = new Dictionary<int, CariBilgi>();
        var plasiyerLookup = new Dictionary<int, string>();
        var satirlar = new List<CrmHistorySatiri>();

        // These local functions return an empty string, or the given default for the name, when
        // the id is null or was not loaded into the lookup.
        string cariKoduGetir(int? cariId)
        {
          return cariId.HasValue && cariLookup.ContainsKey(cariId.Value) ? cariLookup[cariId.Value].Kodu : "";
        }

        string cariAdiGetir(int? cariId, string varsayilan = "")
        {
          return cariId.HasValue && cariLookup.ContainsKey(cariId.Value) ? cariLookup[cariId.Value].Adi : (varsayilan ?? "");
        }

        string plasiyerAdiGetir(int? plasiyerId)
        {
          return plasiyerId.HasValue && plasiyerLookup.ContainsKey(plasiyerId.Value) ? plasiyerLookup[plasiyerId.Value] : "";
        }

        // Kumule turns off the customer filter even when CariId is set, so each source then shows
        // activity for all customers in the window.
        var qCrmGorusme = erp.CrmMusteriGorusme.Where(x => x.Tarih >= baslangic && x.Tarih <= bitis);
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qCrmGorusme = qCrmGorusme.Where(x => x.CariId == parametreler.CariId);
        // The representative filter is applied to meetings, quotes, orders, documents and account
        // movements only; actions, payment links and opportunities ignore PlasiyerId.
        if (parametreler.PlasiyerId.HasValue)
          qCrmGorusme = qCrmGorusme.Where(x => x.PlasiyerId == parametreler.PlasiyerId);
        // Ordering before Take makes the cap keep the newest rows of this source; the projection
        // limits the columns fetched.
        var crmGorusmeKayit = qCrmGorusme
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.Id,
            x.Tarih,
            x.CariId,
            x.CariKodu,
            x.CariAdi,
            x.PlasiyerId,
            x.Konu,
            x.Aciklamalar,
            x.SiparisTutari
          })
          .ToList();

        var crmGorusmePlasiyerIdler = crmGorusmeKayit
          .Where(x => x.PlasiyerId.HasValue)
          .Select(x => x.PlasiyerId.Value);
        // Only representative names are loaded here; meeting rows carry their own customer code
        // and name.
        PlasiyerBilgileriniHydrate(crmGorusmePlasiyerIdler, plasiyerLookup, erp);

        // The customer code and name stored on the meeting win; the lookup is only used when the
        // stored value is null. A null date becomes DateTime.MinValue, and such rows are removed
        // before the result is returned.
        satirlar.AddRange(crmGorusmeKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "CrmMusteriGorusme",
          CariKodu = x.CariKodu ?? cariKoduGetir(x.CariId),
          CariAdi = x.CariAdi ?? cariAdiGetir(x.CariId),
          Temsilci = plasiyerAdiGetir(x.PlasiyerId),
          BelgeNo = x.Id.ToString(),
          Aciklama = Kisalt(($"{x.Konu} {x.Aciklamalar}").Trim(), 250),
          Tutar = x.SiparisTutari
        }));

        // Meeting actions have no representative column, so their Temsilci is always empty.
        var qGorusmeAksiyon = erp.CrmGorusmeAksiyon.Where(x => x.Tarih >= baslangic && x.Tarih <= bitis);
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qGorusmeAksiyon = qGorusmeAksiyon.Where(x => x.CariId == parametreler.CariId);
        var gorusmeAksiyonKayit = qGorusmeAksiyon
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.Id,
            x.Tarih,
            x.CariId,
            x.AksiyonTipi,
            x.Aciklama
          })
          .ToList();

        var gorusmeAksiyonCariIdler = gorusmeAksiyonKayit
          .Where(x => x.CariId.HasValue)
          .Select(x => x.CariId.Value);
        CariBilgileriniHydrate(gorusmeAksiyonCariIdler, cariLookup, erp);
        satirlar.AddRange(gorusmeAksiyonKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "CrmGorusmeAksiyon",
          CariKodu = cariKoduGetir(x.CariId),
          CariAdi = cariAdiGetir(x.CariId),
          Temsilci = "",
          BelgeNo = x.Id.ToString(),
          Aciklama = Kisalt(($"{x.AksiyonTipi} {x.Aciklama}").Trim(), 250),
          Tutar = null
        }));

        // Soft-deleted payment links are excluded; a null Silindi is kept because the test is !=
        // true.
        var qOdemeLinkleri = erp.CrmOdemeLinkleri.Where(x => x.Silindi != true && x.Tarih >= baslangic && x.Tarih <= bitis);
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qOdemeLinkleri = qOdemeLinkleri.Where(x => x.OlusturulanCariId == parametreler.CariId);
        var odemeLinkleriKayit = qOdemeLinkleri
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.Id,
            x.Tarih,
            x.FirmaAdi,
            x.OlusturulanCariId,
            x.Aciklama,
            x.Tutar
          })
          .ToList();

        var crmSatirCariIdler = odemeLinkleriKayit
          .Where(x => x.OlusturulanCariId.HasValue)
          .Select(x => x.OlusturulanCariId.Value);
        CariBilgileriniHydrate(crmSatirCariIdler, cariLookup, erp);
        // The customer name comes from the lookup when it is not blank; otherwise it falls back to
        // the company name typed on the link.
        satirlar.AddRange(odemeLinkleriKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "CrmOdemeLinkleri",
          CariKodu = cariKoduGetir(x.OlusturulanCariId),
          CariAdi = !string.IsNullOrWhiteSpace(cariAdiGetir(x.OlusturulanCariId)) ? cariAdiGetir(x.OlusturulanCariId) : (x.FirmaAdi ?? ""),
          Temsilci = "",
          BelgeNo = x.Id.ToString(),
          Aciklama = Kisalt(x.Aciklama, 250),
          Tutar = x.Tutar
        }));

        // Quotes, orders and documents use their own number as BelgeNo and fall back to the
        // numeric id when No is null.
        var qTeklifler = erp.Teklifler.Where(x => x.SirketKodu == _company && x.Tarih >= baslangic && x.Tarih <= bitis);
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qTeklifler = qTeklifler.Where(x => x.CariId == parametreler.CariId);
        if (parametreler.PlasiyerId.HasValue)
          qTeklifler = qTeklifler.Where(x => x.PlasiyerId == parametreler.PlasiyerId);
        var teklifKayit = qTeklifler
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.TeklifId,
            x.Tarih,
            x.CariId,
            x.PlasiyerId,
            x.No,
            x.Aciklama,
            x.GenelToplam
          })
          .ToList();
        var teklifCariIdler = teklifKayit
          .Where(x => x.CariId.HasValue)
          .Select(x => x.CariId.Value);
        CariBilgileriniHydrate(teklifCariIdler, cariLookup, erp);
        var teklifPlasiyerIdler = teklifKayit
          .Where(x => x.PlasiyerId.HasValue)
          .Select(x => x.PlasiyerId.Value);
        PlasiyerBilgileriniHydrate(teklifPlasiyerIdler, plasiyerLookup, erp);
        satirlar.AddRange(teklifKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "Teklifler",
          CariKodu = cariKoduGetir(x.CariId),
          CariAdi = cariAdiGetir(x.CariId),
          Temsilci = plasiyerAdiGetir(x.PlasiyerId),
          BelgeNo = x.No ?? x.TeklifId.ToString(),
          Aciklama = Kisalt(x.Aciklama, 250),
          Tutar = x.GenelToplam
        }));

        var qSiparisler = erp.Siparisler.Where(x => x.SirketKodu == _company && x.Tarih >= baslangic && x.Tarih <= bitis);
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qSiparisler = qSiparisler.Where(x => x.CariId == parametreler.CariId);
        if (parametreler.PlasiyerId.HasValue)
          qSiparisler = qSiparisler.Where(x => x.PlasiyerId == parametreler.PlasiyerId);
        var siparisKayit = qSiparisler
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.SiparisId,
            x.Tarih,
            x.CariId,
            x.PlasiyerId,
            x.No,
            x.Aciklama,
            x.GenelToplam
          })
          .ToList();
        var siparisCariIdler = siparisKayit
          .Where(x => x.CariId.HasValue)
          .Select(x => x.CariId.Value);
        CariBilgileriniHydrate(siparisCariIdler, cariLookup, erp);
        var siparisPlasiyerIdler = siparisKayit
          .Where(x => x.PlasiyerId.HasValue)
          .Select(x => x.PlasiyerId.Value);
        PlasiyerBilgileriniHydrate(siparisPlasiyerIdler, plasiyerLookup, erp);
        satirlar.AddRange(siparisKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "Siparisler",
          CariKodu = cariKoduGetir(x.CariId),
          CariAdi = cariAdiGetir(x.CariId),
          Temsilci = plasiyerAdiGetir(x.PlasiyerId),
          BelgeNo = x.No ?? x.SiparisId.ToString(),
          Aciklama = Kisalt(x.Aciklama, 250),
          Tutar = x.GenelToplam
        }));

        // Documents carry both TemsilciId and PlasiyerId, and the representative filter matches
        // either one.
        var qBelgeler = erp.Belgeler.Where(x => x.SirketKodu == _company && x.Tarih >= baslangic && x.Tarih <= bitis);
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qBelgeler = qBelgeler.Where(x => x.CariId == parametreler.CariId);
        if (parametreler.PlasiyerId.HasValue)
          qBelgeler = qBelgeler.Where(x => x.TemsilciId == parametreler.PlasiyerId || x.PlasiyerId == parametreler.PlasiyerId);
        var belgeKayit = qBelgeler
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.BelgeId,
            x.Tarih,
            x.Turu,
            x.CariId,
            x.TemsilciId,
            x.PlasiyerId,
            x.No,
            x.Aciklama,
            x.GenelToplam
          })
          .ToList();
        var belgeCariIdler = belgeKayit
          .Where(x => x.CariId.HasValue)
          .Select(x => x.CariId.Value);
        CariBilgileriniHydrate(belgeCariIdler, cariLookup, erp);
        // Both representative columns are collected so that either one can be resolved when the
        // row is built.
        var belgePlasiyerIdler = belgeKayit
          .SelectMany(x => new int?[] { x.TemsilciId, x.PlasiyerId })
          .Where(id => id.HasValue)
          .Select(id => id.Value);
        PlasiyerBilgileriniHydrate(belgePlasiyerIdler, plasiyerLookup, erp);
        // TemsilciId takes priority over PlasiyerId even when its name is not in the lookup, in
        // which case Temsilci is empty. TurAdi is set here so the daily summary can split
        // documents by type.
        satirlar.AddRange(belgeKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "Belgeler",
          TurAdi = BelgeTurAdi(x.Turu),
          CariKodu = cariKoduGetir(x.CariId),
          CariAdi = cariAdiGetir(x.CariId),
          Temsilci = plasiyerAdiGetir(x.TemsilciId ?? x.PlasiyerId),
          BelgeNo = x.No ?? x.BelgeId.ToString(),
          Aciklama = Kisalt(x.Aciklama, 250),
          Tutar = x.GenelToplam
        }));

        // Rows whose HareketModul is 3 or 5 are excluded. A row with no module is kept explicitly,
        // because a plain inequality would drop null values in the query.
        var qCariHareketleri = erp.CariHareketleri.Where(x => x.SirketKodu == _company && x.Tarih >= baslangic && x.Tarih <= bitis
          && (!x.HareketModul.HasValue || (x.HareketModul != 3 && x.HareketModul != 5)));
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
          qCariHareketleri = qCariHareketleri.Where(x => x.CariId == parametreler.CariId);
        if (parametreler.PlasiyerId.HasValue)
          qCariHareketleri = qCariHareketleri.Where(x => x.PlasiyerId == parametreler.PlasiyerId);
        var cariHareketKayit = qCariHareketleri
          .OrderByDescending(x => x.Tarih)
          .Take(satirUstu)
          .Select(x => new
          {
            x.ID,
            x.Tarih,
            x.CariId,
            x.PlasiyerId,
            x.HareketModul,
            x.Turu,
            x.No,
            x.Aciklama,
            x.Tutar
          })
          .ToList();
        var cariHareketCariIdler = cariHareketKayit
          .Where(x => x.CariId.HasValue)
          .Select(x => x.CariId.Value);
        CariBilgileriniHydrate(cariHareketCariIdler, cariLookup, erp);
        var cariHareketPlasiyerIdler = cariHareketKayit
          .Where(x => x.PlasiyerId.HasValue)
          .Select(x => x.PlasiyerId.Value);
        PlasiyerBilgileriniHydrate(cariHareketPlasiyerIdler, plasiyerLookup, erp);
        // TurAdi is derived from both the module and the type so the daily summary can split
        // movements by kind.
        satirlar.AddRange(cariHareketKayit.Select(x => new CrmHistorySatiri
        {
          Tarih = x.Tarih ?? DateTime.MinValue,
          KaynakKodu = "CariHareketleri",
          TurAdi = CariHareketTurAdi(x.HareketModul, x.Turu),
          CariKodu = cariKoduGetir(x.CariId),
          CariAdi = cariAdiGetir(x.CariId),
          Temsilci = plasiyerAdiGetir(x.PlasiyerId),
          BelgeNo = x.No ?? x.ID.ToString(),
          Aciklama = Kisalt(x.Aciklama, 250),
          Tutar = x.Tutar
        }));

        // Opportunities are added only when a single customer is selected and Kumule is off. They
        // ignore the date window and representative filter, and at most 20 are read, with no
        // ordering.
        if (!parametreler.Kumule && parametreler.CariId.HasValue)
        {
          var firsatlar = erp.CrmFirsatlar
            .Where(x => x.CariHesapId == parametreler.CariId)
            .Take(20)
            .Select(x => new { x.Id, x.CariHesapId, x.FırsatKonusu, x.Detay, x.HedefCiro })
            .ToList();
          CariBilgileriniHydrate(firsatlar.Where(x => x.CariHesapId.HasValue).Select(x => x.CariHesapId.Value), cariLookup, erp);
          // Opportunities have no date of their own, so they are stamped with the window end. This
          // keeps them through the MinValue filter and sorts them at the top of the feed.
          satirlar.AddRange(firsatlar.Select(x => new CrmHistorySatiri
          {
            Tarih = bitis,
            KaynakKodu = "CrmFirsatlar",
            CariKodu = cariKoduGetir(x.CariHesapId),
            CariAdi = cariAdiGetir(x.CariHesapId),
            Temsilci = "",
            BelgeNo = x.Id.ToString(),
            Aciklama = Kisalt(($"{x.FırsatKonusu} {x.Detay}").Trim(), 250),
            Tutar = x.HedefCiro
          }));
        }

        // Counted before the undated rows are removed, so ToplamKayit can include rows that never
        // appear in Kayitlar.
        var toplamSatir = satirlar.Count;
        // The sort is stable, so rows with equal timestamps keep the source order in which they
        // were added.
        var sonuc = satirlar
          .Where(x => x.Tarih > DateTime.MinValue)
          .OrderByDescending(x => x.Tarih)
          .Take(maksUst)
          .ToList();

        // Sinirlandi is true when more rows were fetched than the overall cap allows.
        return new CrmHistorySonuc
        {
          Kayitlar = sonuc,
          ToplamKayit = toplamSatir,
          Sinirlandi = toplamSatir > maksUst
        };
      }
    }

    /// <summary>
    /// Runs the feed with MaxKayit raised to at least 1000, which gives an overall cap of
    /// 1000..2000 and a per-source cap of at least 135. It then groups the returned rows by
    /// calendar day, newest day first. Only rows that survived the feed's cap are summarised, and
    /// null amounts count as zero in both totals.
    /// </summary>
    public List<CrmGunlukOzetSatiri> GunlukKumuleGetir(CrmHistorySorguParametreleri parametreler)
    {
      // Gunluk kumule = günlük tabloya kaç tur hareket girişi var, nelerin olduğu ayrı ayrı.
      var eksiksizParametreler = new CrmHistorySorguParametreleri
      {
        CariId = parametreler.CariId,
        PlasiyerId = parametreler.PlasiyerId,
        Kumule = parametreler.Kumule,
        Baslangic = parametreler.Baslangic,
        Bitis = parametreler.Bitis,
        MaxKayit = Math.Max(parametreler.MaxKayit, 1000)
      };

      // A copy is passed so that the caller's MaxKayit is left unchanged.
      var akis = AkisGetir(eksiksizParametreler);

      // Within each day, rows are grouped by kind label and ordered by the source's fixed rank,
      // then alphabetically by label.
      return akis.Kayitlar
        .Where(x => x.Tarih > DateTime.MinValue)
        .GroupBy(x => x.Tarih.Date)
        .Select(g => new CrmGunlukOzetSatiri
        {
          Tarih = g.Key,
          KayitSayisi = g.Count(),
          ToplamTutar = g.Sum(x => x.Tutar ?? 0m),
          TurOzetleri = g
            .GroupBy(x => GunlukTurGrupAdi(x))
            .Select(tg => new CrmGunlukTurOzet
            {
              TurAdi = tg.Key,
              KaynakKodu = tg.First().KaynakKodu,
              Adet = tg.Count(),
              ToplamTutar = tg.Sum(x => x.Tutar ?? 0m)
            })
            .OrderBy(x => GunlukTurSira(x.KaynakKodu, x.TurAdi))
            .ThenBy(x => x.TurAdi)
            .ToList()
        })
        .OrderByDescending(x => x.Tarih)
        .ToList();
    }

    /// <summary>
    /// Gives every source a fixed label, except documents and account movements, which use their
    /// type name so that each type gets its own daily line. A blank type name falls back to a
    /// generic label.
    /// </summary>
    private static string GunlukTurGrupAdi(CrmHistorySatiri satir)
    {
      switch (satir.KaynakKodu)
      {
        case "CrmMusteriGorusme":
          return "Ziyaret";
        case "CrmGorusmeAksiyon":
          return "Aksiyon";
        case "CrmFirsatlar":
          return "Firsat";
        case "CrmOdemeLinkleri":
          return "Odeme Linki";
        case "Teklifler":
          return "Teklif";
        case "Siparisler":
          return "Siparis";
        case "Belgeler":
          return string.IsNullOrWhiteSpace(satir.TurAdi) ? "Belge" : satir.TurAdi;
        case "CariHareketleri":
          return string.IsNullOrWhiteSpace(satir.TurAdi) ? "Cari Hareket" : satir.TurAdi;
        default:
          // Unknown sources use the type name, then the source code, then a fixed text.
          return satir.TurAdi ?? satir.KaynakKodu ?? "Diger";
      }
    }

    /// <summary>
    /// Fixed display rank of each source in the daily breakdown; unknown sources sort last with 99.
    /// </summary>
    private static int GunlukTurSira(string kaynakKodu, string turAdi)
    {
      switch (kaynakKodu)
      {
        case "CrmMusteriGorusme": return 1;
        case "CrmGorusmeAksiyon": return 2;
        case "CrmFirsatlar": return 3;
        case "Teklifler": return 4;
        case "Siparisler": return 5;
        case "Belgeler": return 6;
        case "CrmOdemeLinkleri": return 7;
        case "CariHareketleri": return 8;
        default: return 99;
      }
    }

    /// <summary>
    /// Loads customer code and name for ids not already cached, skipping ids that are zero or
    /// negative and removing duplicates. Ids are queried in batches of 500, so 1200 new ids cost
    /// three queries of 500, 500 and 200.
    /// </summary>
    private void CariBilgileriniHydrate(IEnumerable<int> cariIdler, Dictionary<int, CariBilgi> lookup, CrmHistoryData erp)
    {
      var eksikIdler = cariIdler.Where(id => id > 0 && !lookup.ContainsKey(id)).Distinct().ToList();
      if (eksikIdler.Count == 0)
        return;

      // Each id is numbered by position, and integer division by 500 assigns it to its batch.
      foreach (var grup in eksikIdler.Select((id, i) => new { id, i }).GroupBy(x => x.i / 500))
      {
        var idler = grup.Select(x => x.id).ToList();
        var query = from c in erp.Cariler
                    where idler.Contains(c.CariId)
                    select new { c.CariId, c.Kodu, c.Adi };

        // Ids with no matching customer stay absent from the lookup, so the getters return empty
        // strings for them.
        foreach (var cari in query.ToList())
          lookup[cari.CariId] = new CariBilgi(cari.Kodu, cari.Adi);
      }
    }

    /// <summary>
    /// Same caching and filtering as the customer version, but all missing ids go in a single query
    /// without batching; a null name is stored as an empty string.
    /// </summary>
    private void PlasiyerBilgileriniHydrate(IEnumerable<int> plasiyerIdler, Dictionary<int, string> lookup, CrmHistoryData erp)
    {
      var eksikIdler = plasiyerIdler.Where(id => id > 0 && !lookup.ContainsKey(id)).Distinct().ToList();
      if (eksikIdler.Count == 0)
        return;

      var query = from p in erp.Plasiyer
                  where eksikIdler.Contains(p.PlasiyerId)
                  select new { p.PlasiyerId, p.Adi };

      foreach (var plasiyer in query.ToList())
        lookup[plasiyer.PlasiyerId] = plasiyer.Adi ?? "";
    }

    /// <summary>
    /// Types 1 through 10 are labelled by the invoice label function and every other value by the
    /// material-slip function. A null type or a blank label gives the fallback text.
    /// </summary>
    private static string BelgeTurAdi(short? turu)
    {
      if (!turu.HasValue)
        return "Belge";

      string ad;
      if (turu.Value >= 1 && turu.Value <= 10)
      {
        ad = ErpDocumentLabels.Fatura_Turu_SozelGetir(turu.Value);
        return string.IsNullOrWhiteSpace(ad) ? "Belge" : ad;
      }

      ad = ErpDocumentLabels.MalzemeFisi_Turu_SozelGetir(turu.Value);
      return string.IsNullOrWhiteSpace(ad) ? "Belge" : ad;
    }

    /// <summary>
    /// A null type gives the generic label before the module is checked. Modules 4 and 7 look up a
    /// type-specific label and fall back to a module label when it is blank; the other listed
    /// modules have fixed labels.
    /// </summary>
    private static string CariHareketTurAdi(short? hareketModul, short? turu)
    {
      if (!turu.HasValue)
        return "Cari Hareket";

      switch (hareketModul)
      {
        case 2:
          return "Cari Hesap Fisi";
        case 4:
        {
          var ad = ErpDocumentLabels.KasaFisi_Turu_SozelGetir(turu.Value);
          return string.IsNullOrWhiteSpace(ad) ? "Kasa Islemi" : ad;
        }
        case 6:
          return "Cek / Senet";
        case 7:
        {
          var ad = ErpDocumentLabels.BankaFisi_Turu_SozelGetir(turu.Value);
          return string.IsNullOrWhiteSpace(ad) ? "Banka Islemi" : ad;
        }
        case 8:
          return "Kredi Karti Islemi";
        default:
          return "Cari Hareket";
      }
    }

    /// <summary>
    /// Returns an empty string for null. Text longer than the limit is cut and gets three dots
    /// added, so a 300-character text with a limit of 250 becomes 253 characters.
    /// </summary>
    private static string Kisalt(string metin, int maxUzunluk)
    {
      if (string.IsNullOrEmpty(metin) || metin.Length <= maxUzunluk)
        return metin ?? "";
      return metin.Substring(0, maxUzunluk) + "...";
    }

    /// <summary>
    /// Filter set shared by both public methods.
    /// </summary>
    public class CrmHistorySorguParametreleri
    {
      public int? CariId { get; set; }
      public int? PlasiyerId { get; set; }
      /// <summary>
      /// When true, the customer filter is ignored and opportunities are left out.
      /// </summary>
      public bool Kumule { get; set; }
      public DateTime Baslangic { get; set; }
      public DateTime Bitis { get; set; }
      /// <summary>
      /// Defaults to 200 and is clamped to 50..2000 by AkisGetir.
      /// </summary>
      public int MaxKayit { get; set; } = 200;
    }

    /// <summary>
    /// One uniform feed row. KaynakKodu names the source table, and the daily summary relies on it
    /// for labels and ranks.
    /// </summary>
    public class CrmHistorySatiri
    {
      public DateTime Tarih { get; set; }
      public string KaynakKodu { get; set; }
      public string TurAdi { get; set; }
      public string CariKodu { get; set; }
      public string CariAdi { get; set; }
      public string Temsilci { get; set; }
      public string BelgeNo { get; set; }
      public string Aciklama { get; set; }
      /// <summary>
      /// System.Text.Json writes this amount as a JSON string rather than a number.
      /// </summary>
      [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
      public decimal? Tutar { get; set; }
    }

    /// <summary>
    /// Kayitlar holds the capped rows; ToplamKayit is the count of all fetched rows before undated
    /// rows were removed and the cap applied.
    /// </summary>
    public class CrmHistorySonuc
    {
      public List<CrmHistorySatiri> Kayitlar { get; set; }
      public int ToplamKayit { get; set; }
      public bool Sinirlandi { get; set; }
    }

    /// <summary>
    /// Count and total for one kind within a day. KaynakKodu is taken from the group's first row.
    /// </summary>
    public class CrmGunlukTurOzet
    {
      public string TurAdi { get; set; }
      public string KaynakKodu { get; set; }
      public int Adet { get; set; }
      [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
      public decimal ToplamTutar { get; set; }
    }

    /// <summary>
    /// One day in the daily summary. KayitSayisi and ToplamTutar cover every kind of that day, and
    /// TurOzetleri holds the per-kind breakdown.
    /// </summary>
    public class CrmGunlukOzetSatiri
    {
      public DateTime Tarih { get; set; }
      public int KayitSayisi { get; set; }
      [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
      public decimal ToplamTutar { get; set; }
      public List<CrmGunlukTurOzet> TurOzetleri { get; set; }
    }

    /// <summary>
    /// Cached customer code and name; nulls are stored as empty strings so the row builders never
    /// see null.
    /// </summary>
    private class CariBilgi
    {
      public string Kodu { get; }
      public string Adi { get; }

      public CariBilgi(string kodu, string adi)
      {
        Kodu = kodu ?? "";
        Adi = adi ?? "";
      }
    }
  }
}
