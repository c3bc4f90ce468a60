/*
 * Turns Pelbetra XML export files into typed rows. Select picks, from a list of archive or folder
 * entry names, the file that fits an import mode. Documents reads that file's bytes through Read
 * and passes the XDocument to the matching PelbetraXmlRules reader, which returns invoices,
 * customer accounts, collections or products. Most readers walk the root's direct children and
 * build one plain object per element. Small helpers return empty, zero or DateTime.MinValue for
 * missing or unparsable values, and records with a blank key field are dropped. Select and
 * Documents switch on the same 0–6 mode numbers, so the two switches must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Application
{
	public static class PelbetraXmlImport
	{
		/// <summary>
		/// Parses raw file bytes into an XDocument that keeps whitespace nodes. Null, empty and
		/// over-16,000,000-byte input is rejected before any decoding.
		/// </summary>
		public static XDocument Read(byte[] bytes)
		{
			if (bytes == null || bytes.Length > 16000000 || bytes.Length == 0) throw new ArgumentException("En fazla16 MB Pelbetra XML dosyası seçin.");
			// GetEncoding returns null when the code page is not available, and the
			// null-coalescing throw turns that into a clear error.
			var enc = CodePagesEncodingProvider.Instance.GetEncoding(28599) ?? throw new InvalidOperationException("Türkçe XML kodlaması kullanılamıyor.");
			using var ms = new MemoryStream(bytes, false);
			// With BOM detection on, a UTF-8 or UTF-16 byte order mark overrides the code page.
			// Because XmlReader gets already-decoded text, any encoding declared in the XML prolog
			// has no effect.
			using var tr = new StreamReader(ms, enc, true);
			// DTDs are refused, no external resolver is used, and the character cap bounds the
			// parsed size.
			using var xr = XmlReader.Create(tr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64000000 });
			return XDocument.Load(xr, LoadOptions.PreserveWhitespace);
		}
		/// <summary>
		/// Dosya listesinde aktarım türüne uyan ilk dosyanın sırası, yoksa -1: 0=Barkodlu satış, 1=Alınan iade, 2=Müşteriler, 3=Kredi kartı, 4=Nakit, 5=Çek/senet, diğerleri=Ürünler.
		/// </summary>
		public static int Select(string[] names, int mode, bool directory = false)
		{
			// Modes 0–6 are accepted, and 6 falls through to the products branch. Any null entry
			// rejects the whole list.
			if (names == null || mode < 0 || mode > 6 || names.Any(n => n == null)) throw new ArgumentException("Pelbetra dosya listesi veya aktarım türü geçersiz.");
			// Only bare file names pass, or with directory set only names exactly one folder deep,
			// which are cut to the file name. For example, "x/Müşteriler.xml" matches in directory
			// mode but becomes "" otherwise. Entries turned into "" keep their position, so
			// returned indexes still point into the caller's array, but they can never match.
			names = names.Select(n => { var p = n.Replace('\\', '/').Split('/'); return (directory ? p.Length == 2 : p.Length == 1) ? p[p.Length - 1] : ""; }).ToArray();
			// Matches a .xml file whose base name contains v and, when excluded is given, does not
			// contain it. OrdinalIgnoreCase does not treat Turkish dotted or undotted letters as
			// their ASCII forms, which is why the cases below also try ASCII spellings.
			int xml(string v, string excluded = null) => Array.FindIndex(names, n => Path.GetExtension(n).Equals(".xml", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(n).IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0 && (string.IsNullOrWhiteSpace(excluded) || Path.GetFileNameWithoutExtension(n).IndexOf(excluded, StringComparison.OrdinalIgnoreCase) < 0));
			int file(string v) => Array.FindIndex(names, n => Path.GetFileName(n).Equals(v, StringComparison.OrdinalIgnoreCase));
			// Tries each matcher in order and returns the first hit. Earlier matchers win even
			// when a later one would match a lower index.
			int First(params Func<int>[] choices) { foreach (var c in choices) { var i = c(); if (i >= 0) return i; } return -1; }
			switch (mode)
			{
				case 0:
					return xml("Barkodlu", "Depozito");         // barkodlu satış faturası
				case 1:
					// For ["Satıcıya Alınan İade.xml", "Alınan İade.xml"], the first two matchers
					// find nothing and the third skips index 0 for its "Satıcıya", returning 1.
					return First(() => xml("Müşteriden Alınan İade"), () => xml("Musteriden Alinan Iade"), () => xml("Alınan İade", "Satıcıya"));               // alınan iade
				case 2:
					return First(() => file("Müşteriler.xml"), () => file("Musteriler.xml"));
				case 3:
					return First(() => xml("Kredi Kartı Tahsilat", null), () => xml("Kredi Karti Tahsilat", null));
				case 4:
					return xml("Nakit Tahsilat");
				case 5:
					// A "Senet" file is chosen over a file spelled "Cek" because the ASCII form is
					// tried last.
					return First(() => xml("Çek"), () => xml("Senet"), () => xml("Cek"));
				default:
					return First(() => file("Ürünler.xml"), () => file("Urunler.xml"));
			}
		}
		/// <summary>
		/// The index i passed to PelbetraDocument is the record's position in the reader's filtered
		/// list, not in the XML, because blank-key records are already removed.
		/// </summary>
		public static PelbetraDocument[] Documents(byte[] bytes, int mode)
		{
			if (mode < 0 || mode > 6) throw new ArgumentException("Pelbetra aktarım türü geçersiz.");
			var doc = Read(bytes);
			switch (mode)
			{
				case 0:
				case 1:
					// Modes 0 and 1 share the INVOICE reader; only the mode value stored on each
					// PelbetraDocument tells them apart.
					return PelbetraXmlRules.FaturalariOku(doc).Select((v, i) => new PelbetraDocument(mode, i, v, null, null, null, null)).ToArray();
				case 2:
					return PelbetraXmlRules.CarileriOku(doc).Select((v, i) => new PelbetraDocument(mode, i, null, v, null, null, null)).ToArray();
				case 3:
					return PelbetraXmlRules.KrediKartiTahsilatlariniOku(doc).Select((v, i) => new PelbetraDocument(mode, i, null, null, v, null, null)).ToArray();
				case 4:
					// Card, cash and cheque/note collections all go into the same PelbetraTahsilat
					// slot of PelbetraDocument.
					return PelbetraXmlRules.NakitTahsilatlariOku(doc).Select((v, i) => new PelbetraDocument(mode, i, null, null, v, null, null)).ToArray();
				case 5:
					return PelbetraXmlRules.CekSenetTahsilatlariniOku(doc).Select((v, i) => new PelbetraDocument(mode, i, null, null, v, null, null)).ToArray();
				default:
					return PelbetraXmlRules.UrunleriOku(doc).Select((v, i) => new PelbetraDocument(mode, i, null, null, null, v, null)).ToArray();
			}
		}
	}

	public static class PelbetraXmlRules
	{
		/// <summary>
		/// Reads AR_AP children of the root. District and province are derived from the address,
		/// and records with a blank CODE are skipped.
		/// </summary>
		public static List<PelbetraCariSatir> CarileriOku(XDocument document)
		{
			var liste = new List<PelbetraCariSatir>();
			if (document == null || document.Root == null) return liste;
			foreach (var cariEl in document.Root.Elements("AR_AP"))
			{
				var cari = new PelbetraCariSatir();
				cari.LogoKodu = Metin(cariEl, "CODE");
				cari.Unvan = Metin(cariEl, "TITLE");
				cari.Adres = Metin(cariEl, "ADDRESS1");
				cari.VergiNo = Metin(cariEl, "TAX_ID");
				cari.VergiDaire = Metin(cariEl, "TAX_OFFICE");
				cari.HesapTuru = TamSayi(cariEl, "ACCOUNT_TYPE");
				string ilce, il;
				AdresBol(cari.Adres, out ilce, out il);
				cari.Ilce = ilce;
				cari.Il = il;
				if (!string.IsNullOrWhiteSpace(cari.LogoKodu)) liste.Add(cari);
			}
			return liste;
		}

		/// <summary>
		/// Reads INVOICE children of the root. An invoice is fully parsed, including its lines,
		/// before the NUMBER check decides whether it is kept.
		/// </summary>
		public static List<PelbetraFatura> FaturalariOku(XDocument document)
		{
			var liste = new List<PelbetraFatura>();
			if (document == null || document.Root == null) return liste;
			foreach (var faturaEl in document.Root.Elements("INVOICE"))
			{
				var fatura = new PelbetraFatura();
				fatura.Tip = TamSayi(faturaEl, "TYPE");
				fatura.Numara = Metin(faturaEl, "NUMBER");
				fatura.BelgeNo = Metin(faturaEl, "DOC_NUMBER");
				// The document number falls back to the invoice number, so BelgeNo is blank only
				// when both are blank.
				if (string.IsNullOrWhiteSpace(fatura.BelgeNo)) fatura.BelgeNo = fatura.Numara;
				fatura.Tarih = Tarih(faturaEl, "DATE");
				fatura.CariKodu = Metin(faturaEl, "ARP_CODE");
				fatura.PlasiyerKodu = Metin(faturaEl, "SALESMAN_CODE");
				// The salesman code falls back to AUXIL_CODE when SALESMAN_CODE is empty.
				if (string.IsNullOrWhiteSpace(fatura.PlasiyerKodu)) fatura.PlasiyerKodu = Metin(faturaEl, "AUXIL_CODE");
				fatura.DepoKodu = Metin(faturaEl, "SOURCE_WH");
				fatura.OdemeKodu = Metin(faturaEl, "PAYMENT_CODE");
				fatura.BrutTutar = Tutar(faturaEl, "TOTAL_GROSS");
				fatura.KdvTutar = Tutar(faturaEl, "TOTAL_VAT");
				fatura.NetTutar = Tutar(faturaEl, "TOTAL_NET");
				fatura.IskontoTutar = Tutar(faturaEl, "TOTAL_DISCOUNTS");
				fatura.VadeTarihi = VadeHesapla(faturaEl, fatura.Tarih, fatura.OdemeKodu);
				var transEl = faturaEl.Element("TRANSACTIONS");
				if (transEl != null)
				{
					foreach (var tEl in transEl.Elements("TRANSACTION"))
					{
						// SADECE malzeme satırları (TYPE=0). Diğer satırları atla.
						if (TamSayi(tEl, "TYPE") != 0) continue;
						var kalem = new PelbetraFaturaKalem();
						kalem.MalzemeKodu = Metin(tEl, "MASTER_CODE");
						kalem.Barkod = Metin(tEl, "PRODUCT_BARCODE");
						kalem.Miktar = Tutar(tEl, "QUANTITY");
						kalem.Fiyat = Tutar(tEl, "PRICE");
						kalem.Toplam = Tutar(tEl, "TOTAL");
						kalem.IskontoTutar = Tutar(tEl, "DISCOUNT_DISTR");
						kalem.Birim = Metin(tEl, "UNIT_CODE");
						kalem.KdvOrani = Tutar(tEl, "VAT_RATE");
						kalem.KdvTutar = Tutar(tEl, "VAT_AMOUNT");
						kalem.NetTutar = Tutar(tEl, "TOTAL_NET");
						fatura.Kalemler.Add(kalem);
					}
				}
				if (!string.IsNullOrWhiteSpace(fatura.Numara)) liste.Add(fatura);
			}
			return liste;
		}
		/// <summary>
		/// Reads ARP_VOUCHER children. Only the first TRANSACTION and its first PAYMENT are looked
		/// at.
		/// </summary>
		public static List<PelbetraTahsilat> KrediKartiTahsilatlariniOku(XDocument document)
		{
			var liste = new List<PelbetraTahsilat>();
			if (document == null || document.Root == null) return liste;
			foreach (var tahsilatEl in document.Root.Elements("ARP_VOUCHER"))
			{
				var tahsilat = new PelbetraTahsilat();
				tahsilat.Tur = PelbetraTahsilatTur.KrediKarti;
				tahsilat.Numara = Metin(tahsilatEl, "NUMBER");
				tahsilat.Tarih = Tarih(tahsilatEl, "DATE");
				tahsilat.PlasiyerKodu = Metin(tahsilatEl, "AUXIL_CODE");
				tahsilat.CariKodu = Metin(tahsilatEl, "ARP_CODE");
				tahsilat.Tutar = Tutar(tahsilatEl, "TOTAL_CREDIT");
				tahsilat.VadeTarihi = tahsilat.Tarih;
				var transEl = tahsilatEl.Element("TRANSACTIONS");
				if (transEl != null)
				{
					var transEl2 = transEl.Element("TRANSACTION");
					if (transEl2 != null)
					{
						if (string.IsNullOrWhiteSpace(tahsilat.CariKodu)) tahsilat.CariKodu = Metin(transEl2, "ARP_CODE");
						tahsilat.MakbuzNo = Metin(transEl2, "DOC_NUMBER");
						var alacak = Tutar(transEl2, "CREDIT");
						// The amount is replaced only by positive values, so the priority is
						// PAYMENT TOTAL, then TRANSACTION CREDIT, then voucher TOTAL_CREDIT. For
						// example, TOTAL_CREDIT 100, CREDIT 0 and PAYMENT TOTAL 80 give 80.
						if (alacak > 0) tahsilat.Tutar = alacak;
						var odemeListEl = transEl2.Element("PAYMENT_LIST");
						if (odemeListEl != null)
						{
							var odemeEl = odemeListEl.Element("PAYMENT");
							if (odemeEl != null)
							{
								var vadeDate = Tarih(odemeEl, "DATE");
								if (vadeDate != DateTime.MinValue) tahsilat.VadeTarihi = vadeDate;
								var payTutar = Tutar(odemeEl, "TOTAL");
								if (payTutar > 0) tahsilat.Tutar = payTutar;
							}
						}
					}
				}
				if (!string.IsNullOrWhiteSpace(tahsilat.Numara)) liste.Add(tahsilat);
			}
			return liste;
		}

		/// <summary>
		/// Reads SD_TRANSACTION children. The salesman comes from SD_CODE, falling back to
		/// AUXIL_CODE.
		/// </summary>
		public static List<PelbetraTahsilat> NakitTahsilatlariOku(XDocument document)
		{
			var liste = new List<PelbetraTahsilat>();
			if (document == null || document.Root == null) return liste;
			foreach (var tahsilatEl in document.Root.Elements("SD_TRANSACTION"))
			{
				var tahsilat = new PelbetraTahsilat();
				tahsilat.Tur = PelbetraTahsilatTur.Nakit;
				tahsilat.Numara = Metin(tahsilatEl, "NUMBER");
				tahsilat.Tarih = Tarih(tahsilatEl, "DATE");
				tahsilat.PlasiyerKodu = Metin(tahsilatEl, "SD_CODE");
				if (string.IsNullOrWhiteSpace(tahsilat.PlasiyerKodu)) tahsilat.PlasiyerKodu = Metin(tahsilatEl, "AUXIL_CODE");
				tahsilat.CariAdi = Metin(tahsilatEl, "MASTER_TITLE");
				tahsilat.Aciklama = Metin(tahsilatEl, "DESCRIPTION");
				tahsilat.Tutar = Tutar(tahsilatEl, "AMOUNT");
				tahsilat.VadeTarihi = tahsilat.Tarih;
				var attachEl = tahsilatEl.Element("ATTACHMENT_ARP");
				if (attachEl != null)
				{
					var transEl = attachEl.Element("TRANSACTION");
					if (transEl != null)
					{
						// CariKodu is set only here, so a record without
						// ATTACHMENT_ARP/TRANSACTION keeps it null.
						tahsilat.CariKodu = Metin(transEl, "ARP_CODE");
						tahsilat.MakbuzNo = Metin(transEl, "DOC_NUMBER");
						var alacak = Tutar(transEl, "CREDIT");
						if (alacak > 0) tahsilat.Tutar = alacak;
						if (string.IsNullOrWhiteSpace(tahsilat.Aciklama)) tahsilat.Aciklama = Metin(transEl, "DESCRIPTION");
					}
				}
				if (!string.IsNullOrWhiteSpace(tahsilat.Numara)) liste.Add(tahsilat);
			}
			return liste;
		}

		/// <summary>
		/// Cheques and notes share one reader. Several fields fall back through alternative element
		/// names via IlkDolu, TarihIlk and TutarIlk.
		/// </summary>
		public static List<PelbetraTahsilat> CekSenetTahsilatlariniOku(XDocument document)
		{
			var liste = new List<PelbetraTahsilat>();
			if (document == null || document.Root == null) return liste;
			// Önce kök altındaki CQPN_ROLL öğeleri, yoksa belgedeki tüm CQPN_ROLL öğeleri taranır.
			var kayitlar = document.Root.Elements("CQPN_ROLL");
			if (!kayitlar.Any()) kayitlar = document.Root.Descendants("CQPN_ROLL");
			foreach (var rollEl in kayitlar)
			{
				var tahsilat = new PelbetraTahsilat();
				int tip = TamSayi(rollEl, "TYPE");
				// TYPE 2 gives a note; any other value, including a missing TYPE read as 0, gives
				// a cheque.
				tahsilat.Tur = tip == 2 ? PelbetraTahsilatTur.Senet : PelbetraTahsilatTur.Cek;
				tahsilat.Numara = IlkDolu(rollEl, "NUMBER", "DOC_NUMBER", "SERIAL_NO");
				tahsilat.Tarih = TarihIlk(rollEl, "DATE", "PROC_DATE");
				tahsilat.VadeTarihi = TarihIlk(rollEl, "DUE_DATE", "DUEDATE", "DATE");
				if (tahsilat.VadeTarihi == DateTime.MinValue) tahsilat.VadeTarihi = tahsilat.Tarih;
				tahsilat.CariKodu = Metin(rollEl, "ARP_CODE");
				tahsilat.PlasiyerKodu = IlkDolu(rollEl, "SALESMAN_CODE", "AUXIL_CODE");
				tahsilat.Tutar = TutarIlk(rollEl, "AMOUNT", "TOTAL", "CREDIT");
				// The receipt number tries the same names as Numara but in reverse order, so
				// SERIAL_NO wins here.
				tahsilat.MakbuzNo = IlkDolu(rollEl, "SERIAL_NO", "DOC_NUMBER", "NUMBER");
				tahsilat.BankaAdi = IlkDolu(rollEl, "BANK_NAME", "BANKACC_CODE");
				tahsilat.Aciklama = Metin(rollEl, "DESCRIPTION");
				if (string.IsNullOrWhiteSpace(tahsilat.CariKodu))
				{
					// When the roll has no account code, the first TRANSACTION at any depth under
					// ATTACHMENT_ARP, or under TRANSACTIONS when that is absent, supplies it. Its
					// amount is used only if the roll's own amount is not positive.
					var att = rollEl.Element("ATTACHMENT_ARP") ?? rollEl.Element("TRANSACTIONS");
					var tr = att == null ? null : att.Descendants("TRANSACTION").FirstOrDefault();
					if (tr != null)
					{
						tahsilat.CariKodu = Metin(tr, "ARP_CODE");
						if (tahsilat.Tutar <= 0) tahsilat.Tutar = TutarIlk(tr, "CREDIT", "AMOUNT", "TOTAL");
					}
				}
				// Unlike the other readers, a record is kept when either its number or its account
				// code is present.
				if (!string.IsNullOrWhiteSpace(tahsilat.Numara) || !string.IsNullOrWhiteSpace(tahsilat.CariKodu)) liste.Add(tahsilat);
			}
			return liste;
		}

		/// <summary>
		/// Reads ITEM children. The VAT rate comes from SELVAT, falling back to VAT when that is
		/// zero or less.
		/// </summary>
		public static List<PelbetraUrun> UrunleriOku(XDocument document)
		{
			var liste = new List<PelbetraUrun>();
			if (document == null || document.Root == null) return liste;
			foreach (var itemEl in document.Root.Elements("ITEM"))
			{
				var urun = new PelbetraUrun();
				urun.Kodu = Metin(itemEl, "CODE");
				urun.Adi = Metin(itemEl, "NAME");
				urun.Kdv = Tutar(itemEl, "SELVAT");
				if (urun.Kdv <= 0) urun.Kdv = Tutar(itemEl, "VAT");
				var unitsEl = itemEl.Element("UNITS");
				if (unitsEl != null)
				{
					foreach (var unitEl in unitsEl.Elements("UNIT"))
					{
						var birim = new PelbetraUrunBirim();
						birim.BirimKodu = Metin(unitEl, "UNIT_CODE");
						birim.Barkod = Metin(unitEl, "BARCODE");
						birim.Conv1 = Tutar(unitEl, "CONV_FACT1");
						birim.Conv2 = Tutar(unitEl, "CONV_FACT2");
						// Missing, zero or negative conversion factors become 1, so both factors
						// stay positive.
						if (birim.Conv1 <= 0) birim.Conv1 = 1;
						if (birim.Conv2 <= 0) birim.Conv2 = 1;
						urun.Birimler.Add(birim);
						if (!string.IsNullOrWhiteSpace(birim.Barkod))
						{
							// Barcodes are de-duplicated with case-sensitive comparison, and the
							// first unit barcode found becomes the product's main barcode. Units
							// without a barcode are still listed.
							if (!urun.Barkodlar.Contains(birim.Barkod)) urun.Barkodlar.Add(birim.Barkod);
							if (string.IsNullOrWhiteSpace(urun.Barkod)) urun.Barkod = birim.Barkod;
						}
					}
				}
				if (!string.IsNullOrWhiteSpace(urun.Kodu)) liste.Add(urun);
			}
			return liste;
		}

		/// <summary>
		/// Due date: a PAYMENT DATE later than the invoice date wins, then a later
		/// DISCOUNT_DUEDATE, then a day count taken from the payment code. Otherwise the invoice
		/// date is returned.
		/// </summary>
		static DateTime VadeHesapla(XElement faturaEl, DateTime tarih, string odemeKodu)
		{
			var vade = tarih;
			var odemeListEl = faturaEl.Element("PAYMENT_LIST");
			if (odemeListEl != null)
			{
				var odemeEl = odemeListEl.Element("PAYMENT");
				if (odemeEl != null)
				{
					var vadeDate = Tarih(odemeEl, "DATE");
					var indirimVade = Tarih(odemeEl, "DISCOUNT_DUEDATE");
					if (vadeDate > tarih) vade = vadeDate;
					else if (indirimVade > tarih) vade = indirimVade;
				}
			}
			if (vade <= tarih && !string.IsNullOrWhiteSpace(odemeKodu))
			{
				// All digits in the code are joined, so "30G" gives 30 and "2/30" gives 230. For
				// an invoice on 10.01, "30G" gives 09.02.
				var sayiStr = new string(odemeKodu.Where(char.IsDigit).ToArray());
				int gun;
				// Digit strings too long for int fail TryParse and leave the date unchanged. The
				// range check keeps AddDays from going past DateTime.MaxValue.
				if (int.TryParse(sayiStr, out gun) && gun > 0 && gun <= (DateTime.MaxValue - tarih).TotalDays) vade = tarih.AddDays(gun);
			}
			if (vade == DateTime.MinValue) vade = tarih;
			return vade;
		}

		/// <summary>
		/// Takes the last two comma-separated parts as district and province. For "Cd. No:5,
		/// Kadıköy, İstanbul TÜRKİYE" that is "Kadıköy" and "İstanbul" once the country spellings
		/// are removed. Fewer than two parts leaves both empty.
		/// </summary>
		static void AdresBol(string adres, out string ilce, out string il)
		{
			ilce = string.Empty;
			il = string.Empty;
			if (string.IsNullOrWhiteSpace(adres)) return;
			var parcalar = adres.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (parcalar.Length >= 2)
			{
				ilce = parcalar[parcalar.Length - 2].Trim();
				il = parcalar[parcalar.Length - 1].Trim();
				il = il.Replace("TÜRKİYE", "").Replace("TURKIYE", "").Replace("TÜRKÝYE", "").Trim(new[] { ' ', ',' });
			}
		}

		/// <summary>
		/// Returns the trimmed text of the named child, or empty when the parent or child is
		/// missing, so callers never receive null.
		/// </summary>
		static string Metin(XElement ust, string ad)
		{
			if (ust == null) return string.Empty;
			var el = ust.Element(ad);
			return el == null ? string.Empty : (el.Value ?? string.Empty).Trim();
		}

		/// <summary>
		/// Returns the first non-blank value among the named children, or empty.
		/// </summary>
		static string IlkDolu(XElement ust, params string[] adlar)
		{
			foreach (var ad in adlar)
			{
				var v = Metin(ust, ad);
				if (!string.IsNullOrWhiteSpace(v)) return v;
			}
			return string.Empty;
		}

		/// <summary>
		/// Any missing or non-integer value gives 0, so callers cannot tell an absent field from an
		/// explicit 0.
		/// </summary>
		static int TamSayi(XElement ust, string ad)
		{
			int sonuc;
			if (!int.TryParse(Metin(ust, ad), NumberStyles.Integer, CultureInfo.InvariantCulture, out sonuc)) return 0;
			return sonuc;
		}

		static decimal Tutar(XElement ust, string ad)
		{
			return TutarMetin(Metin(ust, ad));
		}
		/// <summary>
		/// Returns the first non-zero amount, including negatives, or 0.
		/// </summary>
		static decimal TutarIlk(XElement ust, params string[] adlar)
		{
			foreach (var ad in adlar)
			{
				var v = Tutar(ust, ad);
				if (v != 0) return v;
			}
			return 0;
		}
		static decimal TutarMetin(string deger)
		{
			if (string.IsNullOrWhiteSpace(deger)) return 0;
			decimal sonuc;
			// Invariant culture is tried before tr-TR. "12.50" gives 12.50. "1.234,56" fails the
			// invariant parse and tr-TR reads it as 1234.56. With no dot and a single comma the
			// invariant parse takes no thousands comma, so "12,50" goes on to tr-TR and gives 12.50.
			// Anything unparsable gives 0.
			if (decimal.TryParse(deger, deger.Contains('.') || deger.IndexOf(',') != deger.LastIndexOf(',') ? NumberStyles.Any : NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out sonuc)) return sonuc;
			if (decimal.TryParse(deger, NumberStyles.Any, Tr, out sonuc)) return sonuc;
			return 0;
		}

		/// <summary>
		/// The tr-TR culture is cached once and used as the fallback for both number and date
		/// parsing.
		/// </summary>
		static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

		static DateTime Tarih(XElement ust, string ad)
		{
			return TarihMetin(Metin(ust, ad));
		}
		/// <summary>
		/// Returns the first child date that parsed, or DateTime.MinValue, which callers treat as
		/// "no date".
		/// </summary>
		static DateTime TarihIlk(XElement ust, params string[] adlar)
		{
			foreach (var ad in adlar)
			{
				var v = Tarih(ust, ad);
				if (v != DateTime.MinValue) return v;
			}
			return DateTime.MinValue;
		}
		/// <summary>
		/// The exact invariant formats are tried before a general tr-TR parse. A parsed value is
		/// passed through ErpJsonDates.WallClock and cut to its date, and anything unparsable gives
		/// DateTime.MinValue.
		/// </summary>
		static DateTime TarihMetin(string deger)
		{
			if (string.IsNullOrWhiteSpace(deger)) return DateTime.MinValue;
			DateTime sonuc;
			var formatlar = new[] { "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" };
			if (DateTime.TryParseExact(deger, formatlar, CultureInfo.InvariantCulture, DateTimeStyles.None, out sonuc)) return ErpJsonDates.WallClock(sonuc).Date;
			if (DateTime.TryParse(deger, Tr, DateTimeStyles.None, out sonuc)) return ErpJsonDates.WallClock(sonuc).Date;
			return DateTime.MinValue;
		}
	}

	/// <summary>
	/// One customer or supplier account from AR_AP. Il and Ilce are derived from Adres, not read
	/// from the XML.
	/// </summary>
	public class PelbetraCariSatir
	{
		public string LogoKodu
		{
			get;
			set;
		}
		public string Unvan
		{
			get;
			set;
		}
		public string Adres
		{
			get;
			set;
		}
		public string VergiNo
		{
			get;
			set;
		}
		public string VergiDaire
		{
			get;
			set;
		}
		public string Il
		{
			get;
			set;
		}
		public string Ilce
		{
			get;
			set;
		}
		public int HesapTuru
		{
			get;
			set;
		}
	}
	/// <summary>
	/// One invoice header with its material lines. Tarih is DateTime.MinValue when the date is
	/// missing or unparsable.
	/// </summary>
	public class PelbetraFatura
	{
		public int Tip
		{
			get;
			set;
		}
		public string Numara
		{
			get;
			set;
		}
		public string BelgeNo
		{
			get;
			set;
		}
		public DateTime Tarih
		{
			get;
			set;
		}
		public DateTime VadeTarihi
		{
			get;
			set;
		}
		public string CariKodu
		{
			get;
			set;
		}
		public string PlasiyerKodu
		{
			get;
			set;
		}
		public string DepoKodu
		{
			get;
			set;
		}
		public string OdemeKodu
		{
			get;
			set;
		}
		public decimal BrutTutar
		{
			get;
			set;
		}
		public decimal KdvTutar
		{
			get;
			set;
		}
		public decimal NetTutar
		{
			get;
			set;
		}
		public decimal IskontoTutar
		{
			get;
			set;
		}
		public List<PelbetraFaturaKalem> Kalemler
		{
			get;
			set;
		}
		/// <summary>
		/// Kalemler starts as an empty list, so readers can add lines without a null check.
		/// </summary>
		public PelbetraFatura()
		{
			Kalemler = new List<PelbetraFaturaKalem>();
		}
	}
	public class PelbetraFaturaKalem
	{
		public string MalzemeKodu
		{
			get;
			set;
		}
		public string Barkod
		{
			get;
			set;
		}
		public decimal Miktar
		{
			get;
			set;
		}
		public decimal Fiyat
		{
			get;
			set;
		}
		public decimal Toplam
		{
			get;
			set;
		}
		public decimal IskontoTutar
		{
			get;
			set;
		}
		public string Birim
		{
			get;
			set;
		}
		public decimal KdvOrani
		{
			get;
			set;
		}
		public decimal KdvTutar
		{
			get;
			set;
		}
		public decimal NetTutar
		{
			get;
			set;
		}
	}
	/// <summary>
	/// Card, cash and cheque/note collections all use this shape. CariAdi is filled only by the
	/// cash reader and BankaAdi only by the cheque/note reader.
	/// </summary>
	public class PelbetraTahsilat
	{
		public PelbetraTahsilatTur Tur
		{
			get;
			set;
		}
		public string Numara
		{
			get;
			set;
		}
		public DateTime Tarih
		{
			get;
			set;
		}
		public DateTime VadeTarihi
		{
			get;
			set;
		}
		public string CariKodu
		{
			get;
			set;
		}
		public string CariAdi
		{
			get;
			set;
		}
		public string PlasiyerKodu
		{
			get;
			set;
		}
		public decimal Tutar
		{
			get;
			set;
		}
		public string MakbuzNo
		{
			get;
			set;
		}
		public string Aciklama
		{
			get;
			set;
		}
		public string BankaAdi
		{
			get;
			set;
		}
	}
	/// <summary>
	/// One product. Barkod is the first unit barcode and Barkodlar holds each distinct unit
	/// barcode.
	/// </summary>
	public class PelbetraUrun
	{
		public string Kodu
		{
			get;
			set;
		}
		public string Adi
		{
			get;
			set;
		}
		public string Barkod
		{
			get;
			set;
		}
		public decimal Kdv
		{
			get;
			set;
		}
		public List<string> Barkodlar
		{
			get;
			set;
		}
		public List<PelbetraUrunBirim> Birimler
		{
			get;
			set;
		}
		public PelbetraUrun()
		{
			Barkodlar = new List<string>();
			Birimler = new List<PelbetraUrunBirim>();
		}
	}
	public class PelbetraUrunBirim
	{
		public string BirimKodu
		{
			get;
			set;
		}
		public string Barkod
		{
			get;
			set;
		}
		/// <summary>
		/// Conv1 and Conv2 are set to 1 by the reader whenever the XML gives zero, a negative value
		/// or nothing.
		/// </summary>
		public decimal Conv1
		{
			get;
			set;
		}
		public decimal Conv2
		{
			get;
			set;
		}
	}

}
