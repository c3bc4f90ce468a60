/*
 * Reshapes a flat order table into a report table whose rows carry a type code. A banner row opens
 * each customer, detail rows copy each input row, and a subtotal row closes the customer. Group
 * walks the input once and detects a customer change by comparing a code|name key with the
 * previous row. The local CariTotalYaz closes the previous group using running totals and active
 * customer fields shared within the method. Groups follow input order, so the input must already
 * be sorted by customer for each customer to appear once.
 */
using System;
using System.Data;

namespace Allevik.Platform.Application
{
    /// <summary>
    /// Sipariş raporu için el ile kurulan DataTable kaynağı.
    /// </summary>
    public static class PendingSalesReportRules
    {
        /// <summary>
        /// These are the values written to SatirTipi: 0 for detail, 1 for banner and 2 for customer
        /// subtotal.
        /// </summary>
        private const int SatirDetay = 0;
        private const int SatirUstBaslik = 1;
        private const int SatirAltToplam = 2;

        /// <summary>
        /// Ham satırları cari bazında gruplar: cari üst başlığı (banner), detay satırları ve cari toplamı.
        /// </summary>
        public static DataTable Group(DataTable hamTablo)
        {
            // The schema is built before the empty check, so a null or empty input still returns a
            // table with every column and no rows.
            var rapor = new DataTable();

            // Rapor Görünüm Kolon Şeması
            rapor.Columns.Add("SatirTipi", typeof(int));

            // Üst Filtre / Banner Kolonları
            rapor.Columns.Add("CariKodu", typeof(string));
            rapor.Columns.Add("CariAdi", typeof(string));

            // Detay Kolonları
            rapor.Columns.Add("Tarih", typeof(DateTime));
            rapor.Columns.Add("No", typeof(string));
            rapor.Columns.Add("GenelSiparisDurumu", typeof(string));
            rapor.Columns.Add("Aciklama", typeof(string));
            rapor.Columns.Add("SevkAdresiAdi", typeof(string));

            // Malzeme ve Miktarlar
            rapor.Columns.Add("MalzemeKodu", typeof(string));
            rapor.Columns.Add("MalzemeAdi", typeof(string));
            rapor.Columns.Add("Miktar", typeof(decimal));
            rapor.Columns.Add("Birim", typeof(string));
            rapor.Columns.Add("SevkEdilen", typeof(decimal));
            rapor.Columns.Add("Bekleyen", typeof(decimal));
            rapor.Columns.Add("Net", typeof(decimal));
            rapor.Columns.Add("GenelTutar", typeof(decimal));
            rapor.Columns.Add("BekleyenTutar", typeof(decimal));

            if (hamTablo == null || hamTablo.Rows.Count == 0)
                return rapor;

            // Null means no customer is open yet. The first row therefore always opens a banner,
            // and CariTotalYaz writes nothing before that.
            string? oncekiCariAnahtar = null;
            string aktifCariKodu = "";
            string aktifCariAdi = "";

            // Cari Toplamları
            decimal tMiktar = 0, tSevk = 0, tBekleyen = 0, tNet = 0, tGenel = 0, tBekleyenTutar = 0;

            void CariTotalYaz()
            {
                if (oncekiCariAnahtar == null) return;

                // Subtotal rows leave Tarih, No and the other text columns as DBNull and put the
                // label in MalzemeAdi.
                var row = rapor.NewRow();
                row["SatirTipi"] = SatirAltToplam;
                row["CariKodu"] = aktifCariKodu;
                row["CariAdi"] = aktifCariAdi;
                row["MalzemeAdi"] = "Cari Toplam";
                row["Miktar"] = tMiktar;
                row["SevkEdilen"] = tSevk;
                row["Bekleyen"] = tBekleyen;
                row["Net"] = tNet;
                row["GenelTutar"] = tGenel;
                row["BekleyenTutar"] = tBekleyenTutar;
                rapor.Rows.Add(row);
            }

            foreach (DataRow satir in hamTablo.Rows)
            {
                // DBNull becomes an empty string, so a null code and an empty code fall into the
                // same key. CariKodu and CariAdi are read through the indexer, so both columns
                // must exist.
                string cariKodu = satir["CariKodu"] == DBNull.Value ? "" : satir["CariKodu"].ToString()!;
                string cariAdi = satir["CariAdi"] == DBNull.Value ? "" : satir["CariAdi"].ToString()!;
                string yeniAnahtar = cariKodu + "|" + cariAdi;

                // 1. CARİ KIRILIMI (Banner Satırı)
                if (oncekiCariAnahtar != yeniAnahtar)
                {
                    // The previous customer's subtotal must be written before the totals are reset
                    // and the new banner is added. Otherwise it would land after the new banner or
                    // show zeros.
                    CariTotalYaz();

                    tMiktar = tSevk = tBekleyen = tNet = tGenel = tBekleyenTutar = 0;
                    aktifCariKodu = cariKodu;
                    aktifCariAdi = cariAdi;
                    oncekiCariAnahtar = yeniAnahtar;

                    var bRow = rapor.NewRow();
                    bRow["SatirTipi"] = SatirUstBaslik;
                    bRow["CariKodu"] = cariKodu;
                    bRow["CariAdi"] = cariAdi;
                    // For example, code C001 and name ABC give the label "CARİ: C001 - ABC".
                    bRow["MalzemeAdi"] = "CARİ: " + cariKodu + " - " + cariAdi;
                    rapor.Rows.Add(bRow);
                }

                // Veri Okuma
                decimal miktar = DecimalGetir(satir, "Miktar");
                // The helper returns 0 for a missing column, null, DBNull or a value
                // Convert.ToDecimal rejects, so a bad cell adds 0 to the subtotal.
                decimal sevk = DecimalGetir(satir, "SevkEdilen");
                decimal bekleyen = DecimalGetir(satir, "Bekleyen");
                decimal net = DecimalGetir(satir, "Net");
                decimal genelTutar = DecimalGetir(satir, "GenelTutar");
                decimal bekleyenTutar = DecimalGetir(satir, "BekleyenTutar");

                // Totals sum the values exactly as they are written to the detail rows. Bekleyen
                // is read from the input, not computed as Miktar minus SevkEdilen.
                tMiktar += miktar;
                tSevk += sevk;
                tBekleyen += bekleyen;
                tNet += net;
                tGenel += genelTutar;
                tBekleyenTutar += bekleyenTutar;

                // 2. DETAY SATIRI
                var dRow = rapor.NewRow();
                dRow["SatirTipi"] = SatirDetay;
                dRow["CariKodu"] = cariKodu;
                dRow["CariAdi"] = cariAdi;
                // Tarih is copied as is; it must be DBNull or convertible to DateTime to fit the
                // column.
                dRow["Tarih"] = satir["Tarih"];
                // No, GenelSiparisDurumu, MalzemeKodu, MalzemeAdi and Birim are read through the
                // indexer, so these columns are required in the input. Aciklama and SevkAdresiAdi
                // are optional because they go through StringGetir.
                dRow["No"] = satir["No"] == DBNull.Value ? "" : satir["No"].ToString();
                dRow["GenelSiparisDurumu"] = satir["GenelSiparisDurumu"] == DBNull.Value ? "" : satir["GenelSiparisDurumu"].ToString();
                dRow["Aciklama"] = StringGetir(satir, "Aciklama");
                dRow["SevkAdresiAdi"] = StringGetir(satir, "SevkAdresiAdi");
                dRow["MalzemeKodu"] = satir["MalzemeKodu"] == DBNull.Value ? "" : satir["MalzemeKodu"].ToString();
                dRow["MalzemeAdi"] = satir["MalzemeAdi"] == DBNull.Value ? "" : satir["MalzemeAdi"].ToString();
                dRow["Miktar"] = miktar;
                dRow["Birim"] = satir["Birim"] == DBNull.Value ? "" : satir["Birim"].ToString();
                dRow["SevkEdilen"] = sevk;
                dRow["Bekleyen"] = bekleyen;
                dRow["Net"] = net;
                dRow["GenelTutar"] = genelTutar;
                dRow["BekleyenTutar"] = bekleyenTutar;
                rapor.Rows.Add(dRow);
            }

            CariTotalYaz(); // Son cari toplamı

            return rapor;
        }

        /// <summary>
        /// Checks that the column exists before reading and swallows any conversion error,
        /// returning 0 in each failure case.
        /// </summary>
        private static decimal DecimalGetir(DataRow row, string kolon)
        {
            if (row.Table == null || !row.Table.Columns.Contains(kolon)) return 0;
            if (row[kolon] == DBNull.Value || row[kolon] == null) return 0;
            try { return Convert.ToDecimal(row[kolon]); }
            catch { return 0; }
        }

        /// <summary>
        /// Follows the same pattern as DecimalGetir but for text, returning an empty string on
        /// failure; it also tolerates a null row.
        /// </summary>
        private static string StringGetir(DataRow row, string kolon)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(kolon)) return "";
            if (row[kolon] == DBNull.Value || row[kolon] == null) return "";
            return row[kolon].ToString()!;
        }
    }
}
