/*
 * Computes the production cost of a product tree and returns a MaliyetResult whose RaporDetay
 * holds one Kalem per tree row, routing operation, recipe component and subtree row, along with
 * totals and currency-converted figures. MaliyetGoster is the entry point: it creates raporsonuc,
 * reads two exchange rates, prices each row of the tree, and sums the detail lines flagged
 * MaliyetEtken. Rows are priced through MaliyetGetir and MaliyetGetirAlt, variant rows recurse
 * through AltAgacMaliyetiGetir, and the two operation methods price minutes against per-minute
 * rates. Every helper appends to the shared raporsonuc, so each one relies on MaliyetGoster having
 * created it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application
{
    /// <summary>
    /// The engine keeps per-call state in the public fields raporsonuc and AlKalemlerMaliyeti, and
    /// MaliyetGoster reinitialises both. Two calls running at the same time on one instance would
    /// therefore write their detail lines into the same report.
    /// </summary>
    public sealed class ProductTreeCostEngine
    {
        /// <summary>
        /// Shared context passed to every method. Each method wraps it in a using block, so nested
        /// calls dispose it before their caller finishes. With the shown empty Dispose, the lists
        /// stay readable after that.
        /// </summary>
        private Erp_EntitiyEntities data;
        /// <summary>
        /// Source of exchange rates, last prices, FIFO prices and defined costs. Its Now is the
        /// reference date for the lookups here; only the dollar-indexed cost type also reads a rate
        /// at a last price's own date.
        /// </summary>
        private Prices prices;

        /// <summary>
        /// Report of the latest MaliyetGoster call. The helper methods add their lines to its
        /// RaporDetay, so a helper called before MaliyetGoster has no list to add to.
        /// </summary>
        public MaliyetResult raporsonuc;
        public decimal AlKalemlerMaliyeti = 0m;

        /// <summary>
        /// Stores both sources as given. The first method call's using block disposes the context,
        /// which the shown empty Dispose leaves usable.
        /// </summary>
        public ProductTreeCostEngine(Erp_EntitiyEntities data, Prices prices)
        {
            this.data = data;
            this.prices = prices;
        }
        /// <summary>
        /// Builds the cost report for the tree with the given Id under cost type MaliyetTuru, using
        /// codes 1 to 5 as handled in MaliyetGetirAlt. A positive id with no matching tree throws a
        /// NullReferenceException instead of returning an empty result. The report totals are not
        /// built from the helpers' return values. They are recomputed at the end from every
        /// RaporDetay line whose MaliyetEtken is true, including the lines the helpers add during
        /// this call.
        /// </summary>
        public MaliyetResult MaliyetGoster(int id, int MaliyetTuru, bool MaliyetGuncelle, bool RaporGoster)
        {
            // Both shared fields are reset here, so each call starts a fresh report and drops any
            // earlier result from the engine.
            AlKalemlerMaliyeti = 0;
            raporsonuc = new MaliyetResult();

            using (Erp_EntitiyEntities ctx = data)
            {
                // Both stay null when id is zero or less; the whole block is then skipped and an
                // empty result with zero totals is returned.
                UrunAgaclari ua = null;
                Malzeme mu = null;

                if (id > 0)
                {
                    // FirstOrDefault gives null when nothing matches. A missing main material
                    // leaves mu null, and the name and code copy near the end then throws, outside
                    // any try.
                    ua = ctx.UrunAgaclari.Where(p => p.Id == id).FirstOrDefault();
                    mu = ctx.Malzemeler.Where(u => u.MalzemeId == ua.AnaMalzemeId).FirstOrDefault();

                    // Deferred in-memory query over this tree's rows, with each row's material
                    // type looked up as it goes. It runs as the foreach enumerates it, and a row
                    // whose MalzemeId has no material throws a NullReferenceException from the
                    // Turu lookup.
                    var varyantMalzemeData =
                        from det in ctx.UrunAgaciDetaylari
                        where det.AgacId == ua.Id
                        select new
                        {
                            det.Id,
                            det.MalzemeId,
                            det.BrutMiktar,
                            det.NetMiktar,
                            det.BrmCarpan,
                            det.HizmetFiyat,
                            det.HizmetKalemi,
                            det.Brm,
                            MalzemeTuru = ctx.Malzemeler.Where(m => m.MalzemeId == det.MalzemeId).FirstOrDefault().Turu
                        };

                    // These totals are filled only from the detail lines after the loop, never
                    // incrementally.
                    decimal ToplamMaliyet = 0;
                    decimal ToplamMaliyetMalzeme = 0;
                    decimal ToplamMaliyetOperasyon = 0;

                    decimal UsdKuru = 0;
                    // Buying rate for currency code 2 on the date of prices.Now; the third
                    // argument is ignored by the shown Prices. A missing rate comes back as 0, and
                    // every division by this rate in this class sits inside a try, so a zero rate
                    // leaves the converted fields at 0.
                    try { UsdKuru = prices.KurAlisGetir(prices.Now, 2, 10); } catch { }

                    decimal EuroKuru = 0;
                    // Same lookup for currency code 3, used only to divide euro figures.
                    try { EuroKuru = prices.KurAlisGetir(prices.Now, 3, 10); } catch { }

                    try
                    {
                        // Matters for its side effect: MaliyetHesaplaOperasyonu adds an Operasyon
                        // line with MaliyetEtken true for each routing step of this tree, so the
                        // tree's own operation costs reach the totals through the sum after the
                        // loop. If Miktar is null the call never runs and no operation lines
                        // appear. A null BirimCarpan throws only after the lines are already
                        // added.
                        decimal yy = MaliyetHesaplaOperasyonu(ua.Id, MaliyetTuru, UsdKuru, ua.Miktar.Value, EuroKuru) * ua.BirimCarpan.Value;
                    }
                    catch { }

                    // Creates one Kalem per tree row, priced one of three ways: as a service, as a
                    // variant row of material type 2, 3 or 10, or as a plain material.
                    foreach (var det in varyantMalzemeData)
                    {
                        Kalem varkalem = new Kalem();

                        // Hizmet Kalemi Mi ?
                        varkalem.KalemTuru = "Ağaç Detayı";

                        var aktifkalemmalze = ctx.Malzemeler.Where(u => u.MalzemeId == det.MalzemeId).FirstOrDefault();

                        varkalem.Kod = aktifkalemmalze.Kodu;
                        varkalem.Aciklama = aktifkalemmalze.Adi;
                        varkalem.Miktar = det.BrutMiktar.Value;
                        varkalem.AnaAgacAdi = ua.Adi;
                        varkalem.Brm = det.Brm;
                        // Row cost in local currency. It stays 0 when a branch's try fails, and
                        // that 0 is what ToplamMaliyet receives below.
                        decimal enson =0;
                        // Service row. A positive cost from MaliyetGetir wins; otherwise the fixed
                        // service price times gross quantity is used. For example, HizmetFiyat 2.5
                        // and BrutMiktar 4 give 10 when MaliyetGetir returns 0. A null BrmCarpan
                        // counts as 1 here, unlike the other branches. The common tail below
                        // overwrites the total and unit cost, but MaliyetEtken and the two cost
                        // splits set here remain.
                        if (Convert.ToBoolean(det.HizmetKalemi))
                        {
                            try
                            {
                                decimal hizmeteson = MaliyetGetir(MaliyetTuru, det.MalzemeId.Value,
                                    det.BrutMiktar.Value,
                                    det.BrmCarpan == null ? 1 : det.BrmCarpan.Value, UsdKuru, EuroKuru);

                                if (hizmeteson>0) { enson = hizmeteson; } 
                                else 
                                { 
                                    enson = det.HizmetFiyat.Value * det.BrutMiktar.Value; 
                                }
                                  

                                // A zero gross quantity throws DivideByZeroException here, before
                                // the flags are written. The line then keeps MaliyetEtken false
                                // and stays out of the totals.
                                varkalem.BrmMaliyet = enson / det.BrutMiktar.Value;
                                varkalem.ToplamMaliyet = enson;
                                varkalem.MaliyetEtken = true;
                                varkalem.ToplamMaliyetOperasyon = enson;
                                varkalem.ToplamMaliyetMalzeme = 0;
                            }
                            catch { }
                        }
                        // Varyant Malzeme Hesabı? 
                        else if (det.MalzemeTuru == 2 || det.MalzemeTuru == 3 || det.MalzemeTuru == 10)
                        {
                            // Set as soon as a subtree is found, so a failure inside the subtree
                            // calls does not fall back to plain pricing; it leaves the row cost at
                            // 0.
                            bool AltAgacIleHesaplandi = false;

                            var x = aktifkalemmalze?.MalzemeId;
                            if (x != null)
                            {

                                // Takes the first active tree for the material. If several are
                                // active, list order decides which one is used.
                                var varyant_maliyet_satirdaki_agac = ctx.UrunAgaclari.Where(a => a.AnaMalzemeId == x && a.Aktif == true).FirstOrDefault();

                                if (varyant_maliyet_satirdaki_agac != null)
                                {
                                    AltAgacIleHesaplandi = true;

                                    try
                                    {
                                        // Subtree cost for BrutMiktar units at level 1, scaled by
                                        // the row's BrmCarpan. For example, a subtree returning 40
                                        // with BrmCarpan 2 gives 80. A null BrmCarpan throws after
                                        // the subtree has already added its lines, and the catch
                                        // leaves enson at 0.
                                        enson = enson + AltAgacMaliyetiGetir(
                                            varyant_maliyet_satirdaki_agac.Id, UsdKuru, MaliyetTuru, true, 1,
                                            det.BrutMiktar.Value, EuroKuru)
                                            * det.BrmCarpan.Value;
                                    }
                                    catch { }

                                    try
                                    {
                                        // Used for its side effect: the subtree's operation lines
                                        // are added, flagged true, for the row's gross quantity,
                                        // and they count directly in the totals.
                                        decimal hi = MaliyetHesaplaOperasyonu(
                                            varyant_maliyet_satirdaki_agac.Id, MaliyetTuru, UsdKuru,
                                            det.BrutMiktar.Value, EuroKuru)
                                            * det.BrmCarpan.Value;
                                    }
                                    catch { }

                                    // This summary line is left out of the totals, because the
                                    // lines added by the two calls above already carry the
                                    // subtree's cost.
                                    varkalem.MaliyetEtken = false;
                                }
                            }

                            // Only reached when no active subtree exists. A null BrmCarpan on this
                            // path throws outside any try and aborts the whole report.
                            if (!AltAgacIleHesaplandi)
                            {
                                enson = MaliyetGetir(MaliyetTuru, det.MalzemeId.Value,
                                    det.BrutMiktar.Value, det.BrmCarpan.Value,
                                    UsdKuru, EuroKuru);
                                varkalem.MaliyetEtken = true;

                                varkalem.ToplamMaliyetOperasyon = 0;
                                varkalem.ToplamMaliyetMalzeme = enson;
                            }
                        }
                        else
                        {
                            // Plain material row. The whole MaliyetGetir result counts as material
                            // cost, including any simple-operation cost it folds in. A null
                            // BrmCarpan throws outside any try.
                            enson = MaliyetGetir(MaliyetTuru, det.MalzemeId.Value,
                                                 det.BrutMiktar.Value, det.BrmCarpan.Value,
                                                 UsdKuru, EuroKuru);
                            varkalem.MaliyetEtken = true;

                            varkalem.ToplamMaliyetOperasyon = 0;
                            varkalem.ToplamMaliyetMalzeme = enson;
                        }

                        // Common tail for every branch. Quantity, total and unit cost are all
                        // taken from the gross quantity and enson, so a zero quantity only leaves
                        // BrmMaliyet at 0 through the catch.
                        varkalem.Miktar = det.BrutMiktar.Value;
                        varkalem.ToplamMaliyet = enson;
                        try { varkalem.BrmMaliyet = varkalem.ToplamMaliyet / varkalem.Miktar; } catch { }

                        try
                        {
                            // Divides by the rates read at the start. If only the dollar rate is
                            // 0, the euro total is already set before the throw; if the euro rate
                            // is 0, neither converted total is set.
                            varkalem.ToplamMaliyetEur = varkalem.ToplamMaliyet / EuroKuru;
                            varkalem.ToplamMaliyetUsd = varkalem.ToplamMaliyet / UsdKuru;
                        }
                        catch { }

                        // Added after its own pricing, so the lines that helpers add for this row
                        // (recipe components, subtree rows, operations) appear in RaporDetay
                        // before the row that caused them.
                        raporsonuc.RaporDetay.Add(varkalem);
                    }

                    // Only flagged lines count. Summary lines whose cost is also spread over child
                    // lines are flagged false, or their child lines are, so that cost is taken
                    // from only one of them.
                    ToplamMaliyet = raporsonuc.RaporDetay.Where(w => w.MaliyetEtken).Sum(s => s.ToplamMaliyet);
                    ToplamMaliyetMalzeme = raporsonuc.RaporDetay.Where(w => w.MaliyetEtken).Sum(s => s.ToplamMaliyetMalzeme);
                    ToplamMaliyetOperasyon = raporsonuc.RaporDetay.Where(w => w.MaliyetEtken).Sum(s => s.ToplamMaliyetOperasyon);

                    raporsonuc.ToplamMaliyet = ToplamMaliyet;
                    raporsonuc.ToplamMaliyetMalzeme = ToplamMaliyetMalzeme;
                    raporsonuc.ToplamMaliyetOperasyon = ToplamMaliyetOperasyon;

                    try { raporsonuc.EurKuru = EuroKuru; } catch { }
                    try { raporsonuc.UsdKuru = UsdKuru; } catch { }

                    try
                    {
                        // The produced quantity defaults to 1 and is replaced by the tree's Miktar
                        // when it has a value; a null Miktar keeps 1 through the catch.
                        raporsonuc.UretilecekMiktar = 1;
                        raporsonuc.UretilecekMiktar = ua.Miktar.Value;
                    }
                    catch { }

                    // No guard here: a Miktar of 0 throws DivideByZeroException out of the method.
                    // For example, a total of 250 with Miktar 10 gives a unit cost of 25.
                    raporsonuc.BirimMaliyeti = (raporsonuc.ToplamMaliyet / raporsonuc.UretilecekMiktar);

                    // Unit cost in each currency; a zero rate leaves the field at 0.
                    try { raporsonuc.BirimMaliyetiDovizliEur = raporsonuc.BirimMaliyeti / EuroKuru; } catch { }
                    try { raporsonuc.BirimMaliyetiDovizliUsd = raporsonuc.BirimMaliyeti / UsdKuru; } catch { }

                    raporsonuc.UretilecekBrm = ua.Birim;
                    raporsonuc.UretilecekMalzemeAdi = mu.Adi;
                    raporsonuc.UretilecekMalzemeKodu = mu.Kodu;
                    raporsonuc.UrunAgacAciklama = ua.Aciklama;
                    raporsonuc.UrunAgacAdi = ua.Adi;
                    raporsonuc.UrunAgacNo = ua.No;
                    // A null Tarih throws here. By then the totals are already written to
                    // raporsonuc, which stays reachable through the public field.
                    raporsonuc.UrunAgacTarihi = ua.Tarih.Value;
                }



                // For an id of zero or less, this is the freshly created empty result.
                return raporsonuc;
            }
        }

        /// <summary>
        /// Display label for a cost type code as handled by MaliyetGetirAlt. Codes outside 1 to 5
        /// give an empty string.
        /// </summary>
        public string MaliyetTuruGetir(int TurKodu)
        {
            string maliyetAlanAdi = "";

            if (TurKodu == 1)
                maliyetAlanAdi = "Fifo Maliyet";
            else if (TurKodu == 2)
                maliyetAlanAdi = "Son Alış Maliyeti";
            else if (TurKodu == 3)
                maliyetAlanAdi = "Döviz Endeksli Maliyet";
            else if (TurKodu == 4)
                maliyetAlanAdi = "Tanımlı Maliyet";
            else if (TurKodu == 5)
                maliyetAlanAdi = "Otomatik Maliyet";

            return maliyetAlanAdi;
        }

        /// <summary>
        /// Prices one material directly, without its recipe or operations, and adds no report
        /// lines. The result is BrutMiktar × BrmCarpan × a unit price chosen by MaliyetTuru.
        /// Unknown cost type codes return 0. DolarkuruSimdi is read only by cost type 3.
        /// </summary>
        public decimal MaliyetGetirAlt(int MaliyetTuru, int MalzemeId, decimal BrutMiktar, decimal BrmCarpan,
                                       decimal DolarkuruSimdi)
        {
            decimal ToplamMaliyet = 0;
            decimal sonalis = 0;
            // Date of the reference price found below; cost type 3 reads the historical rate on
            // this date.
            DateTime sontarih = DateTime.MinValue;

            // Fallback chain for the reference price. Four lookups are tried in order, and the
            // first nonzero price stops the chain; each lookup is called twice, once for the price
            // and once for the date. With the shown Prices, a missing entry returns price 0 dated
            // prices.Now, so when nothing is found sonalis ends at 0 and sontarih at prices.Now.
            try { sonalis = prices.StokSonAlisFiyatiGetirNesne(MalzemeId, prices.Now).Fiyat; sontarih = prices.StokSonAlisFiyatiGetirNesne(MalzemeId, prices.Now).Tarih; } catch { }
            if (sonalis == 0)
            {
                try { sonalis = prices.StokSonUretimdenGirisFiyatiGetirNesne(MalzemeId, prices.Now).Fiyat; sontarih = prices.StokSonUretimdenGirisFiyatiGetirNesne(MalzemeId, prices.Now).Tarih; } catch { }
            }
            if (sonalis == 0)
            {
                try { sonalis = prices.StokSonDepoGirisFisiSayimFazlasiGirisFiyatiGetirNesne(MalzemeId, prices.Now).Fiyat; sontarih = prices.StokSonDepoGirisFisiSayimFazlasiGirisFiyatiGetirNesne(MalzemeId, prices.Now).Tarih; } catch { }
            }
            if (sonalis == 0)
            {
                try { sonalis = prices.StokSonDevirGirisFiyatiGetirNesne(MalzemeId, prices.Now).Fiyat; sontarih = prices.StokSonDevirGirisFiyatiGetirNesne(MalzemeId, prices.Now).Tarih; } catch { }
            }

            // FIFO
            if (MaliyetTuru == 1)
            {
                // FIFO unit price, read outside any try; the extra arguments are ignored by the
                // shown Prices.
                decimal f = prices.StokFifoDegeriGetirBrmFiyat(MalzemeId, prices.Now, "", "", false);
                try { ToplamMaliyet = Convert.ToDecimal(BrutMiktar) * Convert.ToDecimal(BrmCarpan) * f; } catch { }
            }
            // Son Alış
            else if (MaliyetTuru == 2)
            {
                // Cost from the reference price; 0 when the fallback chain found nothing.
                try { ToplamMaliyet = Convert.ToDecimal(BrutMiktar) * Convert.ToDecimal(BrmCarpan) * sonalis; } catch { }
            }
            // Döviz Endeksli
            else if (MaliyetTuru == 3)
            {
                // Buying rate for currency code 2 on the reference price's date. A missing rate of
                // 0 falls back to the same result as cost type 2.
                decimal alısdovizkurltry = prices.KurAlisGetir(sontarih, 2, 10);
                if (alısdovizkurltry == 0)
                {
                    try { ToplamMaliyet = Convert.ToDecimal(BrutMiktar) * Convert.ToDecimal(BrmCarpan) * sonalis; } catch { }
                }
                else
                {
                    // Re-expresses the reference price at today's rate: price divided by the old
                    // rate, times the current rate. For example, a price of 30 at an old rate of
                    // 10 is 3 in that currency; at today's rate of 12 it becomes 36, and
                    // BrutMiktar 2 with BrmCarpan 1 gives 72. A current rate of 0 makes the cost
                    // 0.
                    decimal alisdok = 0;
                    try { alisdok = sonalis / alısdovizkurltry; } catch { }
                    decimal dolartoplammaliyet = DolarkuruSimdi * alisdok;
                    try { ToplamMaliyet = Convert.ToDecimal(BrutMiktar) * Convert.ToDecimal(BrmCarpan) * dolartoplammaliyet; } catch { }
                }
            }
            // Tanımlı Maliyet
            else if (MaliyetTuru == 4)
            {
                // Defined cost price for the material; 0 when none is stored.
                decimal toplammaliyetfiyati = prices.MaliyetFiyatiGetir(MalzemeId, prices.Now, -1, "", "", "");
                try { ToplamMaliyet = Convert.ToDecimal(BrutMiktar) * Convert.ToDecimal(BrmCarpan) * toplammaliyetfiyati; } catch { }
            }
            // Otomatik Maliyet
            else if (MaliyetTuru == 5)
            {
                // Automatic cost takes the higher of the defined cost and the reference price. For
                // example, defined 12 against a reference price of 10 uses 12; when both are 0 the
                // cost is 0.
                decimal tanimlimaliyet = prices.MaliyetFiyatiGetir(MalzemeId, prices.Now, -1, "", "", "");
                decimal maxsonalis = sonalis;

                if (tanimlimaliyet > sonalis) maxsonalis = tanimlimaliyet;

                try { ToplamMaliyet = Convert.ToDecimal(BrutMiktar) * Convert.ToDecimal(BrmCarpan) * maxsonalis; } catch { }
            }

            return ToplamMaliyet;
        }

        /// <summary>
        /// Costs a material for BrutMiktar and returns the total: its simple-operation cost plus
        /// either its simple-recipe cost or, if it has no recipe rows, its own price from
        /// MaliyetGetirAlt. The lines it adds are flagged MaliyetEtken false, because the caller's
        /// line carries the returned total. The BrmCarpan argument applies only to the no-recipe
        /// case. EuroKuruSimdi is used only for the converted fields on the lines.
        /// </summary>
        public decimal MaliyetGetir(int MaliyetTuru, int MalzemeId, decimal BrutMiktar, decimal BrmCarpan,
                                    decimal DolarkuruSimdi, decimal EuroKuruSimdi)
        {
            decimal ToplamMaliyet = 0;

            using (Erp_EntitiyEntities ctx = data)
            {
                // Simple operations are costed for BrutMiktar units and are added on top of
                // whichever material pricing follows.
                int malzemealtoperasyoncount = ctx.MalzemeBasitOperasyon.Where(r => r.MalzemeId == MalzemeId).Count();
                if (malzemealtoperasyoncount > 0)
                {
                    ToplamMaliyet = ToplamMaliyet + MalzemeBasitMaliyetHesaplaOperasyonu(MalzemeId, MaliyetTuru, DolarkuruSimdi, BrutMiktar, EuroKuruSimdi);
                }

                // Deferred query, enumerated twice: once by Count and once by the foreach.
                var basitmalzeme = ctx.MalzemeBasitRecete.Where(r => r.MalzemeId == MalzemeId);
                int malzemebasitrecetesi = basitmalzeme.Count();
                if (malzemebasitrecetesi > 0)
                {
                    // Components are priced with MaliyetGetirAlt, so a component's own recipe or
                    // operations are not expanded. Rows whose component material is missing are
                    // skipped and add no cost.
                    foreach (var satirrecete in basitmalzeme)
                    {
                        var malrecete = ctx.Malzemeler.Where(u => u.MalzemeId == satirrecete.ReceteMalzemeId).FirstOrDefault();
                        if (malrecete != null)
                        {
                            Kalem salkalem = new Kalem();
                            salkalem.KalemTuru = "Malzeme Hammadde-Alt Reçete";
                            salkalem.Kod = malrecete.Kodu;
                            salkalem.AnaAgacAdi = "Malzeme Alt Reçetesi";
                            salkalem.Aciklama = malrecete.Adi;
                            // Component quantity scales with the parent. For example, AnaMiktari
                            // 0.5 with BrutMiktar 3 gives 1.5. A null AnaMiktari or BrmCarpani
                            // throws outside any try.
                            decimal satirmaliyet = MaliyetGetirAlt(MaliyetTuru, malrecete.MalzemeId, satirrecete.AnaMiktari.Value * BrutMiktar, satirrecete.BrmCarpani.Value, DolarkuruSimdi);
                            ToplamMaliyet = ToplamMaliyet + satirmaliyet;
                            salkalem.MaliyetEtken = false;
                            salkalem.ToplamMaliyetMalzeme = satirmaliyet;
                            salkalem.ToplamMaliyetOperasyon = 0;

                            salkalem.Miktar = satirrecete.AnaMiktari.Value * BrutMiktar;
                            salkalem.ToplamMaliyet = satirmaliyet;
                            // A zero quantity makes this division throw; the catch leaves
                            // BrmMaliyet at 0.
                            try { salkalem.BrmMaliyet = salkalem.ToplamMaliyet / salkalem.Miktar; } catch { }

                            try
                            {
                                salkalem.ToplamMaliyetEur = salkalem.ToplamMaliyet / EuroKuruSimdi;
                                salkalem.ToplamMaliyetUsd = salkalem.ToplamMaliyet / DolarkuruSimdi;
                            }
                            catch { }

                            raporsonuc.RaporDetay.Add(salkalem);
                        }
                    }
                }
                else
                {
                    // No recipe rows: the material is priced directly with the caller's BrmCarpan.
                    ToplamMaliyet = ToplamMaliyet + MaliyetGetirAlt(MaliyetTuru, MalzemeId, BrutMiktar, BrmCarpan, DolarkuruSimdi);
                }
                return ToplamMaliyet;
            }
        }

        /// <summary>
        /// Recursively costs tree AgacId for AnaMiktar units of its parent row and returns the sum
        /// of its non-service rows. Each row's quantity is BrutMiktar × AnaMiktar, so quantities
        /// multiply down the levels: 2 per unit under a parent costed for 5 becomes 10, and that
        /// row's own subtree is costed for 10. Each row adds a Kalem to raporsonuc, and recursion
        /// stops at rows whose material has no active tree. A missing tree returns 0 with no lines.
        /// </summary>
        public decimal AltAgacMaliyetiGetir(int AgacId, decimal DolarKuruSimdi, int MaliyetTuru, bool tabloekle,
                                            int seviye, decimal AnaMiktar, decimal eurkurusimdi)
        {
            decimal ToplamMaliyet = 0;

            using (Erp_EntitiyEntities ctx = data)
            {
                // Unlike MaliyetHesaplaOperasyonu, this lookup does not require the tree to be
                // active.
                var agac = ctx.UrunAgaclari.FirstOrDefault(p => p.Id == AgacId);

                if (agac != null)
                {
                    var aktifkalem = ctx.Malzemeler.Where(u => u.MalzemeId == agac.AnaMalzemeId).FirstOrDefault();
                    var varyantMalzemeData =
                        from det in ctx.UrunAgaciDetaylari
                        where det.AgacId == agac.Id
                        select new
                        {
                            det.Id,
                            det.MalzemeId,
                            det.BrutMiktar,
                            det.NetMiktar,
                            det.BrmCarpan,
                            det.HizmetFiyat,
                            det.HizmetKalemi,
                            det.Brm,
                            MalzemeTuru = ctx.Malzemeler.Where(m => m.MalzemeId == det.MalzemeId).FirstOrDefault().Turu
                        };

                    // Each enumeration runs the projection, which throws for a row whose material
                    // is missing.
                    foreach (var det in varyantMalzemeData)
                    {
                        Kalem altkalem = new Kalem();
                        decimal satirtoplamtoplammaliyeti = 0;

                        var aktifkalemmalze = ctx.Malzemeler.Where(u => u.MalzemeId == det.MalzemeId).FirstOrDefault();

                        // Service row, priced by the same rule as in MaliyetGoster but at the
                        // scaled quantity, with a null BrmCarpan counted as 1. If pricing inside
                        // the try throws, the line is still added, already flagged true, with cost
                        // 0.
                        if (Convert.ToBoolean(det.HizmetKalemi))
                        {
                            try
                            {
                                altkalem.KalemTuru = "Hizmet";
                                altkalem.Kod = aktifkalemmalze.Kodu;
                                altkalem.AnaAgacAdi = agac.Adi;
                                altkalem.Aciklama = aktifkalemmalze.Adi;
                                altkalem.MaliyetEtken = true;
                                decimal enson = 0;
                                decimal hizmeteson = MaliyetGetir(
                                    MaliyetTuru,
                                    det.MalzemeId.Value,
                                    det.BrutMiktar.Value * AnaMiktar,
                                    det.BrmCarpan == null ? 1 : det.BrmCarpan.Value,
                                    DolarKuruSimdi,
                                    eurkurusimdi);

                                // For example, HizmetFiyat 3, BrutMiktar 2 and AnaMiktar 5 give 30
                                // when MaliyetGetir returns 0.
                                if (hizmeteson > 0)  enson = hizmeteson; else enson = det.HizmetFiyat.Value * det.BrutMiktar.Value * AnaMiktar;


                                // Hizmet Kalemi Mi ?
                                altkalem.MaliyetEtken = true;
                                altkalem.ToplamMaliyetOperasyon = enson;
                                altkalem.ToplamMaliyetMalzeme = 0;
                                satirtoplamtoplammaliyeti = enson;
                            }
                            catch { }
                        }
                        // Varyant Malzeme Hesabı?
                        else if (det.MalzemeTuru == 2 || det.MalzemeTuru == 3 || det.MalzemeTuru == 10)
                        {
                            bool AltAgacIleHesaplandi = false;

                            if (aktifkalemmalze != null)
                            {
                                var varyant_maliyet_satirdaki_agac = ctx.UrunAgaclari
                                    .Where(a => a.AnaMalzemeId == aktifkalemmalze.MalzemeId && a.Aktif == true)
                                    .FirstOrDefault();

                                if (varyant_maliyet_satirdaki_agac != null)
                                {
                                    AltAgacIleHesaplandi = true;

                                    try
                                    {
                                        // Goes one level deeper for this row's scaled quantity and
                                        // multiplies by BrmCarpan, with null counted as 1. On
                                        // failure the row cost stays 0, but any lines the nested
                                        // call already added remain.
                                        satirtoplamtoplammaliyeti = AltAgacMaliyetiGetir(
                                            varyant_maliyet_satirdaki_agac.Id, DolarKuruSimdi, MaliyetTuru, tabloekle,
                                            seviye + 1, det.BrutMiktar.Value * AnaMiktar,
                                            eurkurusimdi)
                                            * (det.BrmCarpan == null ? 1 : det.BrmCarpan.Value);
                                    }
                                    catch { }

                                    try
                                    {
                                        // Adds the subtree's operation lines, flagged true, for
                                        // the scaled quantity; the returned value is not part of
                                        // this method's total. A null BrmCarpan throws after the
                                        // lines are added and is caught.
                                        decimal hi = MaliyetHesaplaOperasyonu(
                                            varyant_maliyet_satirdaki_agac.Id, MaliyetTuru, DolarKuruSimdi,
                                            det.BrutMiktar.Value * AnaMiktar, eurkurusimdi)
                                            * det.BrmCarpan.Value;
                                    }
                                    catch { }

                                    altkalem.KalemTuru = "Alt Ağaç";
                                    altkalem.Kod = aktifkalemmalze.Kodu;
                                    altkalem.AnaAgacAdi = agac.Adi;
                                    altkalem.Aciklama = aktifkalemmalze.Adi;
                                    // Left out of the totals, because the nested call's lines
                                    // carry the cost.
                                    altkalem.MaliyetEtken = false;
                                }
                            }

                            // No active subtree: the row is priced as a plain material. A null
                            // BrmCarpan throws outside any try and ends the whole recursion.
                            if (!AltAgacIleHesaplandi)
                            {
                                altkalem.KalemTuru = "Malzeme Hammadde";
                                altkalem.Kod = aktifkalemmalze.Kodu;
                                altkalem.AnaAgacAdi = agac.Adi;
                                altkalem.Aciklama = aktifkalemmalze.Adi;

                                satirtoplamtoplammaliyeti = MaliyetGetir(
                                     MaliyetTuru, det.MalzemeId.Value,
                                     det.BrutMiktar.Value * AnaMiktar,
                                     det.BrmCarpan.Value, DolarKuruSimdi, eurkurusimdi);

                                altkalem.MaliyetEtken = true;

                                altkalem.ToplamMaliyetMalzeme = satirtoplamtoplammaliyeti;
                                altkalem.ToplamMaliyetOperasyon = 0;
                            }
                        }
                        else
                        {
                            altkalem.KalemTuru = "Malzeme Hammadde";
                            altkalem.Kod = aktifkalemmalze.Kodu;
                            altkalem.AnaAgacAdi = agac.Adi;
                            altkalem.Aciklama = aktifkalemmalze.Adi;

                            satirtoplamtoplammaliyeti = MaliyetGetir(
                                MaliyetTuru, det.MalzemeId.Value,
                                det.BrutMiktar.Value * AnaMiktar, det.BrmCarpan.Value,
                                DolarKuruSimdi, eurkurusimdi);

                            altkalem.MaliyetEtken = true;

                            altkalem.ToplamMaliyetMalzeme = satirtoplamtoplammaliyeti;
                            altkalem.ToplamMaliyetOperasyon = 0;
                        }

                        // Service rows are left out of the returned subtree total but, being
                        // flagged, still count in MaliyetGoster's report totals. All other rows,
                        // including nested subtree summaries, add into the return value.
                        if (!Convert.ToBoolean(det.HizmetKalemi))
                            ToplamMaliyet = ToplamMaliyet + satirtoplamtoplammaliyeti;
                        // The line's quantity is the per-parent gross quantity scaled by
                        // AnaMiktar, matching the quantity the row was priced for.
                        altkalem.Miktar = det.BrutMiktar.Value * AnaMiktar;
                        altkalem.ToplamMaliyet = satirtoplamtoplammaliyeti;
                        try { altkalem.BrmMaliyet = altkalem.ToplamMaliyet / altkalem.Miktar; } catch { }

                        try
                        {
                            altkalem.ToplamMaliyetEur = altkalem.ToplamMaliyet / eurkurusimdi;
                            altkalem.ToplamMaliyetUsd = altkalem.ToplamMaliyet / DolarKuruSimdi;
                        }
                        catch { }

                        // Added after the nested calls, so deeper lines come before their summary
                        // line in RaporDetay.
                        raporsonuc.RaporDetay.Add(altkalem);
                    }
                }

                return ToplamMaliyet;
            }
        }

        /// <summary>
        /// Prices the routing operations of tree Id for AnaMiktar units and returns their sum. It
        /// adds one Operasyon line per operation with MaliyetEtken true, so these lines count
        /// directly in the report totals. Rows with OperasyonId of 0 or less are ignored. Each row
        /// costs (HazirlikSuresiDk × DkBasiMaliyetHazirlik + BirimIslemSuresiDk × DkBasiMaliyet) ×
        /// AnaMiktar. For example, 30 and 5 minutes at rates 2 and 1 for 10 units give 600 + 50 =
        /// 650.
        /// </summary>
        public decimal MaliyetHesaplaOperasyonu(int Id, int MaliyetTuru, decimal DolarKuruSimdi, decimal AnaMiktar,
                                                decimal EuroKuruSimdi)
        {
            using (Erp_EntitiyEntities ctx = data)
            {
                decimal rr = 0;

                // Only an active tree is found. For an inactive or missing tree agac is null, the
                // name step below throws inside each row's try, and every row is skipped, so no
                // lines are added and 0 is returned.
                var agac = ctx.UrunAgaclari.Where(m => m.Id == Id && m.Aktif == true).FirstOrDefault();

                var operasyonlar = (from m in ctx.UrunAgacOperasyonlari
                                    where m.Agacıd == Id && m.OperasyonId > 0
                                    select new
                                    {
                                        m.Id,
                                        m.OperasyonId,
                                        No = ctx.UretimOperasyonlari.Where(o => o.Id == m.OperasyonId).FirstOrDefault().No,
                                        Adi = ctx.UretimOperasyonlari.Where(o => o.Id == m.OperasyonId).FirstOrDefault().Adi,
                                        m.HazirlikSuresiDk,
                                        m.BirimIslemSuresiDk
                                    });

                // Per-minute rates, declared outside the loop and reloaded from each operation
                // record.
                decimal DkBasiMaliyetIstasyon = 0;
                decimal DkBasiMaliyetHazirlik = 0;

                // Operations are taken in list order, and each row has its own try, so a failing
                // row drops only its own line and cost.
                foreach (var satirop in operasyonlar)
                {
                    try
                    {
                        var opmal = ctx.UretimOperasyonlari.Where(op => op.Id == satirop.OperasyonId).FirstOrDefault();
                        if (opmal != null)
                        {
                            // A null rate throws and skips the whole row through the outer catch.
                            DkBasiMaliyetIstasyon = opmal.DkBasiMaliyet.Value;
                            DkBasiMaliyetHazirlik = opmal.DkBasiMaliyetHazirlik.Value;
                        }

                        decimal opmaliyet = 0;
                        try
                        {
                            // A null time is swallowed here and leaves opmaliyet at 0, but the
                            // quantity step below reads the same times again.
                            opmaliyet =
                                (satirop.HazirlikSuresiDk.Value * DkBasiMaliyetHazirlik * AnaMiktar)
                                + (satirop.BirimIslemSuresiDk.Value * DkBasiMaliyetIstasyon * AnaMiktar);
                        }
                        catch { }

                        Kalem satirop_kalem_op = new Kalem();
                        satirop_kalem_op.Aciklama = opmal.Adi;
                        satirop_kalem_op.Kod = opmal.No;

                        // The quantity is the total minutes for all units. A null setup or unit
                        // time throws here, and the row is dropped before it is added or summed.
                        satirop_kalem_op.Miktar = (satirop.HazirlikSuresiDk.Value + satirop.BirimIslemSuresiDk.Value) * AnaMiktar;
                        satirop_kalem_op.ToplamMaliyet = opmaliyet;
                        satirop_kalem_op.MaliyetEtken = true;
                        satirop_kalem_op.ToplamMaliyetMalzeme = 0;
                        satirop_kalem_op.ToplamMaliyetOperasyon = opmaliyet;

                        // Zero minutes make the division throw, which leaves BrmMaliyet at 0.
                        try { satirop_kalem_op.BrmMaliyet = satirop_kalem_op.ToplamMaliyet / satirop_kalem_op.Miktar; } catch { }

                        try
                        {
                            satirop_kalem_op.ToplamMaliyetEur = satirop_kalem_op.ToplamMaliyet / EuroKuruSimdi;
                            satirop_kalem_op.ToplamMaliyetUsd = satirop_kalem_op.ToplamMaliyet / DolarKuruSimdi;
                        }
                        catch { }

                        satirop_kalem_op.KalemTuru = "Operasyon";
                        satirop_kalem_op.AnaAgacAdi = agac.Adi;

                        raporsonuc.RaporDetay.Add(satirop_kalem_op);

                        // Only rows that reached the Add are summed, so the return value matches
                        // the lines added.
                        rr = rr + opmaliyet;
                    }
                    catch { }
                }

                return rr;
            }
        }

        /// <summary>
        /// Prices the simple operations attached directly to a material, the same way as
        /// MaliyetHesaplaOperasyonu but with IslemSuresiDk as the per-unit time. Lines are flagged
        /// MaliyetEtken false, because MaliyetGetir folds the returned sum into its caller's line.
        /// A missing material makes the name step throw for every row, so nothing is added and 0 is
        /// returned.
        /// </summary>
        public decimal MalzemeBasitMaliyetHesaplaOperasyonu(int MalzemeId, int MaliyetTuru, decimal DolarKuruSimdi, decimal AnaMiktar, decimal EuroKuruSimdi)
        {
            using (Erp_EntitiyEntities ctx = data)
            {
                decimal rr = 0;

                var mimalzeme = ctx.Malzemeler.Where(m => m.MalzemeId == MalzemeId).FirstOrDefault();

                var operasyonlar = (from m in ctx.MalzemeBasitOperasyon
                                    where m.MalzemeId == MalzemeId && m.OperasyonId > 0
                                    select new
                                    {
                                        m.Id,
                                        m.OperasyonId,
                                        No = ctx.UretimOperasyonlari.Where(o => o.Id == m.OperasyonId).FirstOrDefault().No,
                                        Adi = ctx.UretimOperasyonlari.Where(o => o.Id == m.OperasyonId).FirstOrDefault().Adi,
                                        m.HazirlikSuresiDk,
                                        m.IslemSuresiDk
                                    });

                decimal DkBasiMaliyetIstasyon = 0;
                decimal DkBasiMaliyetHazirlik = 0;

                // Each row is wrapped in its own try; a null rate or time drops only that row.
                foreach (var satirop in operasyonlar)
                {
                    try
                    {
                        var opmal = ctx.UretimOperasyonlari.Where(op => op.Id == satirop.OperasyonId).FirstOrDefault();
                        if (opmal != null)
                        {
                            DkBasiMaliyetIstasyon = opmal.DkBasiMaliyet.Value;
                            DkBasiMaliyetHazirlik = opmal.DkBasiMaliyetHazirlik.Value;
                        }

                        decimal opmaliyet = 0;
                        try
                        {
                            opmaliyet = (satirop.HazirlikSuresiDk.Value * DkBasiMaliyetHazirlik * AnaMiktar) +
                                         (satirop.IslemSuresiDk.Value * DkBasiMaliyetIstasyon * AnaMiktar);
                        }
                        catch { }

                        Kalem satirop_kalem_op = new Kalem();
                        satirop_kalem_op.Aciklama = opmal.Adi;
                        satirop_kalem_op.Kod = opmal.No;

                        satirop_kalem_op.Miktar = (satirop.HazirlikSuresiDk.Value + satirop.IslemSuresiDk.Value) * AnaMiktar;
                        satirop_kalem_op.ToplamMaliyet = opmaliyet;
                        satirop_kalem_op.MaliyetEtken = false;
                        satirop_kalem_op.ToplamMaliyetMalzeme = 0;
                        satirop_kalem_op.ToplamMaliyetOperasyon = opmaliyet;

                        try { satirop_kalem_op.BrmMaliyet = satirop_kalem_op.ToplamMaliyet / satirop_kalem_op.Miktar; } catch { }

                        try
                        {
                            satirop_kalem_op.ToplamMaliyetEur = satirop_kalem_op.ToplamMaliyet / EuroKuruSimdi;
                            satirop_kalem_op.ToplamMaliyetUsd = satirop_kalem_op.ToplamMaliyet / DolarKuruSimdi;
                        }
                        catch { }

                        satirop_kalem_op.KalemTuru = "Malzeme Alt Operasyon";
                        // Throws when mimalzeme is null; the catch then drops the row before it is
                        // added or summed.
                        satirop_kalem_op.AnaAgacAdi = "Malzeme " + mimalzeme.Adi;

                        raporsonuc.RaporDetay.Add(satirop_kalem_op);

                        rr = rr + opmaliyet;
                    }
                    catch { }
                }

                return rr;
            }
        }

        #region DTO'lar

        /// <summary>
        /// Report returned by MaliyetGoster. The constructor creates RaporDetay so the helpers can
        /// add to it immediately. Header and totals are filled only for a positive tree id.
        /// </summary>
        public class MaliyetResult
        {
            public MaliyetResult()
            {
                this.RaporDetay = new List<Kalem>();
            }

            public string UrunAgacNo { get; set; }
            public string UrunAgacAdi { get; set; }
            public string UrunAgacAciklama { get; set; }
            public DateTime UrunAgacTarihi { get; set; }

            public string UretilecekMalzemeKodu { get; set; }
            public string UretilecekMalzemeAdi { get; set; }
            /// <summary>
            /// Divisor for BirimMaliyeti; MaliyetGoster defaults it to 1 when the tree has no
            /// Miktar.
            /// </summary>
            public decimal UretilecekMiktar { get; set; }
            public string UretilecekBrm { get; set; }

            /// <summary>
            /// This split and ToplamMaliyet are all summed from the same set of lines flagged
            /// MaliyetEtken.
            /// </summary>
            public decimal ToplamMaliyetMalzeme { get; set; }
            public decimal ToplamMaliyetOperasyon { get; set; }
            public decimal ToplamMaliyet { get; set; }
            public decimal BirimMaliyeti { get; set; }
            /// <summary>
            /// Local unit cost divided by the rate below; 0 when that rate was 0.
            /// </summary>
            public decimal BirimMaliyetiDovizliUsd { get; set; }
            public decimal BirimMaliyetiDovizliEur { get; set; }

            /// <summary>
            /// Rates read at the start of MaliyetGoster; 0 when none was stored for that day.
            /// </summary>
            public decimal UsdKuru { get; set; }
            public decimal EurKuru { get; set; }

            public List<Kalem> RaporDetay { get; set; }
        }

        /// <summary>
        /// One report line. Besides the values in the comment below, lines are also typed Ağaç
        /// Detayı, Alt Ağaç, Malzeme Hammadde-Alt Reçete and Malzeme Alt Operasyon.
        /// </summary>
        public class Kalem
        {
            public string KalemTuru { get; set; }     // "Malzeme Hammadde", "Operasyon", "Hizmet"
            public string Kod { get; set; }
            public string Aciklama { get; set; }
            public decimal Miktar { get; set; }
            public string Brm { get; set; }
            public decimal BrmMaliyet { get; set; }
            /// <summary>
            /// True when the line counts toward the MaliyetResult totals; false for lines whose
            /// cost is already carried by another line.
            /// </summary>
            public bool MaliyetEtken { get; set; }

            /// <summary>
            /// Total in local currency; the Usd and Eur variants are this value divided by the
            /// rates and stay 0 when a rate is 0.
            /// </summary>
            public decimal ToplamMaliyet { get; set; }
            public decimal ToplamMaliyetUsd { get; set; }
            public decimal ToplamMaliyetEur { get; set; }
            /// <summary>
            /// Material rows put their cost in ToplamMaliyetMalzeme; service and operation rows put
            /// it in ToplamMaliyetOperasyon. Subtree summary lines in MaliyetGoster leave both at
            /// 0.
            /// </summary>
            public decimal ToplamMaliyetMalzeme { get; set; }
            public decimal ToplamMaliyetOperasyon { get; set; }

            /// <summary>
            /// Name of the tree the line belongs to, or a fixed label for recipe and
            /// simple-operation lines.
            /// </summary>
            public string AnaAgacAdi { get; set; }
        }

        /// <summary>
        /// Holds the tables as plain lists, so every query in the engine runs in memory as LINQ to
        /// Objects and re-runs on each enumeration. Dispose does nothing, so the repeated using
        /// blocks leave the lists usable.
        /// </summary>
        public sealed class Erp_EntitiyEntities : IDisposable
        {
            public void Dispose() { }

            public List<UrunAgaclari> UrunAgaclari { get; } = new();
            public List<UrunAgaciDetaylari> UrunAgaciDetaylari { get; } = new();
            public List<UrunAgacOperasyonlari> UrunAgacOperasyonlari { get; } = new();
            public List<UretimOperasyonlari> UretimOperasyonlari { get; } = new();
            public List<Malzeme> Malzemeler { get; } = new();
            public List<MalzemeBasitOperasyon> MalzemeBasitOperasyon { get; } = new();
            public List<MalzemeBasitRecete> MalzemeBasitRecete { get; } = new();
        }

        /// <summary>
        /// Product tree header. The engine reads Id, Aktif, AnaMalzemeId, Miktar, BirimCarpan,
        /// Birim, Adi, Aciklama, No and Tarih.
        /// </summary>
        public class UrunAgaclari
        {
            public int Id { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public string No { get; set; }
            public bool? Aktif { get; set; }
            public DateTime? Tarih { get; set; }
            public DateTime? BaslangicTarihi { get; set; }
            /// <summary>
            /// Material the tree produces; variant rows find their subtree through this link, among
            /// active trees only.
            /// </summary>
            public int? AnaMalzemeId { get; set; }
            public string Aciklama { get; set; }
            public int? Oncelik { get; set; }
            public int? AgacTipi { get; set; }
            /// <summary>
            /// Quantity the tree produces; it is both the divisor for the unit cost and the
            /// quantity for the root's operations.
            /// </summary>
            public decimal? Miktar { get; set; }
            public int? BirimSira { get; set; }
            public string Birim { get; set; }
            public decimal? BirimCarpan { get; set; }
            public decimal? AnaMiktar { get; set; }
            public string Ekleyen { get; set; }
            public string EkleyenAdiSoyadi { get; set; }
            public DateTime? EklemeTarihi { get; set; }
            public string Degistiren { get; set; }
            public string DegistirenAdiSoyadi { get; set; }
            public DateTime? DegistirmeTarihi { get; set; }
            public string Adi { get; set; }
            public int? AmbarId { get; set; }
            public decimal? GuncelBrmMaliyeti { get; set; }
            public DateTime? GuncelBrmMaliyetZamani { get; set; }
            public decimal? MalzemeMaliyeti { get; set; }
            public decimal? OperasyonMaliyeti { get; set; }
            public decimal? GuncelBrmMaliyetiUsd { get; set; }
            public bool? Taslak { get; set; }
            public bool? Onaylandi { get; set; }
            public string Onaylayan { get; set; }
            public DateTime? OnayTarihi { get; set; }
            public string OzelKodu { get; set; }
            public int? SonUrunKaliteKontrolSetiId { get; set; }
            public bool? AlttakiSeriNumarasiUretimeTasinsin { get; set; }
            public int? UretimSeriDavranimi { get; set; }
        }

        /// <summary>
        /// One row of a tree, linked to its header by AgacId; the engine reads its quantity,
        /// multiplier, service fields and unit.
        /// </summary>
        public class UrunAgaciDetaylari
        {
            public int Id { get; set; }
            public int? AgacId { get; set; }
            public int? MalzemeId { get; set; }
            public int? UstAgacDetayId { get; set; }
            public int? UstMalzemeId { get; set; }
            /// <summary>
            /// Gross quantity per run of the tree; inside subtrees it is multiplied by the parent
            /// quantity.
            /// </summary>
            public decimal? BrutMiktar { get; set; }
            public decimal? NetMiktar { get; set; }
            public string Brm { get; set; }
            public int? BrmSira { get; set; }
            public decimal? FireMiktar { get; set; }
            public int? KarsilamaSekli { get; set; }
            public string KarsilamaSekliYazi { get; set; }
            public int? VaryantMalzemeTabloId { get; set; }
            /// <summary>
            /// When true the row is priced as a service, falling back to HizmetFiyat × quantity
            /// when the computed cost is not positive.
            /// </summary>
            public bool? HizmetKalemi { get; set; }
            public decimal? HizmetFiyat { get; set; }
            public decimal? HizmetTutar { get; set; }
            /// <summary>
            /// Multiplier applied to the row's cost; only service rows and nested subtree rows
            /// treat null as 1.
            /// </summary>
            public decimal? BrmCarpan { get; set; }
            public string Aciklama { get; set; }
            public int? Sira { get; set; }
            public string Malzeme { get; set; }
            public string ParcaTanimi { get; set; }
            public int? GCKod { get; set; }
            public int? TuketimOperasyonId { get; set; }
            public int? KaliteKontrolId { get; set; }
            public string AmbarKodu { get; set; }
            public int? IstasyonId { get; set; }
            public int? IsIstasyonId { get; set; }
        }

        /// <summary>
        /// Routing step of a tree, linked through Agacıd; OperasyonId points to the operation
        /// record that holds the per-minute rates.
        /// </summary>
        public class UrunAgacOperasyonlari
        {
            public int Id { get; set; }
            public int? Agacıd { get; set; }
            public int? AgacDetayId { get; set; }
            public int? OperasyonId { get; set; }
            public decimal? HazirlikSuresiDk { get; set; }
            public decimal? BirimIslemSuresiDk { get; set; }
            public decimal? DagitimAgirligi { get; set; }
            public int? SiraNo { get; set; }
            public bool? OzelMakine { get; set; }
            public int? OzelMakineId { get; set; }
            public int? UstId { get; set; }
            public int? UstMalzemeId { get; set; }
            public bool? Fason { get; set; }
            public string Aciklama { get; set; }
            public string EkleyenKullanici { get; set; }
            public DateTime? EklemeTarihi { get; set; }
            public string DuzenleyenKullanici { get; set; }
            public DateTime? DuzenlemeTarihi { get; set; }
            public int? IsIstasyonId { get; set; }
        }

        /// <summary>
        /// Operation record. DkBasiMaliyet and DkBasiMaliyetHazirlik are the rates both
        /// operation-costing methods multiply by, and No and Adi label the lines.
        /// </summary>
        public class UretimOperasyonlari
        {
            public int Id { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public string No { get; set; }
            public string Adi { get; set; }
            public string Aciklama { get; set; }
            public bool? Aktif { get; set; }
            public int? MakineTezgahIsDagilimTipi { get; set; }
            public string Ekleyen { get; set; }
            public string EkleyenAdiSoyadi { get; set; }
            public DateTime? EklemeTarihi { get; set; }
            public string Degistiren { get; set; }
            public string DegistirenAdiSoyadi { get; set; }
            public DateTime? DegistirmeTarihi { get; set; }
            public decimal? DkBasiMaliyet { get; set; }
            public decimal? DkBasiMaliyetHazirlik { get; set; }
            public int? OperasyonTipi { get; set; }
            public string OperasyonTipiYazi { get; set; }
            public bool? SonucOperasyonu { get; set; }
            public string OperasyonGrubu { get; set; }
            public bool? SecenekliOparasyon { get; set; }
        }

        /// <summary>
        /// Material record; the engine reads only MalzemeId, Turu, Kodu and Adi.
        /// </summary>
        public class Malzeme
        {
            public int MalzemeId { get; set; }
            /// <summary>
            /// Type code; values 2, 3 and 10 send a tree row through the variant branch.
            /// </summary>
            public short Turu { get; set; }
            public string Kodu { get; set; }
            public string Adi { get; set; }
            public string Kategorikodu { get; set; }
            public string AltKategorikodu { get; set; }
            public string GrupKodu { get; set; }
            public string Ozelkod1 { get; set; }
            public string Ozelkod2 { get; set; }
            public string Ozelkod3 { get; set; }
            public string Ozelkod4 { get; set; }
            public string Ozelkod5 { get; set; }
            public decimal? Kdv { get; set; }
            public decimal? AlisKdv { get; set; }
            public string MuhasebeHesapAlis { get; set; }
            public string MuhasebeHesapSatis { get; set; }
            public string MuhasebeHesapAlisKdv { get; set; }
            public string MuhasebeHesapSatisKdv { get; set; }
            public string MuhasebeHesapDiger { get; set; }
            public string OdemeKodu { get; set; }
            public int? StokDurmaGunSayisi { get; set; }
            public string Brm1 { get; set; }
            public string Brm2 { get; set; }
            public decimal? Brm2Carpan { get; set; }
            public string Brm3 { get; set; }
            public decimal? Brm3Carpan { get; set; }
            public string Brm4 { get; set; }
            public decimal? Brm4Carpan { get; set; }
            public string Aciklama1 { get; set; }
            public string Aciklama2 { get; set; }
            public bool? Aktif { get; set; }
            public decimal? Brm1NetKg { get; set; }
            public decimal? Brm1BrutKg { get; set; }
            public decimal? Brm1Hacim { get; set; }
            public decimal? Brm2NetKg { get; set; }
            public decimal? Brm2BrutKg { get; set; }
            public decimal? Brm2Hacim { get; set; }
            public decimal? Brm3NetKg { get; set; }
            public decimal? Brm3BrutKg { get; set; }
            public decimal? Brm3Hacim { get; set; }
            public decimal? Brm4NetKg { get; set; }
            public decimal? Brm4BrutKg { get; set; }
            public decimal? Brm4Hacim { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public bool? TaritiliUrun { get; set; }
            public string DisProgramFiziksel { get; set; }
            public bool? TeknikServisTakipli { get; set; }
            public int? MalzemeSinifId { get; set; }
            public decimal? TevfikatSatisPay { get; set; }
            public decimal? TevfikatSatisPayda { get; set; }
            public decimal? TevfikatAlisPay { get; set; }
            public decimal? TevfikatAlisPayda { get; set; }
            public bool? TevfikatVar { get; set; }
            public int? DevirId { get; set; }
            public decimal? UretimKgDaKullanıilanAmbalaj { get; set; }
            public string WebResimYol { get; set; }
            public decimal? WebBasicFiyat { get; set; }
            public bool? WebKampanyaliUrun { get; set; }
            public decimal? WebBasicFiyatBrut { get; set; }
            public bool? WebOneCikanUrun { get; set; }
            public string WebResimYol2 { get; set; }
            public string WebResimYol3 { get; set; }
            public string WebResimYol4 { get; set; }
            public string WebResimYol5 { get; set; }
            public decimal? WebStok { get; set; }
            public string HtmlData { get; set; }
            public bool? LotTakibi { get; set; }
            public string MuhasebeHesapSarf { get; set; }
            public string MuhasebeHesapUretimdenGiris { get; set; }
            public string MuhasebeHesapFire { get; set; }
            public string MuhasebeHesapSatisIade { get; set; }
            public string MuhasebeHesapAlimIade { get; set; }
            public decimal? En { get; set; }
            public decimal? Boy { get; set; }
            public decimal? Yukseklik { get; set; }
            public string OlcuBrm { get; set; }
            public string GtipKodu { get; set; }
            public string EkleyenKullaniciAdiSoyadi { get; set; }
            public int? EkleyenKullaniciId { get; set; }
            public DateTime? EklemeZamani { get; set; }
            public string DuzeltenKullaniciAdiSoyadi { get; set; }
            public int? DuzeltenKullaniciId { get; set; }
            public DateTime? DuzeltmeZamani { get; set; }
            public int? DinamikNumaraSablonuId { get; set; }
            public string MuhasebeHesapSatisYurtDisi { get; set; }
            public string MuhasebeHesapSatisIhracKayitli { get; set; }
            public decimal? EkVergiOrani { get; set; }
            public decimal? EkVergiKdvOrani { get; set; }
            public string EkVergiKodu { get; set; }
            public decimal? EkVergiOraniAlis { get; set; }
            public decimal? ETicaretFiyat { get; set; }
            public decimal? PazarYeriFiyatTrendyol { get; set; }
            public decimal? PazarYeriFiyatN11 { get; set; }
            public decimal? PazarYeriFiyatHepsiBurada { get; set; }
            public decimal? PazarYeriFiyatGittiGidiyor { get; set; }
            public decimal? PazarYeriFiyatCicekSepeti { get; set; }
            public bool? PazarYeriGonderTrendyol { get; set; }
            public bool? PazarYeriGonderN11 { get; set; }
            public bool? PazarYeriGonderHepsiburada { get; set; }
            public bool? PazarYeriGonderGittigidiyor { get; set; }
            public bool? PazarYeriGonderCicekSepeti { get; set; }
            public byte[] EticaretHtmlAciklama { get; set; }
            public bool? ETicaretYayinla { get; set; }
            public string PazarYeriKategoriIdTrendyol { get; set; }
            public string PazarYeriMarkaiIdTrendyol { get; set; }
            public string PazarYeriKargoFirmasiTrendyol { get; set; }
            public string UretimYeriUlke { get; set; }
            public decimal? EtiketCarpan { get; set; }
            public decimal? EtiketBolen { get; set; }
            public string MuhasebeSayimEksikHesabi { get; set; }
            public string MuhasebeSayimFazlasiHesabi { get; set; }
            public string PazarYeriKargoFirmasiHepsiburada { get; set; }
            public string PazarYeriKargoFirmasiCicekSepeti { get; set; }
            public string PazarYeriHepsiBuradaSku { get; set; }
            public string MuhasebeHesapSatisIadeKdv { get; set; }
            public string MuhasebeHesapAlimIadeKdv { get; set; }
            public decimal? KimyasalAktifMaddeDegeri { get; set; }
            public string Adi2 { get; set; }
            public string Adi3 { get; set; }
            public int? ProjeId { get; set; }
            public int? TasinmazTipi { get; set; }
            public string InsaatBlok { get; set; }
            public string InsaatKat { get; set; }
            public string InsaatNo { get; set; }
            public string UreticiKodu { get; set; }
            public string PazarYeriEntegraId { get; set; }
            public int? DepozitoBaglantiId { get; set; }
            public decimal? PazarYeriFiyatAmazon { get; set; }
            public bool? PazarYeriGonderAmazon { get; set; }
            public decimal? PazarYeriFiyatAliexpress { get; set; }
            public bool? PazarYeriGonderAliexpress { get; set; }
            public decimal? PazarYeriFiyatEptt { get; set; }
            public bool? PazarYeriGonderEptt { get; set; }
            public int? DepoKonumBolum { get; set; }
            public int? DepoKonumBlok { get; set; }
            public int? DepoKonumKat { get; set; }
            public int? DepoKonumRaf { get; set; }
            public int? TedarikTuru { get; set; }
            public string TevkifatKodu { get; set; }
            public decimal? Brm2Bolen { get; set; }
            public decimal? Brm3Bolen { get; set; }
            public decimal? Brm4Bolen { get; set; }
            public decimal? PazarYeriFiyatAmazonBrut { get; set; }
            public decimal? PazarYeriFiyatAliexpressBrut { get; set; }
            public decimal? PazarYeriFiyatEpttBrut { get; set; }
            public decimal? PazarYeriFiyatTrendyolBrut { get; set; }
            public decimal? PazarYeriFiyatN11Brut { get; set; }
            public decimal? PazarYeriFiyatCicekSepetiBrut { get; set; }
            public decimal? PazarYeriFiyatN11ProBrut { get; set; }
            public decimal? PazarYeriFiyatN11Pro { get; set; }
            public int? HksUrunCinsId { get; set; }
            public int? HksUrunMiktarBrm1Id { get; set; }
            public bool? HksAnalizeGonderilir { get; set; }
            public decimal? FiyatS1 { get; set; }
            public decimal? FiyatS2 { get; set; }
            public decimal? FiyatS3 { get; set; }
            public decimal? FiyatS4 { get; set; }
            public decimal? FiyatS5 { get; set; }
            public decimal? FiyatA1 { get; set; }
            public decimal? FiyatA2 { get; set; }
            public decimal? FiyatA3 { get; set; }
            public decimal? FiyatA4 { get; set; }
            public decimal? FiyatA5 { get; set; }
            public decimal? FiyatM1 { get; set; }
            public decimal? FiyatM2 { get; set; }
            public decimal? FiyatM3 { get; set; }
            public decimal? FiyatSI1 { get; set; }
            public decimal? FiyatSI2 { get; set; }
            public decimal? FiyatAI1 { get; set; }
            public decimal? FiyatAI2 { get; set; }
            public bool? BinekAracGiderleri { get; set; }
            public bool? BinekAracKiralama { get; set; }
            public string MuhasebeKKEGHesabi { get; set; }
            public string PazarYeriSentosId { get; set; }
            public decimal? PazarYeriFiyatHepsiBuradaBrut { get; set; }
            public int? KaynakSirketMalzemeId { get; set; }
            public string YetkiKodu { get; set; }
            public bool? B2bYayinla { get; set; }
            public string Tipi1 { get; set; }
            public string Tipi2 { get; set; }
            public string Tipi3 { get; set; }
            public string Tipi4 { get; set; }
            public string Tipi5 { get; set; }
            public string EkAlan1 { get; set; }
            public string EkAlan2 { get; set; }
            public string EkAlan3 { get; set; }
            public string EkAlan4 { get; set; }
            public string EkAlan5 { get; set; }
            public string Marka { get; set; }
            public decimal? B2BEticaretEftKartIndirimOrani { get; set; }
            public decimal? MalFazlasi { get; set; }
            public decimal? MalFazlasiHediyesi { get; set; }
            public decimal? MalFazlasi2 { get; set; }
            public decimal? MalFazlasiHediyesi2 { get; set; }
            public decimal? MalFazlasi3 { get; set; }
            public decimal? MalFazlasiHediyesi3 { get; set; }
            public decimal? FiyatDovizliMaliyet1 { get; set; }
            public int? FiyatDovizliMaliyet1DovizTuru { get; set; }
            public decimal? ReelStokGunu { get; set; }
            public decimal? ReelFifoDegeri { get; set; }
            public decimal? ReelStokMiktari { get; set; }
            public DateTime? ReelStokZamani { get; set; }
            public decimal? ReelAlisDegeri { get; set; }
            public decimal? ReelFifoFiyat { get; set; }
            public decimal? ReelSonAlisFiyat { get; set; }
            public int? PosPluNo { get; set; }
            public string RestaurantYazicisi { get; set; }
            public bool? RestaurantUrunu { get; set; }
            public int? ReelSonAlimdanSonraGecenGun { get; set; }
            public string RestaurantSecenek1 { get; set; }
            public string RestaurantSecenek2 { get; set; }
            public string RestaurantSecenek3 { get; set; }
            public string RestaurantSecenek4 { get; set; }
            public string RestaurantSecenek5 { get; set; }
            public string RestaurantSecenek6 { get; set; }
            public bool? MetalSacUrunu { get; set; }
            public decimal? FiyatS1D { get; set; }
            public decimal? FiyatS2D { get; set; }
            public decimal? FiyatS3D { get; set; }
            public decimal? FiyatS4D { get; set; }
            public decimal? FiyatS5D { get; set; }
            public string GiderTuru { get; set; }
            public string GiderKategorisi { get; set; }
            public bool? RaporlardaGizle { get; set; }
            public bool? TicimaxYayinla { get; set; }
            public string TicimaxUrunId { get; set; }
            public bool? RestaurantOtomatikUretilecek { get; set; }
            public int? FarmazonUrunId { get; set; }
            public bool? PazarYeriGonderFarmazon { get; set; }
            public string FarmazonUrunKodu { get; set; }
            public decimal? PazarYeriFiyatFarmazon { get; set; }
            public string RestaurantKategorisi { get; set; }
            public string EticaretBarkod1 { get; set; }
            public decimal? OlcuDensity_kg_m3 { get; set; }
            public bool? OlcuMiktarHesaplasin { get; set; }
            public int? OlcuMiktarDonusumTuru { get; set; }
            public int? OzellikOpsiyonSetId { get; set; }
            public bool? SeriNoZorunlu { get; set; }
            public byte[] SvgImage { get; set; }
            public decimal? DisCapBoru { get; set; }
            public decimal? IcCapBoru { get; set; }
            public byte? KesimTipi { get; set; }
            public bool? TesterePayiKullan { get; set; }
            public byte? TesterePayiTip { get; set; }
            public decimal? TesterePayiDeger { get; set; }
            public string MuhasebeKKEGHesabiKdv { get; set; }
            public string YatirimTesvikKodu { get; set; }
            public int? UretimSeriDavranimi { get; set; }
            public bool? SeriNegatifSeviyeIzinli { get; set; }
            public byte[] Katalog { get; set; }
            public string MuhasebeHesapAlisTevkifatli { get; set; }
            public string IlacTibbiCihazTipi { get; set; }
            public string IlacTibbiCihazSeriNo { get; set; }
            public string PazarYeriTrendyolId { get; set; }
            public string PazarYeriHepsiburadaId { get; set; }
            public bool? KullYeriMobil { get; set; }
            public bool? KullYeriSatis { get; set; }
            public bool? KullYeriAlis { get; set; }
            public bool? KullYeriUretim { get; set; }
            public int? BayiClientId { get; set; }
            public string YerlilikOraniBilgisi { get; set; }
        }

        /// <summary>
        /// Operation attached directly to a material. A material with at least one row here gets
        /// operation cost added by MaliyetGetir.
        /// </summary>
        public class MalzemeBasitOperasyon
        {
            public int Id { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public int? MalzemeId { get; set; }
            public int? OperasyonId { get; set; }
            public decimal? IslemSuresiDk { get; set; }
            public decimal? HazirlikSuresiDk { get; set; }
            public string Aciklama { get; set; }
        }

        /// <summary>
        /// Simple recipe row: ReceteMalzemeId is a component of MalzemeId, needing AnaMiktari per
        /// unit, with BrmCarpani as its multiplier.
        /// </summary>
        public class MalzemeBasitRecete
        {
            public int Id { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public int? MalzemeId { get; set; }
            public decimal? Miktar { get; set; }
            public string Brm { get; set; }
            public decimal? BrmCarpani { get; set; }
            public int? BrmSira { get; set; }
            public decimal? AnaMiktari { get; set; }
            public decimal? Oran { get; set; }
            public string Aciklama { get; set; }
            public int? ReceteMalzemeId { get; set; }
        }

        #endregion

        /// <summary>
        /// A price together with the date it applies to; the dollar-indexed cost type reads the
        /// exchange rate on that date.
        /// </summary>
        public sealed record Price(decimal Fiyat, DateTime Tarih);

        /// <summary>
        /// Dictionary-backed source of prices and rates. Every lookup returns zero for a missing
        /// key instead of throwing, which is what lets the engine's fallback chains move on to the
        /// next source.
        /// </summary>
        public sealed class Prices
        {
            /// <summary>
            /// Fixed when the object is created unless set in an initializer, so all lookups in one
            /// run share the same reference date.
            /// </summary>
            public DateTime Now { get; init; } = DateTime.Now;
            /// <summary>
            /// Keyed by material id and an entry-type code; the four Stok...Nesne methods differ
            /// only in the code they look up.
            /// </summary>
            public Dictionary<(int id, int tip), Price> Last { get; } = new();

            public Dictionary<int, decimal> Fifo { get; } = new();

            public Dictionary<int, decimal> Defined { get; } = new();
            public Dictionary<(DateTime tarih, int doviz), decimal> Rates { get; } = new();

            /// <summary>
            /// A missing entry gives a zero price dated with the requested date.
            /// </summary>
            public Price StokSonAlisFiyatiGetirNesne(int id, DateTime date)
                => Last.GetValueOrDefault((id, 1)) ?? new Price(0m, date);
            public Price StokSonUretimdenGirisFiyatiGetirNesne(int id, DateTime date)
                => Last.GetValueOrDefault((id, 26)) ?? new Price(0m, date);
            public Price StokSonDepoGirisFisiSayimFazlasiGirisFiyatiGetirNesne(int id, DateTime date)
                => Last.GetValueOrDefault((id, 21)) ?? new Price(0m, date);
            public Price StokSonDevirGirisFiyatiGetirNesne(int id, DateTime date)
                => Last.GetValueOrDefault((id, 25)) ?? new Price(0m, date);


            /// <summary>
            /// The extra parameters are ignored; only the material id selects the price.
            /// </summary>
            public decimal StokFifoDegeriGetirBrmFiyat(int id, DateTime date, string a, string b, bool c)
                => Fifo.GetValueOrDefault(id);
            public decimal MaliyetFiyatiGetir(int id, DateTime date, int currency, string a, string b, string c)
                => Defined.GetValueOrDefault(id);
            /// <summary>
            /// Keys use the date part only, so any time on the same day finds the rate; the days
            /// argument is ignored.
            /// </summary>
            public decimal KurAlisGetir(DateTime date, int currency, int days)
                => Rates.GetValueOrDefault((date.Date, currency));
        }
    }
}
