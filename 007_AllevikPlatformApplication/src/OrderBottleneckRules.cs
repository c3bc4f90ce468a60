/*
 * Works out, for each open sales order line, what is holding it up and who should act on it, using
 * only the in-memory snapshot it is given. Calculate enriches each Kalem from its header,
 * material, customer and rep lookups, and applies warnings. It then hands stock to lines in
 * delivery-date order, spreads any remaining shortfall over purchase lines and work orders, and
 * attaches dispatch and invoice documents. Finally it turns each line into zero, one or two result
 * rows. The Kalem, PoSatir and WoSatir objects in the snapshot are changed in place and read by
 * the later steps, so the step order inside Calculate matters.
 */
using System.Globalization;

namespace Allevik.Platform.Application
{
    // Sipariş Darboğazı kuralları — saf hesap (EF yok, veri katmanıyla gevşek bağlı).
    public static class OrderBottleneckRules
    {
        // Hizmet kartı: ürün stok/teslim akışında yok — FIFO stok dağıtımına girmez.
        private const short HizmetKarti = 4;

        /// <summary>
        /// Tolerance for decimal quantities: any amount at or below it counts as zero, so tiny
        /// leftovers from splitting do not produce links or rows.
        /// </summary>
        private const decimal Esik = 0.0001m;

        /// <summary>
        /// Null counts as 0 and each input is clamped to zero or more before subtracting, and the
        /// result is clamped again. For example, ordered 10 and fulfilled 12 gives -2, which
        /// becomes 0; ordered -5 is treated as 0.
        /// </summary>
        public static decimal Remaining(decimal? ordered, decimal? fulfilled)
        {
            var net = Math.Max(0m, ordered ?? 0m) - Math.Max(0m, fulfilled ?? 0m);
            return Math.Max(0m, net);
        }

        /// <summary>
        /// A null ordered quantity makes the lifted comparison false, so it returns 0 just like a
        /// quantity at or below the tolerance. The net amount is used unless it is null or zero, in
        /// which case the total is used. For example, ordered 4, net 0 and total 100 gives 25.
        /// </summary>
        public static decimal UnitNet(decimal? ordered, decimal? net, decimal? total)
        {
            if (!(ordered > Esik)) return 0m;
            var value = (net ?? 0m) == 0m ? (total ?? 0m) : net!.Value;
            return value / ordered!.Value;
        }

        /// <summary>
        /// Mutates the snapshot: Kalem fields and link lists are filled, PoSatir.Kalan and the
        /// quantities of unassigned work orders are reduced. A second call on the same snapshot
        /// therefore starts from the reduced quantities and appends links again.
        /// </summary>
        public static List<SiparisDarbogazSatir> Calculate(
            Snapshot data, DateTime? calculationDate = null)
        {
            // Only the date part is kept, so delays and remaining days are counted in whole
            // calendar days.
            var today = (calculationDate ?? DateTime.Today).Date;
            // ToDictionary throws if two headers share a SiparisId.
            var basliklar = data.Basliklar.ToDictionary(b => b.SiparisId);
            var kalemler = data.Kalemler;
            var malzemeler = data.Malzemeler;
            var cariler = data.Cariler;
            var plasiyerler = data.Plasiyerler;

            foreach (var k in kalemler)
            {
                // A line without a header is left unenriched here, but it still takes part in
                // allocation and result generation below.
                if (!basliklar.TryGetValue(k.SiparisId, out var b)) continue;

                // Delivery date falls back in this order: the line's own requested date, then the
                // header's Termin, Istenilen and Vade. If the date is three days before today,
                // Gecikme becomes 3; otherwise Gecikme is left as it was.
                k.Teslim = k.TalepTermin ?? b.Termin ?? b.Istenilen ?? b.Vade;
                if (k.Teslim != null && k.Teslim.Value.Date < today)
                    k.Gecikme = (today - k.Teslim.Value.Date).Days;

                // An unknown material gets an empty code and a placeholder name built from its id,
                // and its MalzemeTuru is left as given.
                if (malzemeler.TryGetValue(k.MalzemeId, out var m))
                {
                    k.MalzemeKodu = m.Kodu ?? "";
                    k.MalzemeAdi = m.Adi ?? "";
                    k.MalzemeTuru = m.Turu;
                }
                else
                {
                    k.MalzemeKodu = "";
                    k.MalzemeAdi = "Malzeme " + k.MalzemeId;
                }
                if (string.IsNullOrWhiteSpace(k.Birim)) k.Birim = "Adet";

                // Customer fields are only set when the customer is found; otherwise they stay as
                // they were.
                if (cariler.TryGetValue(b.CariId, out var ca))
                {
                    k.CariKodu = ca.Kodu ?? "";
                    k.CariAdi = ca.Adi ?? "";
                }
                // The rep is only assigned when the PlasiyerId is found, and the stored name may
                // itself be null.
                if (plasiyerler.TryGetValue(b.PlasiyerId, out var pl)) k.Temsilci = pl;

                k.SiparisNo = GorunenNo(b.No, b.BelgeNo, b.SiparisId);
                k.SevkPlanlayan = b.SevkPlanlayan;
                k.Gerceklesme = b.Gerceklesme;
                // Gerceklesme 2 is read as partially shipped; any other value is shown as waiting.
                k.SiparisDurumu = b.Gerceklesme == 2 ? "Kısmen sevk" : "Bekliyor";
                k.SevkEngeli = b.SevkEngeli;
            }

            // Warnings only affect row text, status and sort order; they do not change how stock
            // or documents are allocated.
            UyarilariUygula(data.Uyarilar, kalemler);

            // The original dictionary keeps the full on-hand figure for display, while the copy is
            // drawn down as lines claim stock.
            var stok = data.Stok;
            var kalanStok = new Dictionary<int, decimal>(stok);
            // Only lines with something outstanding and that are not service cards compete for
            // stock. The earliest delivery wins, lines without a date go last, and ties are broken
            // by order id and then line id so the result does not depend on input order.
            var fifo = kalemler
                .Where(k => k.Bekleyen > Esik && k.MalzemeTuru != HizmetKarti)
                .OrderBy(k => k.Teslim ?? DateTime.MaxValue)
                .ThenBy(k => k.SiparisId)
                .ThenBy(k => k.DetayId)
                .ToList();
            foreach (var k in fifo)
            {
                // Stok shows the material's whole on-hand quantity, not what is left after earlier
                // lines; negative stock is shown as 0.
                stok.TryGetValue(k.MalzemeId, out var toplam);
                if (toplam < 0) toplam = 0;
                k.Stok = toplam;

                kalanStok.TryGetValue(k.MalzemeId, out var alınacak);
                if (alınacak < 0) alınacak = 0;

                // Each line takes the smaller of its outstanding quantity and the stock still
                // left. For example, with stock 10, a first line needing 6 gets 6, leaving 4; a
                // second line needing 7 gets 4 and has Eksik 3.
                var ayrılan = k.Bekleyen < alınacak ? k.Bekleyen : alınacak;
                kalanStok[k.MalzemeId] = alınacak - ayrılan;
                k.Ayrilan = ayrılan;
                k.Eksik = k.Bekleyen - ayrılan;
            }

            // Once Sorumlu set et — sonraki grupleme hepsinde calissin diye.
            foreach (var p in data.SatinAlmalar)
            {
                // Ekleyen wins when it is non-blank; otherwise the rep's name is looked up. A
                // failed TryGetValue leaves name null, which the next line turns into an empty
                // string.
                string? name = Temiz(p.Ekleyen);
                if (name.Length == 0 && p.PlasiyerId > 0)
                    data.Plasiyerler.TryGetValue(p.PlasiyerId, out name);
                p.Sorumlu = name ?? "";
                // Tedarikci is only filled when the supplier exists in the customer lookup.
                if (data.Cariler.TryGetValue(p.CariId, out var ca)) p.Tedarikci = ca.Adi ?? "";
            }

            // Purchase lines are grouped per material and sorted by due date (undated last) and
            // then order id. The lists hold the same PoSatir objects, so Kalan reductions carry
            // over from one sales line to the next.
            var poMap = data.SatinAlmalar
                .GroupBy(p => p.MalzemeId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(p => p.Termin ?? DateTime.MaxValue)
                          .ThenBy(p => p.SiparisId)
                          .ToList());

            // Satın alma: eksik miktar, malzemenin açık satınalma satırlarına
            // termin sırasıyla dağıtılır.
            foreach (var k in fifo.Where(k => k.Eksik > Esik))
            {
                // Sales lines are taken in FIFO order, so earlier-due lines claim purchase
                // quantities first.
                if (!poMap.TryGetValue(k.MalzemeId, out var list)) continue;

                var kalan = k.Eksik;
                foreach (var po in list)
                {
                    // Exhausted purchase lines are skipped, and the loop stops once the shortfall
                    // is covered.
                    if (po.Kalan <= Esik) continue;
                    if (kalan <= Esik) break;

                    // For example, with Eksik 5, a first purchase line with Kalan 3 gives 3, and a
                    // second with Kalan 4 gives 2 and keeps 2 for later sales lines. That produces
                    // two links.
                    var al = kalan < po.Kalan ? kalan : po.Kalan;
                    po.Kalan -= al;
                    kalan -= al;

                    k.Baglantilar.Add(new SiparisDarbogazBaglanti
                    {
                        Halka = "Satın alma",
                        BelgeNo = po.No,
                        Tarih = po.Termin,
                        Miktar = al,
                        Durum = po.Gecikti ? "Teslimat gecikti" : "Teslimat gelmedi"
                    });

                    // The first purchase line that gets linked becomes the line's headline
                    // purchase order, used for row routing and the summary text.
                    if (k.PoId == 0)
                    {
                        k.PoId = po.SiparisId;
                        k.PoNo = po.No;
                        k.PoTermin = po.Termin;
                        k.PoSorumlu = po.Sorumlu;
                        k.PoTedarikci = po.Tedarikci;
                        k.PoGecikti = po.Gecikti;
                    }
                }
            }

            // Work orders are matched against Eksik as it stood after stock allocation; purchase
            // coverage does not reduce Eksik, so a line linked to a purchase can still get a work
            // order.
            IsEmirleriniDagit(today, data.IsEmirleri, fifo);

            // Runs over all lines, including service lines and lines with nothing outstanding, so
            // their document links are still collected.
            BelgeBaglariniDoldur(data, kalemler);

            var sonuc = new List<SiparisDarbogazSatir>();
            // Each line adds zero, one or two rows.
            foreach (var k in kalemler)
                SonucUret(today, k, data.Receteler, sonuc);

            // Warned rows come first, then the largest delay, the earliest delivery (undated
            // last), the highest pending amount, and finally the order number.
            return sonuc
                .OrderByDescending(s => s.UyariVar)
                .ThenByDescending(s => s.GecikmeGunu)
                .ThenBy(s => s.TeslimTarihi ?? DateTime.MaxValue)
                .ThenByDescending(s => s.BekleyenTutar)
                .ThenBy(s => s.SiparisNo)
                .ToList();
        }

        /// <summary>
        /// Only lines with an outstanding quantity above the tolerance get a main row, and the
        /// first matching case wins. The cases in order are: a service line, full stock coverage,
        /// an assigned open work order, a purchase order that is late on either side, any linked
        /// purchase order, a producible material, and finally everything else. Shipment and service
        /// rows report Bekleyen; the shortage cases report Eksik.
        /// </summary>
        private static void SonucUret(DateTime today, Kalem k, HashSet<int> recete,
            List<SiparisDarbogazSatir> sonuc)
        {
            if (k.Bekleyen > Esik)
            {
                // Service lines never enter FIFO, so their Eksik is not used; they are routed to
                // sales with the full outstanding quantity.
                if (k.MalzemeTuru == HizmetKarti)
                    sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.BekleyenSevkiyat,
                        false, "Satış", k.Temsilci,
                        "Satış siparişini aç", SiparisDarbogazAcilis.SatisSiparisi,
                        k.Bekleyen, HizmetOzet(today, k)));
                else if (k.Eksik <= Esik)
                    sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.BekleyenSevkiyat,
                        false, "Depo", k.SevkPlanlayan,
                        "Sevkiyat hazırlamayı aç",
                        SiparisDarbogazAcilis.SevkiyatHazirlama,
                        k.Bekleyen, SevkiyatOzet(today, k)));
                else if (k.WoAcik)
                    sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.TamamlanmamisUretim,
                        true, "Üretim", k.WoSorumlu,
                        "İş emrini aç", SiparisDarbogazAcilis.IsEmri,
                        k.Eksik, UretimOzet(today, k)));
                else
                {
                    // A row is labelled a late purchase when either the sales line is past its
                    // delivery date or the purchase line itself is flagged late.
                    if (k.PoId > 0 && (k.Gecikme > 0 || k.PoGecikti))
                        sonuc.Add(SatirYap(today, k,
                            SiparisDarbogazEngel.GecikenSatinalma, true,
                            "Satın alma", k.PoSorumlu, "Satın alma siparişini aç",
                            SiparisDarbogazAcilis.SatinalmaSiparisi,
                            k.Eksik, SatinAlmaOzet(today, k)));
                    else if (k.PoId > 0)
                        sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.StokEksikligi,
                            true, "Satın alma", k.PoSorumlu,
                            "Satın alma siparişini aç",
                            SiparisDarbogazAcilis.SatinalmaSiparisi,
                            k.Eksik, SatinAlmaOzet(today, k)));
                    else if (recete.Contains(k.MalzemeId) ||
                             k.MalzemeTuru == 2 || k.MalzemeTuru == 3)
                        sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.StokEksikligi,
                            true, "Üretim", "", "İş emri oluşturulmalı",
                            SiparisDarbogazAcilis.SatisSiparisi,
                            k.Eksik, StokUretimOzet(today, k)));
                    else
                        sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.StokEksikligi,
                            true, "Satın alma", "", "Satın alma siparişi açılmalı",
                            SiparisDarbogazAcilis.SatisSiparisi,
                            k.Eksik, StokSatinAlmaOzet(today, k)));
                }
            }

            // This is a separate, additional row: the same line can also carry a shortage or
            // shipment row, and the two differ in the key's engel part.
            if (k.AcikIrsaliyeMiktar > Esik && k.Bekleyen > Esik)
                sonuc.Add(SatirYap(today, k, SiparisDarbogazEngel.FaturalanmamisSevk,
                    false, "Satış", k.Temsilci, "İrsaliyeyi faturalaştır",
                    SiparisDarbogazAcilis.Fatura, k.AcikIrsaliyeMiktar,
                    FaturaOzet(today, k)));
        }

        /// <summary>
        /// BekleyenTutar is the unit net multiplied by whichever quantity the caller passes, so a
        /// dispatch row values only the unbilled dispatched quantity. Every row built from the same
        /// line shares one Baglantilar list.
        /// </summary>
        private static SiparisDarbogazSatir SatirYap(
            DateTime today, Kalem k, SiparisDarbogazEngel engel,
            bool stokKontrol, string ekip, string? kisi,
            string islem, SiparisDarbogazAcilis acilis,
            decimal miktar, string ozet)
        {
            // Sorumlu: ekip + kişi (kişi yoksa sadece ekip).
            //
            // Anahtar {detayId}-{engelKodu}-{acikIrsaliyeFisId}: ayni detay
            // birden fazla halkaya (stok + fatura) dusebiliyor.
            var kisiTemiz = Temiz(kisi);
            // For example, team "Depo" with a blank person gives just "Depo"; with a name it gives
            // "Depo — " followed by the trimmed name.
            var sorumlu = ekip;
            if (kisiTemiz.Length > 0)
                sorumlu = ekip + " — " + kisiTemiz;

            // A warning takes precedence over partial shipment in the block status.
            var siparisDurum = "Açık";
            if (k.UyariVar) siparisDurum = "Blokeli";
            else if (k.Gerceklesme == 2) siparisDurum = "Kısmen";
            // The warning text is put in front of the summary on every row of a warned line.
            if (k.UyariVar)
                ozet = "Uyarı: " + k.Uyari + " " + ozet;

            return new SiparisDarbogazSatir
            {
                Anahtar = k.DetayId + "-" + ((int)engel) + "-" + k.AcikIrsaliyeFisId,
                EngelKodu = engel,
                Engel = EngelAdi(engel),
                StokKontroluneGiriyor = stokKontrol,
                SiparisId = k.SiparisId,
                SiparisDetayId = k.DetayId,
                SiparisNo = k.SiparisNo,
                CariKodu = k.CariKodu ?? "",
                CariAdi = k.CariAdi ?? "",
                MalzemeId = k.MalzemeId,
                MalzemeKodu = k.MalzemeKodu ?? "",
                MalzemeAdi = k.MalzemeAdi ?? "",
                Birim = k.Birim,
                GecikmeGunu = k.Gecikme,
                TeslimTarihi = k.Teslim,
                BekleyenMiktar = miktar,
                BekleyenTutar = k.BirimNet * miktar,
                StokMiktari = k.Stok,
                AyrilanStok = k.Ayrilan,
                EksikMiktar = k.Eksik,
                SorumluEkip = ekip,
                SorumluKisi = kisiTemiz,
                Sorumlu = sorumlu,
                Temsilci = k.Temsilci ?? "",
                SiparisDurumu = string.IsNullOrEmpty(k.SiparisDurumu) ? "Bekliyor" : k.SiparisDurumu!,
                BlokDurumu = siparisDurum,
                Uyari = k.Uyari ?? "",
                UyariVar = k.UyariVar,
                Islem = islem,
                Ozet = ozet,
                Acilis = acilis,
                SatinalmaSiparisId = k.PoId,
                IsEmriId = k.WoId,
                IrsaliyeFisId = k.AcikIrsaliyeFisId,
                Baglantilar = k.Baglantilar
            };
        }

        private static string EngelAdi(SiparisDarbogazEngel engel)
        {
            // Any value not listed maps to an empty name.
            return engel switch
            {
                SiparisDarbogazEngel.StokEksikligi => "Stok eksikliği",
                SiparisDarbogazEngel.GecikenSatinalma => "Geciken satın alma",
                SiparisDarbogazEngel.TamamlanmamisUretim => "Tamamlanmamış üretim",
                SiparisDarbogazEngel.BekleyenSevkiyat => "Bekleyen sevkiyat",
                SiparisDarbogazEngel.FaturalanmamisSevk => "Faturalanmamış sevk",
                _ => ""
            };
        }

        // Kısa kalem satırlı özetler.
        private static string Giris(DateTime today, Kalem k)
        {
            // Checks run in this order: no date, late, due today, future. For a date five days
            // ahead the result ends in "teslimine 5 gün var."
            if (k.Teslim == null)
                return k.SiparisNo + " siparişinin teslim tarihi yok.";
            if (k.Gecikme > 0)
                return k.SiparisNo + " siparişi " + k.Gecikme + " gün gecikti.";
            if (k.Teslim.Value.Date == today)
                return k.SiparisNo + " siparişinin teslimi bugün.";
            var kalan = (k.Teslim.Value.Date - today).Days;
            return k.SiparisNo + " siparişinin teslimine " + kalan + " gün var.";
        }

        // Format: "Sorumlu: depo (kişi). İşlem: sevkiyat hazırlamayı aç."
        // Kişi adı yoksa "Sorumlu: depo." — uydurmaz, blank bırakmaz.
        private static string Kapanis(string ekip, string? kisi, string islem)
        {
            // Lowercasing with the Turkish culture maps "İ" to "i" and "I" to "ı", so "İş emrini
            // aç" becomes "iş emrini aç". The person's name is trimmed but keeps its case.
            var trCulture = new CultureInfo("tr-TR");
            var ekipKucuk = (ekip ?? "").ToLower(trCulture);
            var islemKucuk = (islem ?? "").ToLower(trCulture);
            var sorumlu = string.IsNullOrWhiteSpace(kisi)
                ? "Sorumlu: " + ekipKucuk + "."
                : "Sorumlu: " + ekipKucuk + " (" + kisi!.Trim() + ").";
            // For example, ("Depo", "x", "Sevkiyat hazırlamayı aç") yields "Sorumlu: depo (x).
            // İşlem: sevkiyat hazırlamayı aç."
            return sorumlu + " İşlem: " + islemKucuk + ".";
        }

        // Miktar N2 + birim (birim yoksa "Adet").
        private static string MiktarYazi(decimal miktar, string? birim)
            => miktar.ToString("N2") + " " + (string.IsNullOrWhiteSpace(birim) ? "Adet" : birim);

        /// <summary>
        /// A blank material name is replaced with the generic word "ürün".
        /// </summary>
        private static string Urun(Kalem k)
            => string.IsNullOrWhiteSpace(k.MalzemeAdi) ? "ürün" : k.MalzemeAdi!.Trim();

        /// <summary>
        /// Shared by both purchase-linked row types. The purchase number is appended only when it
        /// is non-blank, and the quantity is the shortfall after stock.
        /// </summary>
        private static string SatinAlmaOzet(DateTime today, Kalem k)
        {
            var hedef = string.IsNullOrWhiteSpace(k.PoNo)
                ? "bağlı satın alma"
                : "bağlı satın alma " + k.PoNo;
            return Giris(today, k) + " " + MiktarYazi(k.Eksik, k.Birim) + " " + Urun(k) +
                " eksik; " + hedef + " teslimatı gelmemiş. " +
                Kapanis("Satın alma", k.PoSorumlu, "Satın alma siparişini aç");
        }

        /// <summary>
        /// " Plan bitişi geçmiş." is added only when the assigned work order's planned date is
        /// before today.
        /// </summary>
        private static string UretimOzet(DateTime today, Kalem k)
        {
            var hedef = string.IsNullOrWhiteSpace(k.WoNo)
                ? "bağlı iş emri"
                : "bağlı iş emri " + k.WoNo;
            var planB = "";
            if (k.WoPlan.HasValue && k.WoPlan.Value.Date < today)
                planB = " Plan bitişi geçmiş.";
            return Giris(today, k) + " " + MiktarYazi(k.Eksik, k.Birim) + " " + Urun(k) +
                " eksik; " + hedef + " tamamlanmamış." + planB + " " +
                Kapanis("Üretim", k.WoSorumlu, "İş emrini aç");
        }

        /// <summary>
        /// Uses the whole outstanding quantity, because in this case stock covers all of it.
        /// </summary>
        private static string SevkiyatOzet(DateTime today, Kalem k)
        {
            return Giris(today, k) + " " + MiktarYazi(k.Bekleyen, k.Birim) + " " + Urun(k) +
                " stokta karşılanıyor, sevkiyat bekliyor. " +
                Kapanis("Depo", k.SevkPlanlayan, "Sevkiyat hazırlamayı aç");
        }

        /// <summary>
        /// Service rows use the outstanding quantity and name the sales rep as the person
        /// responsible.
        /// </summary>
        private static string HizmetOzet(DateTime today, Kalem k)
        {
            return Giris(today, k) + " " + MiktarYazi(k.Bekleyen, k.Birim) + " " + Urun(k) +
                " hizmet kalemi kapanmamış. " +
                Kapanis("Satış", k.Temsilci, "Satış siparişini aç");
        }

        /// <summary>
        /// An empty person makes the closing text name only the team.
        /// </summary>
        private static string StokUretimOzet(DateTime today, Kalem k)
        {
            return Giris(today, k) + " " + MiktarYazi(k.Eksik, k.Birim) + " " + Urun(k) +
                " eksik; açık iş emri yok. " +
                Kapanis("Üretim", "", "İş emri oluşturulmalı");
        }

        /// <summary>
        /// Chosen when there is no stock cover, no purchase line and no production route.
        /// </summary>
        private static string StokSatinAlmaOzet(DateTime today, Kalem k)
        {
            return Giris(today, k) + " " + MiktarYazi(k.Eksik, k.Birim) + " " + Urun(k) +
                " eksik; karşılayacak stok ve satın alma yok. " +
                Kapanis("Satın alma", "", "Satın alma siparişi açılmalı");
        }

        /// <summary>
        /// The dispatch note number is added in parentheses only when it is known.
        /// </summary>
        private static string FaturaOzet(DateTime today, Kalem k)
        {
            var no = string.IsNullOrWhiteSpace(k.AcikIrsaliyeNo)
                ? ""
                : " (" + k.AcikIrsaliyeNo + ")";
            return Giris(today, k) + " " + MiktarYazi(k.AcikIrsaliyeMiktar, k.Birim) + " " + Urun(k) +
                " sevk edilmiş, faturası kesilmemiş" + no + ". " +
                Kapanis("Satış", k.Temsilci, "İrsaliyeyi faturalaştır");
        }

        // İş emirlerini kalemlere bağlar: önce detaya bağlı iş emirleri, sonra
        // aynı siparişin malzeme iş emri, en son siparişsiz stok iş emirleri.
        private static void IsEmirleriniDagit(
            DateTime today, List<WoSatir> isEmirleri, List<Kalem> fifo)
        {
            // Holds the work order ids that may no longer be matched in later passes. Pool work
            // orders are added only once their quantity is used up.
            var kullanilan = new HashSet<int>();

            foreach (var k in fifo)
            {
                // Pass 1 links every work order tied to this exact line, open ones first and then
                // by plan date (undated last). Closed and produced ones are linked too, for
                // history.
                var acikDetayIw = isEmirleri
                    .Where(w => w.SiparisDetayId == k.DetayId)
                    .OrderBy(w => w.Acik ? 0 : 1)
                    .ThenBy(w => w.Plan ?? DateTime.MaxValue)
                    .ToList();
                foreach (var dw in acikDetayIw)
                {
                    kullanilan.Add(dw.IsEmriId);
                    k.Baglantilar.Add(WoBag(today, dw));
                    // Only the first open work order tied to the line is assigned, so WoAcik
                    // becomes true.
                    if (k.WoId == 0 && dw.Acik)
                        WoAta(k, dw);
                }
            }

            // Pass 2 gives a line that is still short and has no open work order the first open,
            // unused work order for the same order and material that is not tied to a line. The
            // whole work order is consumed, whatever its quantity.
            foreach (var k in fifo.Where(k => k.Eksik > Esik && !k.WoAcik))
            {
                var match = isEmirleri.FirstOrDefault(w =>
                    w.Acik && !kullanilan.Contains(w.IsEmriId) &&
                    w.SiparisId == k.SiparisId &&
                    w.MalzemeId == k.MalzemeId &&
                    w.SiparisDetayId == 0);
                if (match != null)
                {
                    kullanilan.Add(match.IsEmriId);
                    k.Baglantilar.Add(WoBag(today, match));
                    WoAta(k, match);
                }
            }

            // Pass 3 draws from open pool work orders with no order or line, earliest plan first
            // (undated last). These are split by quantity.
            foreach (var k in fifo.Where(k => k.Eksik > Esik && !k.WoAcik))
            {
                var match = isEmirleri
                    .Where(w => w.Acik && !kullanilan.Contains(w.IsEmriId) &&
                        w.MalzemeId == k.MalzemeId &&
                        w.SiparisId == 0 &&
                        w.SiparisDetayId == 0 &&
                        w.Miktar > Esik)
                    .OrderBy(w => w.Plan ?? DateTime.MaxValue)
                    .FirstOrDefault();
                if (match != null)
                {
                    // For example, a pool order of 8 gives 5 to a line short by 5 and stays
                    // available with 3. The next line short by 4 then takes 3, and the order is
                    // marked used. Both lines end up assigned to the same work order.
                    var al = k.Eksik < match.Miktar ? k.Eksik : match.Miktar;
                    match.Miktar -= al;
                    if (match.Miktar <= Esik) kullanilan.Add(match.IsEmriId);
                    k.Baglantilar.Add(new SiparisDarbogazBaglanti
                    {
                        Halka = "Üretim",
                        BelgeNo = match.No,
                        Tarih = match.Plan,
                        Miktar = al,
                        Durum = match.Plan.HasValue && match.Plan.Value.Date < today ? "Gecikiyor" : "Açık"
                    });
                    WoAta(k, match);
                }
            }
        }

        /// <summary>
        /// Status precedence is produced, then closed, then overdue plan, then open. A negative
        /// quantity is shown as 0.
        /// </summary>
        private static SiparisDarbogazBaglanti WoBag(DateTime today, WoSatir wo)
        {
            var durum = wo.Uretildi ? "Üretildi" :
                wo.Kapatildi ? "Kapatıldı" :
                wo.Plan.HasValue && wo.Plan.Value.Date < today ? "Gecikiyor" : "Açık";
            return new SiparisDarbogazBaglanti
            {
                Halka = "Üretim",
                BelgeNo = wo.No,
                Tarih = wo.Plan,
                Miktar = wo.Miktar < 0 ? 0 : wo.Miktar,
                Durum = durum
            };
        }

        /// <summary>
        /// Every caller here passes an open work order, so WoAcik is set to true and the line is
        /// routed to the incomplete-production row.
        /// </summary>
        private static void WoAta(Kalem kalem, WoSatir wo)
        {
            kalem.WoId = wo.IsEmriId;
            kalem.WoNo = wo.No;
            kalem.WoPlan = wo.Plan;
            kalem.WoSorumlu = wo.Sorumlu;
            kalem.WoAcik = wo.Acik;
        }

        /// <summary>
        /// Order-level warnings (DetayId 0) apply to every line of the order, and line-level ones
        /// only to their own line. Identical texts are kept once. The header's shipping block text
        /// is used only when no warning applies.
        /// </summary>
        private static void UyarilariUygula(List<UyariBilgi> warnings, List<Kalem> kalemler)
        {
            var warningsBySipId = warnings.GroupBy(u => u.SiparisId)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var k in kalemler)
            {
                var notlar = new List<string>();
                if (warningsBySipId.TryGetValue(k.SiparisId, out var group))
                {
                    foreach (var u in group)
                    {
                        if (u.DetayId != 0 && u.DetayId != k.DetayId) continue;
                        var not = UyariMetni(u.Baslik, u.Detay);
                        if (not.Length > 0 && !notlar.Contains(not)) notlar.Add(not);
                    }
                }

                if (notlar.Count == 0)
                {
                    var ana = Temiz(k.SevkEngeli);
                    if (ana.Length > 0) notlar.Add(ana);
                }

                if (notlar.Count == 0) continue;

                k.UyariVar = true;
                // At most three notes are shown. For example, five notes give "a | b | c (+2)".
                k.Uyari = notlar.Count <= 3
                    ? string.Join(" | ", notlar.ToArray())
                    : string.Join(" | ", notlar.GetRange(0, 3).ToArray()) +
                      " (+" + (notlar.Count - 3) + ")";
            }
        }

        // "Başlık: Detay" biçimi — detay başlığın tekrarıysa yalnız başlık.
        private static string UyariMetni(string? baslik, string? detay)
        {
            // For example, ("A", "A") gives "A", ("A", "B") gives "A: B", and ("", "B") gives "B".
            var b = Temiz(baslik);
            var d = Temiz(detay);
            if (b.Length == 0) return d;
            if (d.Length == 0 || d == b) return b;
            return b + ": " + d;
        }

        /// <summary>
        /// Movements are matched to the first line with their detail id; movements for unknown
        /// details are skipped. The quantity is taken without its sign. Type 18 looks up a dispatch
        /// note, and any other type looks up an invoice. Documents whose Durumu is 1 add nothing.
        /// </summary>
        private static void BelgeBaglariniDoldur(Snapshot data, List<Kalem> kalemler)
        {
            var kalemlerByDet = kalemler
                .GroupBy(k => k.DetayId)
                .ToDictionary(g => g.Key, g => g.First());
            foreach (var l in data.Hareketler)
            {
                if (!kalemlerByDet.TryGetValue(l.SiparisDetayId, out var k)) continue;
                var miktar = l.Ana < 0 ? -l.Ana : l.Ana;

                if (l.Turu == 18)
                {
                    if (data.Fisler.TryGetValue(l.BelgeId, out var f) && f.Durumu != 1)
                    {
                        // A dispatch is open when it has no invoice id and is not marked as never
                        // billable.
                        bool ack = (f.FaturaId <= 0 && !f.Faturalanmaz && f.Durumu != 1);
                        var durum = f.Faturalanmaz ? "Faturalanmayacak"
                            : f.FaturaId > 0 ? "Faturalandı" : "Faturalanmadı";
                        k.Baglantilar.Add(new SiparisDarbogazBaglanti
                        {
                            Halka = "Sevkiyat",
                            BelgeNo = string.IsNullOrWhiteSpace(f.No) ? l.No : f.No,
                            Tarih = f.Tarih ?? l.Tarih,
                            Miktar = miktar,
                            Durum = durum
                        });
                        if (ack)
                        {
                            // Open quantities add up over all open dispatch movements of the line.
                            // The id and number of the first one found are kept for the row key
                            // and text.
                            k.AcikIrsaliyeMiktar += miktar;
                            if (k.AcikIrsaliyeFisId == 0)
                            {
                                k.AcikIrsaliyeFisId = f.Id;
                                k.AcikIrsaliyeNo = string.IsNullOrWhiteSpace(f.No) ? l.No : f.No;
                            }
                        }
                    }
                }
                else
                {
                    // Invoice movements only add a link; they never change the open dispatch
                    // quantity.
                    if (data.Faturalar.TryGetValue(l.BelgeId, out var fat) && fat.Durumu != 1)
                    {
                        k.Baglantilar.Add(new SiparisDarbogazBaglanti
                        {
                            Halka = "Fatura",
                            BelgeNo = string.IsNullOrWhiteSpace(fat.No) ? l.No : fat.No,
                            Tarih = fat.Tarih ?? l.Tarih,
                            Miktar = miktar,
                            Durum = "Faturalandı"
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Prefers No, then BelgeNo, then the id, each trimmed. For example, a blank No, a null
        /// BelgeNo and id 42 give "42".
        /// </summary>
        private static string GorunenNo(string? no, string? belgeNo, int id)
        {
            if (string.IsNullOrWhiteSpace(no))
                return string.IsNullOrWhiteSpace(belgeNo) ? id.ToString() : belgeNo!.Trim();
            return no!.Trim();
        }

        /// <summary>
        /// Null becomes an empty string, so callers can test Length without a null check.
        /// </summary>
        private static string Temiz(string? value) => value?.Trim() ?? "";

        // Sipariş başlığı.
        public class Baslik
        {
            public int SiparisId { get; set; }
            public string? No { get; set; }
            public string? BelgeNo { get; set; }
            public int CariId { get; set; }
            public int PlasiyerId { get; set; }
            /// <summary>
            /// The value 2 is read as partially shipped.
            /// </summary>
            public int Gerceklesme { get; set; }
            public DateTime? Termin { get; set; }
            public DateTime? Istenilen { get; set; }
            public DateTime? Vade { get; set; }
            // Sevkiyatı kimin planlayacağı — boşsa sorumlu yok.
            public string? SevkPlanlayan { get; set; }
            // Teslim/sevk önünde duran engel metni.
            public string? SevkEngeli { get; set; }
        }

        // Satış siparişi kalemi.
        public class Kalem
        {
            public int DetayId { get; set; }
            public int SiparisId { get; set; }
            public int MalzemeId { get; set; }
            // 2/3 üretilebilir ürün, 4 hizmet.
            public short MalzemeTuru { get; set; }
            public string? MalzemeKodu { get; set; }
            public string? MalzemeAdi { get; set; }
            public string? Birim { get; set; }
            public string? SiparisNo { get; set; }
            public string? CariKodu { get; set; }
            public string? CariAdi { get; set; }
            public string? Temsilci { get; set; }
            // Sevkiyatı planlayan kişi.
            public string? SevkPlanlayan { get; set; }
            // Teslim/sevk önündeki engel metni.
            public string? SevkEngeli { get; set; }
            public int Gerceklesme { get; set; }
            public string? SiparisDurumu { get; set; }
            public string? Uyari { get; set; }
            public bool UyariVar { get; set; }
            public decimal Ana { get; set; }
            /// <summary>
            /// The outstanding quantity is supplied by the caller. It drives FIFO entry and the
            /// main row, and is the quantity used for shipment rows.
            /// </summary>
            public decimal Bekleyen { get; set; }
            /// <summary>
            /// Multiplied by each row's quantity to give BekleyenTutar.
            /// </summary>
            public decimal BirimNet { get; set; }
            public DateTime? TalepTermin { get; set; }
            public DateTime? Teslim { get; set; }
            /// <summary>
            /// The number of days the delivery date lies before the calculation date; it stays 0
            /// when the line is not late.
            /// </summary>
            public int Gecikme { get; set; }
            // Stok/ayrılan/eksik (FIFO).
            public decimal Stok { get; set; }
            public decimal Ayrilan { get; set; }
            public decimal Eksik { get; set; }
            // Bu kalem icin eslesen ilk satinalma satiri.
            public int PoId { get; set; }
            public string? PoNo { get; set; }
            public DateTime? PoTermin { get; set; }
            public string? PoSorumlu { get; set; }
            public string? PoTedarikci { get; set; }
            public bool PoGecikti { get; set; }
            // Kaleme atanan açık iş emri. WoId=0 = yok.
            public int WoId { get; set; }
            public string? WoNo { get; set; }
            public DateTime? WoPlan { get; set; }
            public string? WoSorumlu { get; set; }
            public bool WoAcik { get; set; }
            // Kesilmis ama faturalanmamis irsaliye miktari.
            public int AcikIrsaliyeFisId { get; set; }
            public string? AcikIrsaliyeNo { get; set; }
            public decimal AcikIrsaliyeMiktar { get; set; }
            // Bağlantı zinciri (satın alma, üretim, sevkiyat, fatura).
            public List<SiparisDarbogazBaglanti> Baglantilar { get; set; }
        }
        /// <summary>
        /// Turu is copied into Kalem.MalzemeTuru and decides service versus producible routing.
        /// </summary>
        public class MalBilgi { public int MalzemeId { get; set; } public string? Kodu { get; set; } public string? Adi { get; set; } public short Turu { get; set; } }
        public class CariBilgi { public int CariId { get; set; } public string? Kodu { get; set; } public string? Adi { get; set; } }
        // Satınalma siparişi başlığı.
        public class PoBas
        {
            public int SiparisId { get; set; }
            public string? No { get; set; }
            public string? BelgeNo { get; set; }
            public int CariId { get; set; }
            public int PlasiyerId { get; set; }
            public DateTime? Termin { get; set; }
            public DateTime? Istenilen { get; set; }
            public DateTime? Vade { get; set; }
            // Satınalma siparişini açan kişi.
            public string? Ekleyen { get; set; }
        }

        // Satınalma siparisi satiri.
        // Sorumlu cozumlenmis: Ekleyen dolu ise o, degilse Plasiyer ismi.
        public class PoSatir
        {
            public int SiparisId { get; set; }
            public string? No { get; set; }
            public int MalzemeId { get; set; }
            public int CariId { get; set; }
            public int PlasiyerId { get; set; }
            public string? Ekleyen { get; set; }
            public string? Sorumlu { get; set; }
            public string? Tedarikci { get; set; }
            public DateTime? Termin { get; set; }
            /// <summary>
            /// Supplied by the caller. It makes the row a late purchase and gives the link the
            /// "Teslimat gecikti" status.
            /// </summary>
            public bool Gecikti { get; set; }
            /// <summary>
            /// The open quantity, reduced in place as sales lines claim it.
            /// </summary>
            public decimal Kalan { get; set; }
        }
        // Üretim halkası: malzeme bazlı üretim emri + sorumlu.
        public class WoSatir
        {
            public int IsEmriId { get; set; }
            public string? No { get; set; }
            public int MalzemeId { get; set; }
            public int SiparisId { get; set; }
            public int SiparisDetayId { get; set; }
            /// <summary>
            /// For pool work orders this is reduced in place during pass 3.
            /// </summary>
            public decimal Miktar { get; set; }
            public DateTime? Plan { get; set; }
            public string? Sorumlu { get; set; }
            public bool Acik { get; set; }
            public bool Uretildi { get; set; }
            public bool Kapatildi { get; set; }
        }
        /// <summary>
        /// Durumu 1 is excluded, a positive FaturaId means billed, and Faturalanmaz means the note
        /// will never be billed.
        /// </summary>
        public class FisBas { public int Id { get; set; } public string? No { get; set; } public DateTime? Tarih { get; set; } public int FaturaId { get; set; } public short Durumu { get; set; } public bool Faturalanmaz { get; set; } }
        /// <summary>
        /// Looked up in Faturalar by the movement's BelgeId.
        /// </summary>
        public class FatBas { public int BelgeId { get; set; } public string? No { get; set; } public DateTime? Tarih { get; set; } public short Durumu { get; set; } }
        // Hem sipariş-bazlı (DetayId=0) hem detay-bazlı (DetayId!=0) uyarı desteklenir.
        public class UyariBilgi { public int SiparisId { get; set; } public int DetayId { get; set; } public string? Baslik { get; set; } public string? Detay { get; set; } }

        // Sipariş detayına bağlı belge hareketi (Turu=18 irsaliye, diğerleri fatura).
        public class BelgeSatir
        {
            /// <summary>
            /// Ana is reported without its sign, and Turu 18 selects the dispatch-note path.
            /// </summary>
            public int Id { get; set; }
            public int BelgeId { get; set; }
            public short Turu { get; set; }
            public int SiparisDetayId { get; set; }
            public decimal Ana { get; set; }
            public DateTime? Tarih { get; set; }
            public string? No { get; set; }
        }

        /// <summary>
        /// Every collection starts empty, so an untouched snapshot yields an empty result instead
        /// of null errors.
        /// </summary>
        public sealed class Snapshot
        {
            public List<Baslik> Basliklar { get; set; } = new List<Baslik>();
            public List<Kalem> Kalemler { get; set; } = new List<Kalem>();
            public Dictionary<int, MalBilgi> Malzemeler { get; set; } = new Dictionary<int, MalBilgi>();
            public Dictionary<int, CariBilgi> Cariler { get; set; } = new Dictionary<int, CariBilgi>();
            public Dictionary<int, string?> Plasiyerler { get; set; } = new Dictionary<int, string?>();
            /// <summary>
            /// Keyed by material id. Negative on-hand values are treated as 0 during allocation.
            /// </summary>
            public Dictionary<int, decimal> Stok { get; set; } = new Dictionary<int, decimal>();
            public List<PoSatir> SatinAlmalar { get; set; } = new List<PoSatir>();
            public List<WoSatir> IsEmirleri { get; set; } = new List<WoSatir>();
            /// <summary>
            /// Material ids in this set are treated as producible when routing shortage rows.
            /// </summary>
            public HashSet<int> Receteler { get; set; } = new HashSet<int>();
            public List<UyariBilgi> Uyarilar { get; set; } = new List<UyariBilgi>();
            public List<BelgeSatir> Hareketler { get; set; } = new List<BelgeSatir>();
            public Dictionary<int, FisBas> Fisler { get; set; } = new Dictionary<int, FisBas>();
            public Dictionary<int, FatBas> Faturalar { get; set; } = new Dictionary<int, FatBas>();
        }
    }
}
