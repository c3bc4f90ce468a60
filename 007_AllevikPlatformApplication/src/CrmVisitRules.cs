/*
 * Builds two sales-rep reports from CrmVisitData for one company code: a merged timeline of
 * visits, quotes, orders, CRM meetings, collections and invoices, and a list of route customers
 * that had no visit in a date range. Each report method loads the company's reps and customers
 * into in-memory lookup dictionaries keyed by id and by code. It then walks each source with
 * inclusive date bounds and asks TemsilciUygun whether the row belongs to the selected rep and, in
 * route mode, to a route customer. Both methods wrap their work in using (_data), so the data
 * object is disposed when the first call returns and an instance serves one report call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application
{
    /// <summary>
    /// CRM ziyaret rapor kuralları.
    /// </summary>
    public sealed class CrmVisitRules
    {
        /// <summary>
        /// Data source shared by both report methods; whichever method runs first disposes it at
        /// the end of its using block.
        /// </summary>
        private readonly CrmVisitData _data;
        /// <summary>
        /// Company code compared with SirketKodu or FIRMNR to scope reps, customers, route entries
        /// and most row sources.
        /// </summary>
        private readonly string _company;

        public CrmVisitRules(CrmVisitData data, string company)
        {
            _data = data;
            _company = company;
        }

        /// <summary>
        /// One timeline row. Tur names the source, Tutar holds the headline amount, and only the
        /// type-specific amount columns that the source fills are set, while the others stay 0.
        /// </summary>
        public class CrmZiyaretRaporSatir
        {
            public DateTime TarihSaat { get; set; }
            public string Tur { get; set; }
            public string TemsilciAdi { get; set; }
            public string CariKodu { get; set; }
            public string CariAdi { get; set; }
            /// <summary>
            /// WriteAsString makes System.Text.Json write this decimal as a JSON string instead of
            /// a number; every amount property below carries the same attribute.
            /// </summary>
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal Tutar { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal SiparisTutari { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal TahsilatTutari { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal FaturaTutari { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal KaydedilenTahsilatTutari { get; set; }
            [JsonNumberHandling(JsonNumberHandling.WriteAsString)]
            public decimal TeklifTutari { get; set; }
            public string Aciklama { get; set; }
        }

        /// <summary>
        /// Cari movement type codes reported as collections; a movement also needs a positive
        /// Alacak to be included.
        /// </summary>
        static readonly short[] TahsilatTurleri = { 1, 2, 5, 61, 65 };
        /// <summary>
        /// Document type codes reported as invoices, together with a Durumu of null or 0.
        /// </summary>
        static readonly short[] FaturaTurleri = { 6, 7, 8, 9 };

        /// <summary>
        /// Ziyaret/teklif/sipariş/CRM görüşme/tahsilat/fatura satırlarını tek zaman çizelgesinde
        /// birleştirir. rutModu=true ise rut dışındaki cariler dahil edilmez.
        /// </summary>
        public List<CrmZiyaretRaporSatir> RaporSatirlariniGetir(
            DateTime baslangic, DateTime bitis, int secilenTemsilciId, bool rutModu)
        {
            var satirlar = new List<CrmZiyaretRaporSatir>();

            using (_data)
            {
                // Reps and customers are materialised once, so the per-row lookups below run in
                // memory.
                var plasiyerler = _data.Plasiyer.Where(p => p.SirketKodu == _company).ToList();
                var cariler = _data.Cariler.Where(c => c.SirketKodu == _company).ToList();
                // Grouping before ToDictionary keeps the first customer for each code, so
                // duplicate codes don't throw; null codes are dropped because dictionary keys
                // can't be null.
                var cariByKod = cariler.Where(c => c.Kodu != null)
                    .GroupBy(c => c.Kodu).ToDictionary(g => g.Key, g => g.First());
                // This map isn't grouped, so CariId must be unique within the company or
                // ToDictionary throws.
                var cariById = cariler.ToDictionary(c => c.CariId, c => c);
                var plasiyerById = plasiyerler.ToDictionary(p => p.PlasiyerId, p => p);
                var plasiyerByKod = plasiyerler.Where(p => p.Kodu != null)
                    .GroupBy(p => p.Kodu).ToDictionary(g => g.Key, g => g.First());

                // Stays null when route mode is off or the selected id is negative; the
                // TemsilciUygun branches that check for null then apply no route restriction.
                HashSet<string> rutCariKodlari = null;
                if (rutModu && secilenTemsilciId > 0)
                {
                    // An id missing from the map yields an empty code, so only route entries whose
                    // STKOD is empty would be collected.
                    var stkod = plasiyerById.ContainsKey(secilenTemsilciId)
                        ? plasiyerById[secilenTemsilciId].Kodu : "";
                    rutCariKodlari = new HashSet<string>(
                        _data.ST_TABLO_RUT.Where(r => r.FIRMNR == _company && r.STKOD == stkod && r.CARIKOD != null)
                            .Select(r => r.CARIKOD).Distinct().ToList());
                }
                else if (rutModu && secilenTemsilciId == 0)
                {
                    // With no rep selected, the route set is the union of every rep's route
                    // customers in the company.
                    rutCariKodlari = new HashSet<string>(
                        _data.ST_TABLO_RUT.Where(r => r.FIRMNR == _company && r.CARIKOD != null)
                            .Select(r => r.CARIKOD).Distinct().ToList());
                }

                // Ziyaretler
                foreach (var z in _data.ST_TABLO_ZIYARET.Where(z => z.ZIYARETZAMAN >= baslangic && z.ZIYARETZAMAN <= bitis).ToList())
                {
                    var stkod = z.STKOD;
                    // Visits carry the rep code directly, so STKOD is passed and the rep id is
                    // null.
                    if (!TemsilciUygun(stkod, null, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod, cariByKod, rutCariKodlari, z.CARIKOD))
                        continue;
                    CrmHistoryCustomer cari = null;
                    // When the code isn't a known customer, CariAdi falls back to
                    // YENIMUSTERIUNVANI and then to an empty string.
                    if (z.CARIKOD != null && cariByKod.ContainsKey(z.CARIKOD))
                        cari = cariByKod[z.CARIKOD];
                    var siparisTut = z.SIPARISTUTARI ?? 0m;
                    var tahsilatTut = z.TAHSILATTUTARI ?? 0m;
                    // Tutar is the larger of the two amounts; for example, an order of 1200 and a
                    // collection of 500 give a Tutar of 1200, while each column keeps its own
                    // value.
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = z.ZIYARETZAMAN ?? baslangic,
                        Tur = "Ziyaret",
                        TemsilciAdi = PlasiyerAdiGetir(z.STKOD, plasiyerByKod),
                        CariKodu = z.CARIKOD,
                        CariAdi = cari != null ? cari.Adi : z.YENIMUSTERIUNVANI ?? "",
                        Tutar = Math.Max(siparisTut, tahsilatTut),
                        SiparisTutari = siparisTut,
                        TahsilatTutari = tahsilatTut,
                        Aciklama = z.ACIKLAMA
                    });
                }

                // Teklifler (Turu==2)
                foreach (var t in _data.Teklifler.Where(t => t.SirketKodu == _company && t.Turu == 2 && (t.Durumu == null || t.Durumu == 0) &&
                        t.Tarih >= baslangic && t.Tarih <= bitis).ToList())
                {
                    // Sources linked by CariId pass the resolved customer's code to the route
                    // check, or null when the id is unknown; with no rep selected, a null code
                    // passes route mode.
                    CrmHistoryCustomer cari = t.CariId.HasValue && cariById.ContainsKey(t.CariId.Value)
                        ? cariById[t.CariId.Value] : null;
                    if (!TemsilciUygun(null, t.PlasiyerId, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod,
                        cariByKod, rutCariKodlari, cari?.Kodu) ) continue;
                    // A missing GenelToplam counts as 0 for both Tutar and TeklifTutari.
                    var tut = t.GenelToplam ?? 0m;
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = t.Tarih ?? baslangic,
                        Tur = "Teklif",
                        TemsilciAdi = t.PlasiyerId.HasValue && plasiyerById.ContainsKey(t.PlasiyerId.Value)
                            ? plasiyerById[t.PlasiyerId.Value].Adi : "",
                        CariKodu = cari != null ? cari.Kodu : "",
                        CariAdi = cari != null ? cari.Adi : "",
                        Tutar = tut,
                        TeklifTutari = tut,
                        Aciklama = t.Aciklama
                    });
                }

                // Siparişler (Turu==2)
                foreach (var s in _data.Siparisler.Where(s => s.SirketKodu == _company && s.Turu == 2 && (s.Durumu == null || s.Durumu == 0) &&
                        s.Tarih >= baslangic && s.Tarih <= bitis).ToList())
                {
                    CrmHistoryCustomer cari = s.CariId.HasValue && cariById.ContainsKey(s.CariId.Value)
                        ? cariById[s.CariId.Value] : null;
                    // Same rep and route test as quotes; the amount goes to SiparisTutari rather
                    // than TeklifTutari.
                    if (!TemsilciUygun(null, s.PlasiyerId, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod,
                        cariByKod, rutCariKodlari, cari?.Kodu)) continue;
                    var tut = s.GenelToplam ?? 0m;
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = s.Tarih ?? baslangic,
                        Tur = "Sipariş",
                        TemsilciAdi = s.PlasiyerId.HasValue && plasiyerById.ContainsKey(s.PlasiyerId.Value)
                            ? plasiyerById[s.PlasiyerId.Value].Adi : "",
                        CariKodu = cari != null ? cari.Kodu : "",
                        CariAdi = cari != null ? cari.Adi : "",
                        Tutar = tut,
                        SiparisTutari = tut,
                        Aciklama = s.Aciklama
                    });
                }

                // CRM müşteri görüşmeleri - GorusZamani (yoksa Tarih) aralıkta.
                foreach (var g in _data.CrmMusteriGorusme.Where(g => (g.GorusZamani >= baslangic && g.GorusZamani <= bitis)
                        || (g.GorusZamani == null && g.Tarih >= baslangic && g.Tarih <= bitis)).ToList())
                {
                    CrmHistoryCustomer cari = g.CariId.HasValue && cariById.ContainsKey(g.CariId.Value) ? cariById[g.CariId.Value] : null;
                    // If CariId doesn't resolve, the meeting's own CariKodu is used for the check,
                    // and the name columns fall back to the values stored on the meeting.
                    if (!TemsilciUygun(null, g.PlasiyerId, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod, cariByKod, rutCariKodlari, cari != null ? cari.Kodu : g.CariKodu))
                        continue;
                    // TemsilciAdi falls back to the free-text GorusmeYapan when PlasiyerId is
                    // missing or unknown, and Tutar uses the same larger-of rule as visits, with
                    // OdemeTutari as the collection amount.
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = g.GorusZamani ?? g.Tarih ?? baslangic,
                        Tur = "Crm Görüşme",
                        TemsilciAdi = g.PlasiyerId.HasValue && plasiyerById.ContainsKey(g.PlasiyerId.Value) ? plasiyerById[g.PlasiyerId.Value].Adi : g.GorusmeYapan,
                        CariKodu = cari != null ? cari.Kodu : g.CariKodu,
                        CariAdi = cari != null ? cari.Adi : g.CariAdi,
                        Tutar = Math.Max(g.SiparisTutari ?? 0m, g.OdemeTutari ?? 0m),
                        SiparisTutari = g.SiparisTutari ?? 0m,
                        TahsilatTutari = g.OdemeTutari ?? 0m,
                        Aciklama = g.Konu
                    });
                }

                // Cari hareketleri - tahsilat
                foreach (var h in _data.CariHareketleri.Where(h => h.SirketKodu == _company && h.Tarih >= baslangic && h.Tarih <= bitis &&
                        h.Turu != null && TahsilatTurleri.Contains(h.Turu.Value) && (h.Alacak ?? 0m) > 0m).ToList())
                {
                    CrmHistoryCustomer cari = h.CariId.HasValue && cariById.ContainsKey(h.CariId.Value) ? cariById[h.CariId.Value] : null;
                    if (!TemsilciUygun(null, h.PlasiyerId, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod, cariByKod, rutCariKodlari, cari?.Kodu)) continue;
                    // The filter admits only positive Alacak values, so the amount reported here
                    // is that credit.
                    var tut = h.Alacak ?? h.Tutar ?? 0m;
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = h.Tarih ?? baslangic,
                        Tur = "Tahsilat",
                        TemsilciAdi = h.PlasiyerId.HasValue && plasiyerById.ContainsKey(h.PlasiyerId.Value) ? plasiyerById[h.PlasiyerId.Value].Adi : "",
                        CariKodu = cari != null ? cari.Kodu : "",
                        CariAdi = cari != null ? cari.Adi : h.SerbestCariAdi,
                        Tutar = tut,
                        TahsilatTutari = tut,
                        Aciklama = h.Aciklama
                    });
                }

                // Kaydedilen tahsilat fişleri - Durumu boş ya da 1, TARIH veya MOBILKAYITZAMAN aralıkta.
                foreach (var g in _data.ST_TABLO_TAHSILATFIS.Where(t =>
                    (t.DURUMU == null || t.DURUMU == 1)
                    && ((t.TARIH >= baslangic && t.TARIH <= bitis) || (t.MOBILKAYITZAMAN >= baslangic && t.MOBILKAYITZAMAN <= bitis))).ToList())
                {
                    // Receipts link to customers by code, and the customer's own PlasiyerId stands
                    // in for the rep id, because the receipt carries only STKOD.
                    CrmHistoryCustomer cari = g.CARIKOD != null && cariByKod.ContainsKey(g.CARIKOD) ? cariByKod[g.CARIKOD] : null;
                    if (!TemsilciUygun(g.STKOD, cari?.PlasiyerId, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod, cariByKod, rutCariKodlari, g.CARIKOD))
                        continue;
                    // The total goes to KaydedilenTahsilatTutari, kept apart from the
                    // TahsilatTutari that ledger collections fill.
                    var tut = g.TOPLAM ?? 0m;
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = g.MOBILKAYITZAMAN ?? g.TARIH ?? baslangic,
                        Tur = "Tahsilat",
                        TemsilciAdi = PlasiyerAdiGetir(g.STKOD, plasiyerByKod),
                        CariKodu = g.CARIKOD,
                        CariAdi = cari != null ? cari.Adi : "",
                        Tutar = tut,
                        KaydedilenTahsilatTutari = tut,
                        Aciklama = g.ACIKLAMA
                    });
                }

                // Faturalar (FaturaTurleri, Durumu boş ya da 0)
                foreach (var fat in _data.Belgeler.Where(b => b.SirketKodu == _company
                        && (b.Durumu == null || b.Durumu == 0)
                        && b.Turu != null && FaturaTurleri.Contains(b.Turu.Value)
                        && b.Tarih >= baslangic && b.Tarih <= bitis)
                    .ToList())
                {
                    CrmHistoryCustomer cari = fat.CariId.HasValue && cariById.ContainsKey(fat.CariId.Value) ? cariById[fat.CariId.Value] : null;
                    if (!TemsilciUygun(null, fat.PlasiyerId, secilenTemsilciId, rutModu, plasiyerById, plasiyerByKod, cariByKod, rutCariKodlari, cari?.Kodu))
                        continue;
                    // Invoices report GenelToplam, with null counting as 0, in both Tutar and
                    // FaturaTutari.
                    var tut = fat.GenelToplam ?? 0m;
                    satirlar.Add(new CrmZiyaretRaporSatir
                    {
                        TarihSaat = fat.Tarih ?? baslangic,
                        Tur = "Fatura",
                        TemsilciAdi = fat.PlasiyerId.HasValue && plasiyerById.ContainsKey(fat.PlasiyerId.Value) ? plasiyerById[fat.PlasiyerId.Value].Adi : "",
                        CariKodu = cari != null ? cari.Kodu : "",
                        CariAdi = cari != null ? cari.Adi : "",
                        Tutar = tut,
                        FaturaTutari = tut,
                        Aciklama = fat.Aciklama
                    });
                }
            }

            // Rows come back grouped by source in the order above, not sorted by time.
            return satirlar;
        }

        /// <summary>
        /// Decides whether a row belongs in the report, given the row's rep code, its rep id and
        /// its customer code, together with the selected rep and the route set.
        /// </summary>
        private static bool TemsilciUygun(string stkod, int? plasiyerId, int secilenTemsilciId, bool rutModu,
            Dictionary<int, CrmHistorySalesperson> plasiyerIdMap, Dictionary<string, CrmHistorySalesperson> plasiyerKodMap,
            Dictionary<string, CrmHistoryCustomer> cariKodMap, HashSet<string> rutCariKodlari, string cariKodu)
        {
            // No rep selected: every row passes outside route mode, and in route mode a row passes
            // if its customer code is empty or appears in the route set.
            if (secilenTemsilciId == 0)
                return !rutModu || rutCariKodlari == null || string.IsNullOrEmpty(cariKodu) || rutCariKodlari.Contains(cariKodu);

            if (rutModu)
            {
                // In route mode the checks run in strict order: rep code, then route membership,
                // then rep id. A visit with STKOD "A" is dropped for a selected rep whose code is
                // "B", even if its customer is on B's route.
                if (!string.IsNullOrEmpty(stkod) && plasiyerIdMap.ContainsKey(secilenTemsilciId))
                    return stkod == plasiyerIdMap[secilenTemsilciId].Kodu;
                if (!string.IsNullOrEmpty(cariKodu) && rutCariKodlari != null)
                    return rutCariKodlari.Contains(cariKodu);
                if (plasiyerId.HasValue)
                    return plasiyerId.Value == secilenTemsilciId;
                // Rows with no rep code, no usable customer code and no rep id are kept in route
                // mode.
                return true;
            }
            else
            {
                // Outside route mode any single link is enough: the same rep code, the same rep
                // id, or a customer whose PlasiyerId is the selected rep.
                if (!string.IsNullOrEmpty(stkod) && plasiyerIdMap.ContainsKey(secilenTemsilciId) && stkod == plasiyerIdMap[secilenTemsilciId].Kodu)
                    return true;
                if (plasiyerId.HasValue && plasiyerId.Value == secilenTemsilciId)
                    return true;
                if (!string.IsNullOrEmpty(cariKodu) && cariKodMap.ContainsKey(cariKodu) && cariKodMap[cariKodu].PlasiyerId == secilenTemsilciId)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string for no code, the rep's name when the code is known, and
        /// otherwise the raw code itself.
        /// </summary>
        private static string PlasiyerAdiGetir(string stkod, Dictionary<string, CrmHistorySalesperson> plasiyerKodMap)
        {
            if (string.IsNullOrEmpty(stkod)) return "";
            return plasiyerKodMap.ContainsKey(stkod) ? plasiyerKodMap[stkod].Adi : stkod;
        }

        /// <summary>
        /// Verilen aralıkta ziyaret edilmeyen rut carisine ait satır.
        /// </summary>
        public class RutZiyaretEdilmeyenSatir
        {
            public string TemsilciKodu { get; set; }
            public string TemsilciAdi { get; set; }
            public string CariKodu { get; set; }
            public string CariAdi { get; set; }
            public string RutGunu { get; set; }
            public string Adres { get; set; }
            public string Ilce { get; set; }
            public string Il { get; set; }
        }

        /// <summary>
        /// Lists route entries (rep code and customer code) whose customer had no visit in the
        /// range, optionally limited to one rep's route.
        /// </summary>
        public List<RutZiyaretEdilmeyenSatir> ZiyaretEdilmeyenleriGetir(DateTime baslangic, DateTime bitis, int secilenTemsilciId)
        {
            var sonuc = new List<RutZiyaretEdilmeyenSatir>();
            using (_data)
            {
                var plasiyerler = _data.Plasiyer.Where(p => p.SirketKodu == _company).ToList();
                var plasiyerByKod = plasiyerler.Where(p => p.Kodu != null).GroupBy(p => p.Kodu).ToDictionary(g => g.Key, g => g.First());

                // Route entries need both a customer code and a rep code to be considered.
                var rutQuery = _data.ST_TABLO_RUT.Where(r => r.FIRMNR == _company && r.CARIKOD != null && r.STKOD != null);
                if (secilenTemsilciId > 0)
                {
                    var stkod = plasiyerler.Where(p => p.PlasiyerId == secilenTemsilciId).Select(p => p.Kodu).FirstOrDefault();
                    // A selected rep that is unknown or has no code gives an empty list; returning
                    // inside the using block still disposes _data.
                    if (string.IsNullOrEmpty(stkod)) return sonuc;
                    rutQuery = rutQuery.Where(r => r.STKOD == stkod);
                }
                var rutlar = rutQuery.ToList();

                // Visits by any rep count, so a customer visited once in the range drops out of
                // every rep's list.
                var ziyaretCariKodlari = new HashSet<string>(
                    _data.ST_TABLO_ZIYARET.Where(z => z.ZIYARETZAMAN >= baslangic && z.ZIYARETZAMAN <= bitis && z.CARIKOD != null)
                        .Select(z => z.CARIKOD).Distinct().ToList());

                // Şirketin carileri, koda göre.
                var carilerByKod = _data.Cariler.Where(c => c.SirketKodu == _company && c.Kodu != null)
                    .GroupBy(c => c.Kodu).ToDictionary(g => g.Key, g => g.First());

                // Deduplicating by the rep and customer pair keeps the first entry, whose GUNNO
                // supplies RutGunu, so a customer routed on several days for one rep appears once.
                foreach (var r in rutlar.GroupBy(r => new { r.STKOD, r.CARIKOD }).Select(g => g.First()))
                {
                    if (ziyaretCariKodlari.Contains(r.CARIKOD)) continue;
                    var cari = carilerByKod.ContainsKey(r.CARIKOD) ? carilerByKod[r.CARIKOD] : null;
                    // Only customers explicitly marked inactive are skipped; codes missing from
                    // the customer list still appear, with empty name and address.
                    if (cari != null && cari.Aktif == false) continue;
                    var plasiyer = plasiyerByKod.ContainsKey(r.STKOD) ? plasiyerByKod[r.STKOD] : null;
                    sonuc.Add(new RutZiyaretEdilmeyenSatir
                    {
                        TemsilciKodu = r.STKOD,
                        TemsilciAdi = plasiyer != null ? plasiyer.Adi : r.STKOD,
                        CariKodu = r.CARIKOD,
                        CariAdi = cari != null ? cari.Adi : "",
                        RutGunu = GunAdiGetir(r.GUNNO),
                        Adres = cari != null ? cari.Adres : "",
                        Ilce = cari != null ? cari.Ilce : "",
                        Il = cari != null ? cari.Il : ""
                    });
                }

                // Sorted by rep code, then by customer code.
                return sonuc.OrderBy(s => s.TemsilciKodu).ThenBy(s => s.CariKodu).ToList();
            }
        }

        /// <summary>
        /// Maps 1 to 7 onto Turkish day names from Monday to Sunday; null or any other number gives
        /// an empty string.
        /// </summary>
        private static string GunAdiGetir(int? gunNo)
        {
            if (gunNo.HasValue)
                switch (gunNo.Value)
                {
                    case 1: return "Pazartesi";
                    case 2: return "Salı";
                    case 3: return "Çarşamba";
                    case 4: return "Perşembe";
                    case 5: return "Cuma";
                    case 6: return "Cumartesi";
                    case 7: return "Pazar";
                }
            return "";
        }
    }
}
