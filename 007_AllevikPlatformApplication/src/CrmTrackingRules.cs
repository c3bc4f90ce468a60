/*
 * Builds one date-ordered list of map records for a company's field activity by reading ERP and
 * CRM tables. The list merges visits, orders, quotes, CRM meetings, CRM actions, CRM opportunities
 * and merchandiser visits. KayitlariTopla first loads salesperson and customer lookups and a
 * branch-location map, then passes them to one loader per source. Each loader appends rows through
 * KayitEkle or KayitOlustur and advances a shared counter, so every row gets a sequence number.
 * Each row gets its own coordinates and a reference point: a branch location if one resolves, else
 * the customer's own. When both exist, the distance between them is stored as a deviation in
 * metres.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Allevik.Platform.Application
{
    /// <summary>
    /// CRM takip haritası — ERP tablolarından yalnız okuma yapar.
    /// </summary>
    public sealed class CrmTrackingRules
    {
        /// <summary>
        /// Source of every queried table; rows are only read from it.
        /// </summary>
        private readonly CrmTrackingData _data;
        /// <summary>
        /// Company code compared against SirketKodu, and against FIRMNR for route rows, to keep
        /// each query to one company.
        /// </summary>
        private readonly string _company;

        public CrmTrackingRules(CrmTrackingData data, string company)
        {
            _data = data;
            _company = company;
        }

        /// <summary>
        /// Returns the merged records for the inclusive range baslangic..bitis. A secilenPlasiyerId
        /// above zero keeps only that salesperson's rows; zero or less keeps all. Opportunity rows
        /// ignore the date range.
        /// </summary>
        public List<IzlemeKayit> KayitlariTopla(
            DateTime baslangic,
            DateTime bitis,
            int secilenPlasiyerId)
        {
            var sonuclar = new List<IzlemeKayit>();
            // Sequence counter passed by ref to every loader, so KayitNo keeps counting across
            // sources in the order they are called.
            int sira = 1;

            var erp = _data;
            {
                var plasiyerler = erp.Plasiyer.Where(p => p.SirketKodu == _company).ToList();
                var cariler = erp.Cariler.Where(c => c.SirketKodu == _company).ToList();

                // ToDictionary needs unique CariId values in the filtered customers; a duplicate
                // throws here, outside any loader's catch.
                var cariIdMap = cariler.ToDictionary(c => c.CariId, c => c);
                // Customer codes can repeat, so they are grouped and the first customer of each
                // code is kept. Lookups against this map use the default case-sensitive comparer
                // and untrimmed codes.
                var cariKodMap = cariler.Where(c => !string.IsNullOrEmpty(c.Kodu))
                    .GroupBy(c => c.Kodu).ToDictionary(g => g.Key, g => g.First());
                var plasiyerIdMap = plasiyerler.ToDictionary(p => p.PlasiyerId, p => p);

                // Case-insensitive map from trimmed salesperson code to salesperson. Both Kodu and
                // EslemeKodu are added, so a visit can match either one. When two salespeople
                // share a code, the first one added keeps it.
                var plasiyerKodMap = new Dictionary<string, CrmTrackingSource.Plasiyer>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in plasiyerler)
                {
                    PlasiyerKodaEkle(plasiyerKodMap, p.Kodu, p);
                    PlasiyerKodaEkle(plasiyerKodMap, p.EslemeKodu, p);
                }

                // Holds exactly the keys of plasiyerKodMap; ZiyaretleriEkle uses it to tell this
                // company's visit codes from others.
                var sirketStKodlari = new HashSet<string>(plasiyerKodMap.Keys, StringComparer.OrdinalIgnoreCase);
                // Loaded before the loaders because visits, orders and merch visits resolve branch
                // locations from it.
                var subeHarita = SubeKonumlariniYukle(erp, baslangic, bitis);

                // Call order only decides the KayitNo each row gets; the final order is set by the
                // sort below.
                ZiyaretleriEkle(erp, sonuclar, ref sira, baslangic, bitis, secilenPlasiyerId,
                    plasiyerIdMap, plasiyerKodMap, cariKodMap, sirketStKodlari, subeHarita);
                SiparisleriEkle(erp, sonuclar, ref sira, baslangic, bitis, secilenPlasiyerId,
                    plasiyerIdMap, cariIdMap, subeHarita);
                TeklifleriEkle(erp, sonuclar, ref sira, baslangic, bitis, secilenPlasiyerId,
                    plasiyerIdMap, cariIdMap);
                GorusmeleriEkle(erp, sonuclar, ref sira, baslangic, bitis, secilenPlasiyerId,
                    plasiyerIdMap, cariIdMap);
                AksiyonlariEkle(erp, sonuclar, ref sira, baslangic, bitis, secilenPlasiyerId,
                    plasiyerIdMap, cariIdMap);
                FirsatlariEkle(erp, sonuclar, ref sira, secilenPlasiyerId, plasiyerIdMap, cariIdMap);
                MerchZiyaretleriEkle(erp, sonuclar, ref sira, baslangic, bitis, secilenPlasiyerId,
                    plasiyerIdMap, cariIdMap, subeHarita);
            }

            // Rows with coordinates come first. Then comes date, with a null date (all opportunity
            // rows) treated as DateTime.MinValue so those rows lead their group. Last comes the
            // type's display name. KayitNo was set before sorting, so it does not follow this
            // order.
            return sonuclar
                .OrderByDescending(s => s.KonumVar)
                .ThenBy(s => s.Tarih ?? DateTime.MinValue)
                .ThenBy(s => s.Tur)
                .ToList();
        }

        /// <summary>
        /// Blank codes are ignored, and a code already present keeps its first salesperson. Keys
        /// are trimmed, so " S01 " and "S01" collide.
        /// </summary>
        private static void PlasiyerKodaEkle(Dictionary<string, CrmTrackingSource.Plasiyer> map, string kod, CrmTrackingSource.Plasiyer p)
        {
            if (string.IsNullOrWhiteSpace(kod)) return;
            if (!map.ContainsKey(kod.Trim()))
                map[kod.Trim()] = p;
        }

        /// <summary>
        /// Adds visit rows. These have no company column, so the company is inferred from the
        /// visit's salesperson code.
        /// </summary>
        private void ZiyaretleriEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            DateTime baslangic, DateTime bitis, int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<string, CrmTrackingSource.Plasiyer> plasiyerKodMap,
            Dictionary<string, CrmTrackingSource.Cari> cariKodMap,
            HashSet<string> sirketStKodlari,
            SubeKonumHaritasi subeHarita)
        {
            List<CrmTrackingSource.ST_TABLO_ZIYARET> ziyaretler;
            // Any failure while querying visits drops this source only; the remaining loaders
            // still run.
            try
            {
                ziyaretler = erp.ST_TABLO_ZIYARET
                    .Where(z => z.ZIYARETZAMAN >= baslangic && z.ZIYARETZAMAN <= bitis)
                    .ToList();
            }
            catch { return; }

            foreach (var z in ziyaretler)
            {
                CrmTrackingSource.Plasiyer plasiyer = null;
                // The code is trimmed before lookup, and the map ignores case.
                if (!string.IsNullOrWhiteSpace(z.STKOD) && plasiyerKodMap.ContainsKey(z.STKOD.Trim()))
                    plasiyer = plasiyerKodMap[z.STKOD.Trim()];

                // Because sirketStKodlari equals the map's keys, this skips every visit whose code
                // is non-blank but unmatched. Visits with a blank code stay, with no salesperson.
                if (plasiyer == null && !string.IsNullOrWhiteSpace(z.STKOD)
                    && !sirketStKodlari.Contains(z.STKOD.Trim()))
                    continue;

                // With a salesperson selected, visits without a resolved salesperson are dropped
                // as well.
                if (secilenPlasiyerId > 0 && (plasiyer == null || plasiyer.PlasiyerId != secilenPlasiyerId))
                    continue;

                CrmTrackingSource.Cari cari = null;
                // Exact match on the raw CARIKOD; a code with extra spaces finds no customer.
                if (!string.IsNullOrWhiteSpace(z.CARIKOD) && cariKodMap.ContainsKey(z.CARIKOD))
                    cari = cariKodMap[z.CARIKOD];

                double lat, lng;
                KonumAl(z.KONUMLAT, z.KONUMLONG, out lat, out lng);

                // Without a matched customer, the name comes from YENIMUSTERIUNVANI, or empty if
                // that is null.
                string cariAdi = cari != null ? cari.Adi : (z.YENIMUSTERIUNVANI ?? "");
                // The larger of the order and collection amounts, each null taken as 0. Example:
                // order 1200 and collection null gives 1200.
                decimal tutar = Math.Max(z.SIPARISTUTARI ?? 0, z.TAHSILATTUTARI ?? 0);
                // Tries visit branch code, then the branch of the linked order number, then the
                // route entry, in that order.
                var subeKonum = ZiyaretSevkSubeKonumu(z, cari, subeHarita);

                KayitEkle(satirlar, ref sira, TurBilgisi.Ziyaret, z.ZIYARETZAMAN, plasiyer,
                    cari, z.CARIKOD, cariAdi, z.SIPNO, tutar, lat, lng, z.ACIKLAMA, subeKonum);
            }
        }

        /// <summary>
        /// Adds order rows for the company in the date range, filtered by salesperson inside the
        /// query when one is selected.
        /// </summary>
        private void SiparisleriEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            DateTime baslangic, DateTime bitis, int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<int, CrmTrackingSource.Cari> cariIdMap,
            SubeKonumHaritasi subeHarita)
        {
            List<CrmTrackingSource.Siparisler> siparisler;
            try
            {
                var q = erp.Siparisler.Where(s =>
                    s.SirketKodu == _company &&
                    s.Tarih >= baslangic && s.Tarih <= bitis);
                if (secilenPlasiyerId > 0)
                    q = q.Where(s => s.PlasiyerId == secilenPlasiyerId);
                siparisler = q.ToList();
            }
            catch { return; }

            foreach (var s in siparisler)
            {
                double lat, lng;
                // KonumLat/KonumLan are tried first; if they are missing or invalid,
                // Latide/Longutude are used.
                KonumAlOncelikli(s.KonumLat, s.KonumLan, s.Latide, s.Longutude, out lat, out lng);
                var cari = CariGetir(s.CariId, cariIdMap);
                var plasiyer = PlasiyerGetir(s.PlasiyerId, plasiyerIdMap);
                // The order's CariSubeId is looked up directly by id, so no branch code is needed.
                var subeKonum = SubeKonumBul(s.CariSubeId, null, cari, subeHarita);

                KayitEkle(satirlar, ref sira, TurBilgisi.Siparis, s.Tarih, plasiyer,
                    cari, cari != null ? cari.Kodu : "", cari != null ? cari.Adi : "",
                    s.No, s.GenelToplam ?? 0, lat, lng, s.Aciklama, subeKonum);
            }
        }

        /// <summary>
        /// Adds quote rows. No branch location is passed, so deviation is measured from the
        /// customer's own coordinates.
        /// </summary>
        private void TeklifleriEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            DateTime baslangic, DateTime bitis, int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<int, CrmTrackingSource.Cari> cariIdMap)
        {
            List<CrmTrackingSource.Teklifler> teklifler;
            try
            {
                var q = erp.Teklifler.Where(t =>
                    t.SirketKodu == _company &&
                    t.Tarih >= baslangic && t.Tarih <= bitis);
                if (secilenPlasiyerId > 0)
                    q = q.Where(t => t.PlasiyerId == secilenPlasiyerId);
                teklifler = q.ToList();
            }
            catch { return; }

            foreach (var t in teklifler)
            {
                double lat, lng;
                KonumAl(t.KonumLat, t.KonumLan, out lat, out lng);
                var cari = CariGetir(t.CariId, cariIdMap);
                var plasiyer = PlasiyerGetir(t.PlasiyerId, plasiyerIdMap);

                KayitEkle(satirlar, ref sira, TurBilgisi.Teklif, t.Tarih, plasiyer,
                    cari, cari != null ? cari.Kodu : "", cari != null ? cari.Adi : "",
                    t.No, t.GenelToplam ?? 0, lat, lng, t.Aciklama, null);
            }
        }

        /// <summary>
        /// Adds CRM meeting rows. CrmMusteriGorusme has no company filter in the query, so company
        /// is checked through the linked customer.
        /// </summary>
        private void GorusmeleriEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            DateTime baslangic, DateTime bitis, int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<int, CrmTrackingSource.Cari> cariIdMap)
        {
            List<CrmTrackingSource.CrmMusteriGorusme> gorusmeler;
            try
            {
                // GorusZamani decides the range. Tarih is used only when GorusZamani is null, and
                // the row date follows the same rule.
                gorusmeler = erp.CrmMusteriGorusme
                    .Where(g =>
                        (g.GorusZamani >= baslangic && g.GorusZamani <= bitis) ||
                        (g.GorusZamani == null && g.Tarih >= baslangic && g.Tarih <= bitis))
                    .ToList();
            }
            catch { return; }

            foreach (var g in gorusmeler)
            {
                // Salesperson filtering happens in memory here, not in the query.
                if (secilenPlasiyerId > 0 && g.PlasiyerId != secilenPlasiyerId) continue;

                var cari = CariGetir(g.CariId, cariIdMap);
                // Meetings whose customer belongs to another company are skipped. Meetings whose
                // customer is not found in this company's map are kept.
                if (cari != null && cari.SirketKodu != _company) continue;

                double lat, lng;
                KonumAl(g.KonumLat, g.KonumLan, out lat, out lng);
                var plasiyer = PlasiyerGetir(g.PlasiyerId, plasiyerIdMap);
                DateTime? tarih = g.GorusZamani ?? g.Tarih;
                // Name and code stored on the meeting win over the customer's when they are not
                // blank.
                string cariAdi = !string.IsNullOrWhiteSpace(g.CariAdi) ? g.CariAdi : (cari != null ? cari.Adi : "");
                string cariKodu = !string.IsNullOrWhiteSpace(g.CariKodu) ? g.CariKodu : (cari != null ? cari.Kodu : "");

                // Konu is the description; Aciklamalar is used only when Konu is null.
                KayitEkle(satirlar, ref sira, TurBilgisi.Gorusme, tarih, plasiyer,
                    cari, cariKodu, cariAdi, "", g.SiparisTutari ?? 0, lat, lng,
                    g.Konu ?? g.Aciklamalar);
            }
        }

        /// <summary>
        /// Adds CRM action rows. Salesperson and, if missing, customer come from the linked
        /// meeting.
        /// </summary>
        private void AksiyonlariEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            DateTime baslangic, DateTime bitis, int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<int, CrmTrackingSource.Cari> cariIdMap)
        {
            List<CrmTrackingSource.CrmGorusmeAksiyon> aksiyonlar;
            // Starts empty so that actions with no linked meeting, or a batch with no meeting ids,
            // still loop safely.
            var gorusmeMap = new Dictionary<int, CrmTrackingSource.CrmMusteriGorusme>();

            try
            {
                aksiyonlar = erp.CrmGorusmeAksiyon
                    .Where(a => a.Tarih >= baslangic && a.Tarih <= bitis)
                    .ToList();

                // Distinct meeting ids let all linked meetings be loaded in one query, not one per
                // action.
                var gorusmeIdler = aksiyonlar
                    .Where(a => a.CrmGorusmeId != null)
                    .Select(a => a.CrmGorusmeId.Value)
                    .Distinct()
                    .ToList();

                if (gorusmeIdler.Count > 0)
                {
                    gorusmeMap = erp.CrmMusteriGorusme
                        .Where(g => gorusmeIdler.Contains(g.Id))
                        .ToList()
                        .ToDictionary(g => g.Id, g => g);
                }
            }
            catch { return; }

            foreach (var a in aksiyonlar)
            {
                CrmTrackingSource.CrmMusteriGorusme gorusme = null;
                if (a.CrmGorusmeId != null && gorusmeMap.ContainsKey(a.CrmGorusmeId.Value))
                    gorusme = gorusmeMap[a.CrmGorusmeId.Value];

                // Actions have no salesperson of their own; without a linked meeting the id is
                // null.
                int? plasiyerId = gorusme != null ? gorusme.PlasiyerId : null;
                // A null id never equals a selected id, so unlinked actions drop out whenever a
                // salesperson is selected.
                if (secilenPlasiyerId > 0 && plasiyerId != secilenPlasiyerId)
                    continue;

                // The action's own CariId wins; the meeting's is the fallback.
                int? cariId = a.CariId ?? (gorusme != null ? gorusme.CariId : null);
                var cari = CariGetir(cariId, cariIdMap);
                if (cari != null && cari.SirketKodu != _company) continue;

                double lat, lng;
                KonumAl(a.KonumLat, a.KonumLan, out lat, out lng);
                var plasiyer = PlasiyerGetir(plasiyerId, plasiyerIdMap);

                string cariAdi = cari != null ? cari.Adi : (gorusme != null ? gorusme.CariAdi : "");
                string cariKodu = cari != null ? cari.Kodu : (gorusme != null ? gorusme.CariKodu : "");

                // The action type goes into BelgeNo, and the amount is always 0.
                KayitEkle(satirlar, ref sira, TurBilgisi.Aksiyon, a.Tarih, plasiyer,
                    cari, cariKodu, cariAdi,
                    a.AksiyonTipi, 0, lat, lng, a.Aciklama);
            }
        }

        /// <summary>
        /// Adds CRM opportunity rows. No date range applies, so every opportunity is read, and rows
        /// get a null date.
        /// </summary>
        private void FirsatlariEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<int, CrmTrackingSource.Cari> cariIdMap)
        {
            List<CrmTrackingSource.CrmFirsatlar> firsatlar;
            // Loads the whole table; company and salesperson are checked per row afterwards.
            try { firsatlar = erp.CrmFirsatlar.ToList(); }
            catch { return; }

            foreach (var f in firsatlar)
            {
                var cari = CariGetir(f.CariHesapId, cariIdMap);
                if (cari != null && cari.SirketKodu != _company) continue;

                // The salesperson is the customer's assigned one; opportunities with no matched
                // customer have none.
                int? plasiyerId = cari != null ? cari.PlasiyerId : null;
                if (secilenPlasiyerId > 0 && plasiyerId != secilenPlasiyerId) continue;

                double lat, lng;
                KonumAl(f.KonumLat, f.KonumLan, out lat, out lng);
                var plasiyer = PlasiyerGetir(plasiyerId, plasiyerIdMap);

                string cariAdi = cari != null ? cari.Adi : "";
                string cariKodu = cari != null ? cari.Kodu : "";

                KayitEkle(satirlar, ref sira, TurBilgisi.Firsat, null, plasiyer,
                    cari, cariKodu, cariAdi, "", f.HedefCiro ?? 0, lat, lng, f.FırsatKonusu);
            }
        }

        /// <summary>
        /// Adds merchandiser visit rows. These are built with KayitOlustur directly so fields can
        /// be adjusted before the row is added.
        /// </summary>
        private void MerchZiyaretleriEkle(
            CrmTrackingData erp,
            List<IzlemeKayit> satirlar, ref int sira,
            DateTime baslangic, DateTime bitis, int secilenPlasiyerId,
            Dictionary<int, CrmTrackingSource.Plasiyer> plasiyerIdMap,
            Dictionary<int, CrmTrackingSource.Cari> cariIdMap,
            SubeKonumHaritasi subeHarita)
        {
            List<CrmTrackingSource.MerchZiyaret> merchZiyaretler;
            try
            {
                var q = erp.MerchZiyaret.Where(z =>
                    z.SirketKodu == _company &&
                    z.BaslangicTarihi >= baslangic && z.BaslangicTarihi <= bitis);
                if (secilenPlasiyerId > 0)
                    q = q.Where(z => z.MerchPlasiyerId == secilenPlasiyerId);
                merchZiyaretler = q.ToList();
            }
            catch { return; }

            foreach (var z in merchZiyaretler)
            {
                double lat, lng;
                // Start coordinates are preferred. If they fail validation, end coordinates are
                // tried, and lat/lng stay 0,0 if both fail.
                if (!KonumAl(z.BaslangicEnlem, z.BaslangicBoylam, out lat, out lng))
                    KonumAl(z.BitisEnlem, z.BitisBoylam, out lat, out lng);

                var cari = CariGetir(z.CariId, cariIdMap);
                var plasiyer = PlasiyerGetir(z.MerchPlasiyerId, plasiyerIdMap);
                // Resolves only by the customer and the visit's sevk branch code; no branch id is
                // available.
                var subeKonum = SubeKonumBul(null, z.CariSevkAdresiKodu, cari, subeHarita);
                var kayit = KayitOlustur(sira, TurBilgisi.Merch, z.BaslangicTarihi, plasiyer,
                    cari, z.CariKodu, z.CariAdi, z.Durum, 0,
                    lat, lng, z.PlasiyerNotu, subeKonum);

                // A stored MesafeSapmaMetre is used only when no deviation could be computed from
                // coordinates.
                if (z.MesafeSapmaMetre != null && kayit.SapmaMetre == null)
                    kayit.SapmaMetre = z.MesafeSapmaMetre.Value;

                // Without a matched salesperson, the code and name stored on the visit row are
                // shown.
                if (plasiyer == null)
                {
                    kayit.PlasiyerKodu = z.PlasiyerKodu;
                    kayit.PlasiyerAdi = z.PlasiyerAdi;
                }

                satirlar.Add(kayit);
                // Must be incremented by hand here because KayitEkle is bypassed.
                sira++;
            }
        }

        // ---------- ORTAK HELPER ----------

        private void KayitEkle(List<IzlemeKayit> satirlar, ref int sira,
            TurTanimi tur, DateTime? tarih,
            CrmTrackingSource.Plasiyer plasiyer, CrmTrackingSource.Cari cari,
            string cariKodu, string cariAdi, string belgeNo,
            decimal tutar, double lat, double lng, string aciklama,
            SubeKonumBilgi subeKonum = null)
        {
            // Builds the row with the current counter, then advances it, so each call uses one
            // number.
            satirlar.Add(KayitOlustur(sira, tur, tarih, plasiyer, cari, cariKodu,
                cariAdi, belgeNo, tutar, lat, lng, aciklama, subeKonum));
            sira++;
        }

        private IzlemeKayit KayitOlustur(int sira, TurTanimi tur, DateTime? tarih,
            CrmTrackingSource.Plasiyer plasiyer, CrmTrackingSource.Cari cari,
            string cariKodu, string cariAdi, string belgeNo,
            decimal tutar, double lat, double lng, string aciklama,
            SubeKonumBilgi subeKonum = null)
        {
            // KonumAl leaves 0,0 when it rejects a point, so 0,0 counts as no location here.
            bool konumVar = (lat != 0 || lng != 0);
            double? cariLat, cariLng;
            // A resolved branch location takes priority over the customer's own coordinates as the
            // reference point.
            if (subeKonum != null)
            {
                cariLat = subeKonum.Enlem;
                cariLng = subeKonum.Boylam;
            }
            else
            {
                CariKonumAl(cari, out cariLat, out cariLng);
            }
            decimal? sapma = null;
            // Deviation needs both the row's location and a reference. Example: a row at
            // 41.00,29.00 against a customer at 41.01,29.00 gives about 1112 m.
            if (konumVar && cariLat != null && cariLng != null)
                sapma = (decimal)MesafeMetre(lat, lng, cariLat.Value, cariLng.Value);

            return new IzlemeKayit
            {
                KayitNo = sira,
                TurKodu = tur.Kod,
                Tur = tur.Ad,
                TurRenk = tur.Renk,
                IkonUrl = tur.IkonUrl,
                EtiketKisa = tur.Kisa,
                Tarih = tarih,
                PlasiyerKodu = plasiyer != null ? plasiyer.Kodu : "",
                PlasiyerAdi = plasiyer != null ? plasiyer.Adi : "",
                CariId = cari != null ? cari.CariId : 0,
                CariKodu = cariKodu ?? "",
                CariAdi = cariAdi ?? "",
                BelgeNo = belgeNo ?? "",
                Tutar = tutar,
                Enlem = lat,
                Boylam = lng,
                CariEnlem = cariLat,
                CariBoylam = cariLng,
                KonumVar = konumVar,
                SapmaMetre = sapma,
                Aciklama = aciklama ?? ""
            };
        }

        /// <summary>
        /// Returns null for a null id or an id missing from the map; callers treat null as "no
        /// customer".
        /// </summary>
        private static CrmTrackingSource.Cari CariGetir(int? cariId, Dictionary<int, CrmTrackingSource.Cari> map)
        {
            if (cariId == null) return null;
            if (!map.ContainsKey(cariId.Value)) return null;
            return map[cariId.Value];
        }

        /// <summary>
        /// Same null-for-missing rule as CariGetir, for salespeople.
        /// </summary>
        private static CrmTrackingSource.Plasiyer PlasiyerGetir(int? plasiyerId, Dictionary<int, CrmTrackingSource.Plasiyer> map)
        {
            if (plasiyerId == null) return null;
            if (!map.ContainsKey(plasiyerId.Value)) return null;
            return map[plasiyerId.Value];
        }

        public class ZiyaretSevkDto
        {
            public int ID { get; set; }
            public string CariSubeKodu { get; set; }
        }

        /// <summary>Ziyaret haritası için varsayılan adres: sevk şubesi özel; yoksa cari (ilk sipariş adresi kullanılmaz).</summary>
        private static SubeKonumBilgi ZiyaretSevkSubeKonumu(
            CrmTrackingSource.ST_TABLO_ZIYARET z,
            CrmTrackingSource.Cari cari,
            SubeKonumHaritasi harita)
        {
            // Resolution order: branch code stored for this visit ID, then the CariSubeId of an
            // order whose number equals SIPNO, then the route entry. The first one that yields a
            // location wins.
            if (z == null || harita == null) return null;

            string kod = null;
            if (harita.ZiyaretSevkKodu.ContainsKey(z.ID))
                kod = harita.ZiyaretSevkKodu[z.ID];

            // With no stored code, kod stays null and this returns null, so the next step is
            // tried.
            var byZiyaret = SubeKonumBul(null, kod, cari, harita);
            if (byZiyaret != null) return byZiyaret;

            if (!string.IsNullOrWhiteSpace(z.SIPNO))
            {
                string sipNo = z.SIPNO.Trim();
                // SIPNO is trimmed; the map ignores case.
                if (harita.SiparisSubeIdByNo.TryGetValue(sipNo, out int sipSubeId))
                {
                    var bySip = SubeKonumBul(sipSubeId, null, cari, harita);
                    if (bySip != null) return bySip;
                }
            }

            // Key format matches the one built in SubeKonumlariniYukle. Example: STKOD " S01",
            // CARIKOD "C100", GUNNO 3 gives "S01|C100|3". A null GUNNO becomes 0.
            string rutK = (z.STKOD ?? "").Trim() + "|" + (z.CARIKOD ?? "").Trim() + "|" + (z.GUNNO ?? 0).ToString();
            // Only route groups with one unambiguous branch code are in this map.
            if (harita.RutSevkKodu.TryGetValue(rutK, out string rutSube))
                return SubeKonumBul(null, rutSube, cari, harita);

            return null;
        }

        /// <summary>Ziyaret/merch kayıtlarındaki sevk şubesi koduyla harita koordinatı.</summary>
        private static SubeKonumBilgi SubeKonumBul(
            int? cariSubeId,
            string cariSubeKodu,
            CrmTrackingSource.Cari cari,
            SubeKonumHaritasi harita)
        {
            // A positive branch id wins. Otherwise the branch code is combined with the customer
            // id, and both are required.
            if (harita == null) return null;

            if (cariSubeId != null && cariSubeId.Value > 0
                && harita.ById.TryGetValue(cariSubeId.Value, out var byId))
                return byId;

            string kod = (cariSubeKodu ?? "").Trim();
            if (kod == "" || cari == null) return null;

            // Example: customer 42 and code "A1" look up "42|A1". The map also holds
            // "42|<CariSubeId>" keys, so a numeric id passed as a code also resolves.
            var k = cari.CariId + "|" + kod;
            if (harita.ByCariKod.TryGetValue(k, out var byKod))
                return byKod;

            return null;
        }

        /// <summary>
        /// Outputs stay null when there is no customer or neither coordinate pair passes KonumAl.
        /// </summary>
        private static void CariKonumAl(CrmTrackingSource.Cari cari, out double? lat, out double? lng)
        {
            lat = null;
            lng = null;
            if (cari == null) return;

            double cLat, cLng;
            // KonumLatitude/KonumLongitude are tried before Latide/Longutude.
            if (KonumAl(cari.KonumLatitude, cari.KonumLongitude, out cLat, out cLng))
            {
                lat = cLat;
                lng = cLng;
                return;
            }
            if (KonumAl(cari.Latide, cari.Longutude, out cLat, out cLng))
            {
                lat = cLat;
                lng = cLng;
            }
        }

        /// <summary>Önce ilk konum, boşsa ikinci.</summary>
        private static bool KonumAlOncelikli(object lat1, object lng1, object lat2, object lng2,
            out double lat, out double lng)
        {
            if (KonumAl(lat1, lng1, out lat, out lng))
                return true;
            return KonumAl(lat2, lng2, out lat, out lng);
        }

        /// <summary>
        /// Rejects the point when both values are 0 or when |lat| &gt; 90 or |lng| &gt; 180.
        /// Example: 95,30 fails, and 0,30 passes.
        /// </summary>
        private static bool KonumAl(object latDeger, object lngDeger, out double lat, out double lng)
        {
            // Zeroed first so a rejected point always reads as 0,0 to callers.
            lat = 0;
            lng = 0;
            decimal d1 = DegeriOku(latDeger);
            decimal d2 = DegeriOku(lngDeger);
            if (d1 == 0m && d2 == 0m) return false;
            if (Math.Abs(d1) > 90 || Math.Abs(d2) > 180) return false;
            lat = (double)d1;
            lng = (double)d2;
            return true;
        }

        /// <summary>
        /// Null and DBNull read as 0, so a missing value is treated like a zero coordinate.
        /// </summary>
        private static decimal DegeriOku(object deger)
        {
            if (deger == null || deger == DBNull.Value) return 0;
            if (deger is decimal d) return d;
            if (deger is double dd) return (decimal)dd;
            if (deger is float ff) return (decimal)ff;
            if (deger is int ii) return ii;
            // Other types, including long, go through their string form; 0m is passed as
            // ErpCoordinates.Parse's fallback.
            return ErpCoordinates.Parse(Convert.ToString(deger), 0m);
        }

        /// <summary>
        /// Great-circle (haversine) distance in metres on a sphere of radius 6,371,000 m. Example:
        /// one degree of latitude at equal longitude gives about 111,195 m.
        /// </summary>
        private static double MesafeMetre(double lat1, double lng1, double lat2, double lng2)
        {
            double difLat = ((lat2 - lat1) * Math.PI) / 180;
            double difLng = ((lng2 - lng1) * Math.PI) / 180;
            double a = Math.Sin(difLat / 2) * Math.Sin(difLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) *
                       Math.Sin(difLng / 2) * Math.Sin(difLng / 2);
            // Atan2 of sqrt(a) and sqrt(1-a) gives the central angle; multiplying by the radius
            // gives the arc length.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return 6371000 * c;
        }

        public class SubeKonumBilgi
        {
            public double Enlem { get; set; }
            public double Boylam { get; set; }
        }

        /// <summary>
        /// Lookup tables filled by SubeKonumlariniYukle and read by SubeKonumBul and
        /// ZiyaretSevkSubeKonumu; string keys ignore case.
        /// </summary>
        public class SubeKonumHaritasi
        {
            /// <summary>
            /// Branch id to location; only branches with valid coordinates are present.
            /// </summary>
            public Dictionary<int, SubeKonumBilgi> ById = new Dictionary<int, SubeKonumBilgi>();
            /// <summary>
            /// Keys have the form "CariId|branch code" and "CariId|CariSubeId".
            /// </summary>
            public Dictionary<string, SubeKonumBilgi> ByCariKod = new Dictionary<string, SubeKonumBilgi>(StringComparer.OrdinalIgnoreCase);
            /// <summary>Ziyaret kaydı ST_TABLO_ZIYARET.ID → CariSubeKodu.</summary>
            public Dictionary<int, string> ZiyaretSevkKodu = new Dictionary<int, string>();
            /// <summary>Sipariş numarası → sipariş satırındaki CariSubeId (SIPNO ile eşleşen ziyaret için).</summary>
            public Dictionary<string, int> SiparisSubeIdByNo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>StKod|CariKodu|Gün → tekil sevk şubesi kodu (ziyof / rut ile eşleme).</summary>
            public Dictionary<string, string> RutSevkKodu = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills the four lookups in independent try blocks. A failing table leaves only its own
        /// lookup empty, and the rest still load.
        /// </summary>
        private SubeKonumHaritasi SubeKonumlariniYukle(CrmTrackingData erp, DateTime baslangic, DateTime bitis)
        {
            var harita = new SubeKonumHaritasi();
            try
            {
                var subeler = erp.CariSube
                    .Where(s => s.SirketKodu == _company)
                    .Select(s => new
                    {
                        s.CariSubeId,
                        s.CariId,
                        s.Kodu,
                        s.KonumLatitude,
                        s.KonumLongitude,
                        s.Latide,
                        s.Longutude
                    })
                    .ToList();

                foreach (var s in subeler)
                {
                    double lat, lng;
                    // Branches with neither coordinate pair valid are left out of every map.
                    if (!KonumAl(s.KonumLatitude, s.KonumLongitude, out lat, out lng))
                    {
                        if (!KonumAl(s.Latide, s.Longutude, out lat, out lng))
                            continue;
                    }

                    var bilgi = new SubeKonumBilgi { Enlem = lat, Boylam = lng };
                    // ById is overwritten on a repeated id, so the last row wins there, unlike the
                    // ByCariKod entries below.
                    harita.ById[s.CariSubeId] = bilgi;

                    if (s.CariId != null)
                    {
                        string sube = (s.Kodu ?? "").Trim();
                        // A branch without a code is keyed by its id instead.
                        if (sube == "")
                            sube = s.CariSubeId.ToString();
                        // Only the first 50 characters of the code form the key.
                        if (sube.Length > 50)
                            sube = sube.Substring(0, 50);

                        var anahtar = s.CariId.Value + "|" + sube;
                        // For a repeated key, the first branch keeps it.
                        if (!harita.ByCariKod.ContainsKey(anahtar))
                            harita.ByCariKod[anahtar] = bilgi;

                        var anahtarById = s.CariId.Value + "|" + s.CariSubeId.ToString();
                        if (!harita.ByCariKod.ContainsKey(anahtarById))
                            harita.ByCariKod[anahtarById] = bilgi;
                    }
                }
            }
            catch { /* CariSube yoksa sessizce geç */ }

            try
            {
                var siparisSube = erp.Siparisler
                    .Where(s => s.SirketKodu == _company &&
                                s.Tarih >= baslangic && s.Tarih <= bitis &&
                                s.CariSubeId != null && s.CariSubeId > 0 &&
                                s.No != null && s.No != "")
                    .Select(s => new { s.No, s.CariSubeId, s.CariId })
                    .ToList();

                foreach (var ss in siparisSube)
                {
                    string n = ss.No.Trim();
                    // The number is trimmed; the first order seen for a number keeps it.
                    if (n != "" && !harita.SiparisSubeIdByNo.ContainsKey(n))
                        harita.SiparisSubeIdByNo[n] = ss.CariSubeId.Value;
                }
            }
            catch { /* ignore */ }

            try
            {
                var ziyofSube = erp.VisitBranchCodes.ToList();

                foreach (var zr in ziyofSube)
                {
                    string sk = (zr.CariSubeKodu ?? "").Trim();
                    // Blank branch codes are skipped; a repeated visit ID overwrites, so the last
                    // one wins.
                    if (sk == "") continue;
                    harita.ZiyaretSevkKodu[zr.ID] = sk;
                }
            }
            catch { /* tablo yoksa sessizce geç */ }

            try
            {
                // Route rows are grouped by trimmed STKOD, CARIKOD and GUNNO, ignoring case, with
                // the same key format as the visit lookup.
                var rutGruplu = erp.ST_TABLO_RUT
                    .Where(r => r.FIRMNR == _company && r.CariSubeKodu != null && r.CariSubeKodu != "")
                    .Select(r => new { r.STKOD, r.CARIKOD, r.GUNNO, r.CariSubeKodu })
                    .ToList()
                    .GroupBy(r => (r.STKOD ?? "").Trim() + "|" + (r.CARIKOD ?? "").Trim() + "|" + (r.GUNNO ?? 0).ToString(),
                        StringComparer.OrdinalIgnoreCase);

                foreach (var g in rutGruplu)
                {
                    var subeler = g.Select(x => (x.CariSubeKodu ?? "").Trim()).Where(k => k != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // A key is kept only when its rows name exactly one distinct branch code; keys
                    // with conflicting codes are dropped.
                    if (subeler.Count == 1)
                    {
                        harita.RutSevkKodu[g.Key] = subeler[0];
                    }
                }
            }
            catch { /* ignore */ }

            return harita;
        }

        /// <summary>
        /// One map record; KayitOlustur sets its values, and MerchZiyaretleriEkle changes some of
        /// them afterwards.
        /// </summary>
        public class IzlemeKayit
        {
            public int KayitNo { get; set; }
            public string TurKodu { get; set; }
            public string Tur { get; set; }
            public Color TurRenk { get; set; }
            public string IkonUrl { get; set; }
            public string EtiketKisa { get; set; }
            public DateTime? Tarih { get; set; }
            public string PlasiyerKodu { get; set; }
            public string PlasiyerAdi { get; set; }
            public int CariId { get; set; }
            public string CariKodu { get; set; }
            public string CariAdi { get; set; }
            public string BelgeNo { get; set; }
            /// <summary>
            /// System.Text.Json writes this amount as a JSON string, not a number.
            /// </summary>
            [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.WriteAsString)]
            public decimal Tutar { get; set; }
            public double Enlem { get; set; }
            public double Boylam { get; set; }
            public double? CariEnlem { get; set; }
            public double? CariBoylam { get; set; }
            /// <summary>
            /// True whenever Enlem/Boylam are not both 0.
            /// </summary>
            public bool KonumVar { get; set; }
            /// <summary>
            /// Written as a JSON string as well; null when no deviation could be computed or
            /// supplied.
            /// </summary>
            [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.WriteAsString)]
            public decimal? SapmaMetre { get; set; }
            public string Aciklama { get; set; }
        }

        /// <summary>
        /// Display settings for one record type, copied onto each record by KayitOlustur.
        /// </summary>
        public class TurTanimi
        {
            public string Kod { get; set; }
            public string Ad { get; set; }
            public string Kisa { get; set; }
            public Color Renk { get; set; }
            public string IkonUrl { get; set; }
        }

        /// <summary>
        /// Fixed definitions for the seven record types the loaders use.
        /// </summary>
        public static class TurBilgisi
        {
            public static readonly TurTanimi Ziyaret = new TurTanimi
            {
                Kod = "ZIYARET", Ad = "Ziyaret", Kisa = "Ziy.",
                Renk = Color.FromArgb(229, 57, 53),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/red-dot.png"
            };
            public static readonly TurTanimi Siparis = new TurTanimi
            {
                Kod = "SIPARIS", Ad = "Sipariş", Kisa = "Sip.",
                Renk = Color.FromArgb(67, 160, 71),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/green-dot.png"
            };
            public static readonly TurTanimi Teklif = new TurTanimi
            {
                Kod = "TEKLIF", Ad = "Teklif", Kisa = "Tek.",
                Renk = Color.FromArgb(30, 136, 229),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/blue-dot.png"
            };
            public static readonly TurTanimi Gorusme = new TurTanimi
            {
                Kod = "GORUSME", Ad = "CRM Görüşme", Kisa = "Gör.",
                Renk = Color.FromArgb(251, 140, 0),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/orange-dot.png"
            };
            public static readonly TurTanimi Aksiyon = new TurTanimi
            {
                Kod = "AKSIYON", Ad = "CRM Aksiyon", Kisa = "Aks.",
                Renk = Color.FromArgb(142, 36, 170),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/purple-dot.png"
            };
            public static readonly TurTanimi Firsat = new TurTanimi
            {
                Kod = "FIRSAT", Ad = "CRM Fırsat", Kisa = "Fır.",
                Renk = Color.FromArgb(249, 168, 37),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/yellow-dot.png"
            };
            public static readonly TurTanimi Merch = new TurTanimi
            {
                Kod = "MERCH", Ad = "Merch Ziyaret", Kisa = "Mer.",
                Renk = Color.FromArgb(216, 27, 96),
                IkonUrl = "https://maps.google.com/mapfiles/ms/icons/pink-dot.png"
            };

            /// <summary>
            /// Matches the code against each type's Kod, ignoring case. Example: "siparis" returns
            /// the Siparis color, and an unknown or null code returns Color.Black.
            /// </summary>
            public static Color RenkGetir(string kod)
            {
                if (string.Equals(kod, Ziyaret.Kod, StringComparison.OrdinalIgnoreCase)) return Ziyaret.Renk;
                if (string.Equals(kod, Siparis.Kod, StringComparison.OrdinalIgnoreCase)) return Siparis.Renk;
                if (string.Equals(kod, Teklif.Kod, StringComparison.OrdinalIgnoreCase)) return Teklif.Renk;
                if (string.Equals(kod, Gorusme.Kod, StringComparison.OrdinalIgnoreCase)) return Gorusme.Renk;
                if (string.Equals(kod, Aksiyon.Kod, StringComparison.OrdinalIgnoreCase)) return Aksiyon.Renk;
                if (string.Equals(kod, Firsat.Kod, StringComparison.OrdinalIgnoreCase)) return Firsat.Renk;
                if (string.Equals(kod, Merch.Kod, StringComparison.OrdinalIgnoreCase)) return Merch.Renk;
                return Color.Black;
            }
        }
    }
}
