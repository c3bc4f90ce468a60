/*
 * Turns one live bank movement, plus optional account, cached account, bank card and company
 * records, into a Receipt made of display-ready strings. Build takes each value from the first
 * non-blank source in a fixed priority order through Ilk and formats amounts with Turkish culture.
 * It identifies the bank by folding candidate names with Katla and matching them against the
 * ordered Tanimlar keyword table. The sign of the movement decides the direction, and the company
 * and counterparty details are then placed on the sender or receiver side to match. All helpers
 * are static and share no state except the read-only culture and bank table.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Allevik.Platform.Application;

public static class BankLiveReceiptRules
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Canlı banka hareketi için yayın diline yakın makbuz modeli üretir.
    /// Banka adı hangi alandaysa alsın; önce adı belirlenir, sonra logo/unvan/tür seçilir.
    /// </summary>
    public static Receipt Build(
        Movement hareket,
        Account hesap,
        Bank bankaKarti,
        Cache canliHesap,
        Company sirket,
        Func<decimal, string> words)
    {
        // The IBAN comes from the account record first, then the cached live account, then
        // whichever movement number passes IbanGibi. Ilk yields empty text when no source is
        // usable.
        string iban = Ilk(hesap?.Iban, canliHesap?.IBAN, IbanGibi(hareket.ResponseHesapNo) ? hareket.ResponseHesapNo : null, IbanGibi(hareket.HesapNo) ? hareket.HesapNo : null);
        // The movement's own number counts as an account number only when it is not IBAN-shaped,
        // so that source never fills both the IBAN and the account number.
        string hesapNo = Ilk(hesap?.HesapNo, canliHesap?.HesapNo, IbanGibi(hareket.HesapNo) ? null : hareket.HesapNo);
        string sube = SubeMetni(hesap, canliHesap, hareket);
        // The source is chosen before normalizing, so a missing currency on both sources ends up
        // as TL rather than empty.
        string paraBirimi = ParaBirimiYazi(Ilk(hareket.ParaBirimi, canliHesap?.ParaBirimi));
        // The display name and the bank definition below are resolved independently over the same
        // source order. An unrecognized cache name with a movement name of "Akbank" keeps the
        // cache text as bankaAdi but still finds the Akbank definition.
        string bankaAdi = Ilk(canliHesap?.BankaAdi, hareket.BankaAdi, bankaKarti?.Adi, hesap?.HesapAdi);
        var banka = BankaBul(canliHesap?.BankaAdi) ?? BankaBul(hareket.BankaAdi) ?? BankaBul(bankaKarti?.Adi) ?? BankaBul(hesap?.HesapAdi);

        bool giden = GidenMi(hareket);
        decimal tutar = TutarAl(hareket);
        // TutarAl always returns a magnitude, so the sign comes only from the direction: an
        // outgoing 1234.5 in TL becomes "-1.234,50 TL".
        var tutarMetni = (giden ? "-" : "+") + tutar.ToString("N2", Tr);
        if (paraBirimi.Length > 0) tutarMetni += " " + paraBirimi;

        string sirketAd = "";
        string sirketAdres = "";
        string sirketVkn = "";
        // Without a company all three company fields stay empty, which leaves the company side of
        // the receipt blank.
        if (sirket != null)
        {
            // The trade title is preferred over the plain name, and the tax number over the
            // identity number.
            sirketAd = Ilk(sirket.TicariUnvani, sirket.Adi);
            sirketAdres = SirketAdresi(sirket);
            sirketVkn = Ilk(sirket.VNo, sirket.TckNo);
        }

        // The first non-blank description doubles as the counterparty title, on whichever side is
        // not the company.
        string aciklama = Ilk(hareket.DekontAlacakAciklama, hareket.IslemAciklama, hareket.Aciklama);
        string karsiIban = IbanDuzenle(hareket.KarsiHesapIBAN);
        string aliciBankaAdi = (hareket.AliciBankaAdi ?? "").Trim();
        string aliciSubeAdi = (hareket.AliciSubeAdi ?? "").Trim();
        // The company's own number is passed in so that it is filtered out of the counterparty
        // identities.
        string karsiKimlik = KarsiKimlik(hareket, sirketVkn);

        // A recognized bank shows its full legal title, otherwise the raw name is shown. A blank
        // result becomes the placeholder "Banka".
        string bankaEkranAdi = banka is null ? bankaAdi : banka.Unvan;
        if (string.IsNullOrWhiteSpace(bankaEkranAdi)) bankaEkranAdi = "Banka";

        var r = new Receipt
        {
            BankaUnvan = bankaEkranAdi,
            BankaKisaAd = banka is null ? bankaAdi : banka.KisaAd,
            LogoDosya = banka?.LogoDosya,
            IslemTuru = IslemTuruMetni(hareket, giden),
            Tutar = tutarMetni,
            Sube = sube,
            HesapNo = hesapNo,
            Iban = IbanDuzenle(iban),
            ParaBirimi = paraBirimi,
            HesapAdi = hesap == null ? "" : hesap.HesapAdi,
            HesapKodu = hesap == null ? "" : hesap.HesapKodu,
            IslemTarihi = TarihMetni(hareket),
            Valor = (hareket.Valor ?? "").Trim(),
            DekontNo = (hareket.DekontNo ?? "").Trim(),
            IslemNo = (hareket.IslemNo ?? "").Trim(),
            SorguNo = Ilk(hareket.EftSorguNumarasi, hareket.EftIlgiliSorguNumarasi),
            MakbuzNo = MakbuzMetni(hareket),
            Aciklama = AciklamaBirlestir(hareket),
            IslemSonrasiBakiye = ParaMetin(hareket.IslemSonrasiBakiye, paraBirimi),
            KullanilabilirBakiye = ParaMetin(hareket.KullanilabilirBakiye ?? hareket.Bakiye, paraBirimi),
            Bsmv = SerbestTutar(hareket.Bsmv, paraBirimi),
            Faiz = SerbestTutar(hareket.Faiz, paraBirimi),
            Yalniz = YalnizMetni(tutar, paraBirimi, words)
        };

        string bankaBasligi = bankaEkranAdi;
        // For an outgoing movement the company is the sender, with this account's formatted IBAN,
        // branch and bank title, and the counterparty IBAN, bank, branch and IDs go to the
        // receiver. The else branch mirrors this assignment field for field.
        if (giden)
        {
            r.GonderenUnvan = sirketAd;
            r.GonderenAdres = sirketAdres;
            r.GonderenIban = r.Iban;
            r.GonderenBanka = bankaBasligi;
            r.GonderenSube = sube;
            r.GonderenVkn = sirketVkn;
            r.AliciUnvan = aciklama;
            r.AliciAdres = "";
            r.AliciIban = karsiIban;
            r.AliciBanka = aliciBankaAdi;
            r.AliciSube = aliciSubeAdi;
            r.AliciVkn = karsiKimlik;
        }
        else
        {
            r.GonderenUnvan = aciklama;
            r.GonderenAdres = "";
            r.GonderenIban = karsiIban;
            r.GonderenBanka = aliciBankaAdi;
            r.GonderenSube = aliciSubeAdi;
            r.GonderenVkn = karsiKimlik;
            r.AliciUnvan = sirketAd;
            r.AliciAdres = sirketAdres;
            r.AliciIban = r.Iban;
            r.AliciBanka = bankaBasligi;
            r.AliciSube = sube;
            r.AliciVkn = sirketVkn;
        }

        return r;
    }

    /// <summary>
    /// Every value is a preformatted string. Missing data is mostly empty text, but LogoDosya is
    /// null when no bank is recognized or its definition has no logo.
    /// </summary>
    public sealed class Receipt
    {
        public string BankaUnvan { get; set; }
        public string BankaKisaAd { get; set; }
        public string LogoDosya { get; set; }
        public string IslemTuru { get; set; }
        public string Tutar { get; set; }
        public string Sube { get; set; }
        public string HesapNo { get; set; }
        public string Iban { get; set; }
        public string ParaBirimi { get; set; }
        public string HesapAdi { get; set; }
        public string HesapKodu { get; set; }
        public string IslemTarihi { get; set; }
        public string Valor { get; set; }
        public string DekontNo { get; set; }
        public string IslemNo { get; set; }
        public string SorguNo { get; set; }
        public string MakbuzNo { get; set; }

        public string GonderenUnvan { get; set; }
        public string GonderenAdres { get; set; }
        public string GonderenIban { get; set; }
        public string GonderenBanka { get; set; }
        public string GonderenSube { get; set; }
        public string GonderenVkn { get; set; }

        public string AliciUnvan { get; set; }
        public string AliciAdres { get; set; }
        public string AliciIban { get; set; }
        public string AliciBanka { get; set; }
        public string AliciSube { get; set; }
        public string AliciVkn { get; set; }

        public string Aciklama { get; set; }
        public string IslemSonrasiBakiye { get; set; }
        public string KullanilabilirBakiye { get; set; }
        public string Bsmv { get; set; }
        public string Faiz { get; set; }
        public string Yalniz { get; set; }
    }

    /// <summary>
    /// Input movement as received. Text fields are trimmed when read, and the nullable amounts keep
    /// a missing value apart from zero.
    /// </summary>
    public sealed class Movement
    {
        public string IslemNo { get; set; }
        public DateTime? IslemZamaniDT { get; set; }
        public string Aciklama { get; set; }
        public string AlacakBorc { get; set; }
        public string AlacakliVKN { get; set; }
        public string AmirVKN { get; set; }
        public string IslemAciklama { get; set; }
        public string BorcluVKN { get; set; }
        public string DekontNo { get; set; }
        public decimal? IslemSonrasiBakiye { get; set; }
        public string IslemTarihi { get; set; }
        public string IslemSaati { get; set; }
        public decimal? KullanilabilirBakiye { get; set; }
        public string LehdarTCKN { get; set; }
        public string ResponseHesapNo { get; set; }
        public string MakbuzNo { get; set; }
        public string ParaBirimi { get; set; }
        public decimal? Tutar { get; set; }
        public decimal? TutarEksiArti { get; set; }
        public string VKN { get; set; }
        public decimal? Bakiye { get; set; }
        public string AliciBankaAdi { get; set; }
        public string AliciSubeAdi { get; set; }
        public string BankaAdi { get; set; }
        public string Bsmv { get; set; }
        public string DekontAlacakAciklama { get; set; }
        public string EftIlgiliSorguNumarasi { get; set; }
        public string EftSorguNumarasi { get; set; }
        public string EkDetay1 { get; set; }
        public string Faiz { get; set; }
        public string HesapNo { get; set; }
        public string IslemiYapanSube { get; set; }
        public string MusteriRef { get; set; }
        public string Valor { get; set; }
        public string KarsiHesapIBAN { get; set; }
        public bool? IptalEdildi { get; set; }
    }

    public sealed class Cache
    {
        public string BankaAdi { get; set; }
        public string SubeNo { get; set; }
        public string HesapNo { get; set; }
        public string IBAN { get; set; }
        public string ParaBirimi { get; set; }
    }

    public sealed class Account
    {
        public string HesapKodu { get; set; }
        public string HesapAdi { get; set; }
        public string Iban { get; set; }
        public string Sube { get; set; }
        public string SubeKodu { get; set; }
        public string HesapNo { get; set; }
    }

    public sealed class Bank
    {
        public string Adi { get; set; }
    }

    public sealed class Company
    {
        public string Adi { get; set; }
        public string Adres { get; set; }
        public string Il { get; set; }
        public string Ilce { get; set; }
        public string VNo { get; set; }
        public string TicariUnvani { get; set; }
        public string TckNo { get; set; }
    }

    /// <summary>
    /// One recognizable bank: short display name, legal title, optional logo file, and keywords
    /// written in the folded form that Katla produces.
    /// </summary>
    private sealed class BankaTanim
    {
        public string KisaAd;
        public string Unvan;
        public string LogoDosya;
        public string[] Anahtarlar;
    }

    /// <summary>
    /// The table is scanned top to bottom and the first matching keyword wins, so more specific
    /// names must stay ahead of the generic names they contain.
    /// </summary>
    private static readonly BankaTanim[] Tanimlar = new[]
    {
        // Önce katılım bankaları; "Ziraat Katılım" metni metin içinde ayrıca genel Ziraat filtresine girmez.
        T("Ziraat Katılım", "Ziraat Katılım Bankası A.Ş.", "ziraatkatilim.png", "ziraat katilim"),
        T("Ziraat Dinamik", "Ziraat Dinamik Banka A.Ş.", null, "ziraat dinamik"),
        T("Vakıf Katılım", "Vakıf Katılım Bankası A.Ş.", "vakifkatilim.png", "vakif katilim", "vakifbank katilim"),
        T("Emlak Katılım", "Emlak Katılım Bankası A.Ş.", "emlakkatilim.png", "emlak katilim"),
        T("Dünya Katılım", "Dünya Katılım Bankası A.Ş.", "dunyakatilim.png", "dunya katilim"),
        T("Hayat Finans", "Hayat Finans Katılım Bankası A.Ş.", "hayatfinans.png", "hayat finans"),
        T("Türkiye Finans", "Türkiye Finans Katılım Bankası A.Ş.", "turkiyefinans.png", "turkiye finans"),
        T("Kuveyt Türk", "Kuveyt Türk Katılım Bankası A.Ş.", "kuveytturk.png", "kuveyt"),
        T("Albaraka Türk", "Albaraka Türk Katılım Bankası A.Ş.", "albaraka.png", "albaraka"),
        T("TOM Katılım", "TOM Katılım Bankası A.Ş.", null, "tom katilim", "tom bank"),
        T("Enpara", "Enpara Bank A.Ş.", "enpara.png", "enpara"),
        T("QNB", "QNB Bank A.Ş.", "qnb.png", "qnb", "finansbank"),
        T("Garanti BBVA", "Türkiye Garanti Bankası A.Ş.", "garanti.png", "garanti", "bbva"),
        T("Yapı Kredi", "Yapı ve Kredi Bankası A.Ş.", "yapikredi.png", "yapi kredi", "yapikredi", "ykb"),
        T("Akbank", "Akbank T.A.Ş.", "akbank.png", "akbank"),
        T("Halkbank", "Türkiye Halk Bankası A.Ş.", "halkbank.png", "halkbank", "halk bank"),
        T("VakıfBank", "Türkiye Vakıflar Bankası T.A.O.", "vakifbank.png", "vakifbank", "vakiflar bank"),
        T("İş Bankası", "Türkiye İş Bankası A.Ş.", "isbank.png", "isbank", "is bank"),
        T("DenizBank", "Denizbank A.Ş.", "denizbank.png", "denizbank", "deniz bank"),
        T("TEB", "Türk Ekonomi Bankası A.Ş.", "teb.png", "cepteteb", "turk ekonomi", "teb"),
        T("ING", "ING Bank A.Ş.", "ing.png", "ing bank", "ing"),
        T("HSBC", "HSBC Bank A.Ş.", "hsbc.png", "hsbc"),
        T("Şekerbank", "Şekerbank T.A.Ş.", "sekerbank.png", "sekerbank", "seker bank"),
        T("Fibabanka", "Fibabanka A.Ş.", "fibabanka.png", "fibabanka", "fiba bank"),
        T("Odeabank", "Odea Bank A.Ş.", "odeabank.png", "odeabank", "odea bank"),
        T("Alternatif Bank", "Alternatifbank A.Ş.", "alternatifbank.png", "alternatifbank", "alternatif bank"),
        T("Anadolubank", "Anadolubank A.Ş.", "anadolubank.png", "anadolubank", "anadolu bank"),
        T("Burgan Bank", "Burgan Bank A.Ş.", "burgan.png", "burgan"),
        T("Aktif Bank", "Aktif Yatırım Bankası A.Ş.", "aktifbank.png", "aktif yatirim", "aktif bank"),
        T("ICBC Turkey", "ICBC Turkey Bank A.Ş.", "icbc.png", "icbc"),
        T("A&T Bank", "Arap Türk Bankası A.Ş.", "atbank.png", "arap turk", "at bank", "a t bank"),
        // En sona: yalnız katılım sayılmayan düz Ziraat Bankası.
        T("Ziraat Bankası", "Türkiye Cumhuriyeti Ziraat Bankası A.Ş.", "ziraat.png", "ziraat")
    };

    /// <summary>
    /// Because of params, each row can list any number of keywords after the logo.
    /// </summary>
    private static BankaTanim T(string kisaAd, string unvan, string logo, params string[] anahtarlar)
    {
        return new BankaTanim { KisaAd = kisaAd, Unvan = unvan, LogoDosya = logo, Anahtarlar = anahtarlar };
    }

    /// <summary>
    /// Folds the name once and returns the first definition with a matching keyword; blank input
    /// returns null without scanning. Example: "T.C. Ziraat Bankası" folds to "t c ziraat bankasi",
    /// no earlier keyword fits, and the last row's "ziraat" matches.
    /// </summary>
    private static BankaTanim BankaBul(string ad)
    {
        string metin = Katla(ad);
        if (metin.Length == 0) return null;
        foreach (var tanim in Tanimlar)
        {
            foreach (var anahtar in tanim.Anahtarlar)
            {
                if (AnahtarUyar(metin, anahtar)) return tanim;
            }
        }
        return null;
    }

    /// <summary>
    /// The short codes must stand as whole words, and the A&amp;T keys must begin a word, so
    /// "ziraat bankasi" does not match "at bank". All other keys match anywhere as plain
    /// substrings.
    /// </summary>
    private static bool AnahtarUyar(string metin, string anahtar)
    {
        if (anahtar == "ing" || anahtar == "teb" || anahtar == "ykb")
            return TokenVar(metin, anahtar);
        if (anahtar == "at bank" || anahtar == "a t bank")
            return SoldanKelime(metin, anahtar);
        return metin.IndexOf(anahtar, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Accepts an occurrence that starts the text or follows a space; the end of the match is not
    /// checked. Each miss restarts the search one character later, so every occurrence is tried.
    /// </summary>
    private static bool SoldanKelime(string metin, string anahtar)
    {
        int i = 0;
        while (i < metin.Length)
        {
            int pos = metin.IndexOf(anahtar, i, StringComparison.Ordinal);
            if (pos < 0) return false;
            if (pos == 0 || metin[pos - 1] == ' ') return true;
            i = pos + 1;
        }
        return false;
    }

    /// <summary>
    /// Like SoldanKelime, but a space or the end of the text must also follow the match: "ing"
    /// matches "ing bank" but not "ingiltere".
    /// </summary>
    private static bool TokenVar(string metin, string token)
    {
        int i = 0;
        while (i < metin.Length)
        {
            int pos = metin.IndexOf(token, i, StringComparison.Ordinal);
            if (pos < 0) return false;
            bool solOk = pos == 0 || metin[pos - 1] == ' ';
            int sonIdx = pos + token.Length;
            bool sagOk = sonIdx >= metin.Length || metin[sonIdx] == ' ';
            if (solOk && sagOk) return true;
            i = pos + 1;
        }
        return false;
    }

    /// <summary>
    /// Builds the comparison form for bank names and transaction types. The text is trimmed and
    /// lowercased in Turkish, six Turkish letters are mapped to ASCII, and each run of other
    /// non-alphanumeric characters becomes one space. Letters outside the mapping pass through
    /// unchanged.
    /// </summary>
    private static string Katla(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim().ToLower(Tr);
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            char z = ch;
            // Both ı and i end up as i, because Turkish lowercasing turns "I" into ı and "İ" into
            // i.
            if (z == 'ı' || z == 'i') z = 'i';
            else if (z == 'ş') z = 's';
            else if (z == 'ğ') z = 'g';
            else if (z == 'ü') z = 'u';
            else if (z == 'ö') z = 'o';
            else if (z == 'ç') z = 'c';

            // The last-character check keeps separators from doubling, so "a.-b" becomes "a b".
            if (char.IsLetterOrDigit(z)) sb.Append(z);
            else if (sb.Length == 0 || sb[^1] != ' ') sb.Append(' ');
        }
        // Trim removes the leading or trailing separator space the loop can leave.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// A nonzero signed amount decides by its sign. A zero or missing one falls back to the
    /// debit/credit code, where only B, BORC or BORÇ, in any case after trimming, mean outgoing.
    /// </summary>
    private static bool GidenMi(Movement hareket)
    {
        if (hareket.TutarEksiArti.HasValue && hareket.TutarEksiArti.Value != 0m) return hareket.TutarEksiArti.Value < 0m;
        string bc = (hareket.AlacakBorc ?? "").Trim().ToUpper(Tr);
        return bc == "B" || bc == "BORC" || bc == "BORÇ";
    }

    /// <summary>
    /// Uses the same source choice as GidenMi and returns the magnitude. A signed zero defers to
    /// Tutar, and no amount at all gives 0.
    /// </summary>
    private static decimal TutarAl(Movement hareket)
    {
        if (hareket.TutarEksiArti.HasValue && hareket.TutarEksiArti.Value != 0m) return Math.Abs(hareket.TutarEksiArti.Value);
        if (hareket.Tutar.HasValue) return Math.Abs(hareket.Tutar.Value);
        return 0m;
    }

    /// <summary>
    /// Joins the three description fields, folds them, and tests keywords as substrings in the
    /// order fast, eft, havale, virman, pos. Text containing both eft and fast is therefore
    /// labelled FAST, and virman and POS carry no direction. Cancelled movements get a prefix on
    /// top of the chosen label.
    /// </summary>
    private static string IslemTuruMetni(Movement hareket, bool giden)
    {
        string metin = Katla(Ilk(hareket.Aciklama, "") + " " + Ilk(hareket.IslemAciklama, "") + " " + Ilk(hareket.DekontAlacakAciklama, ""));
        string t;
        if (metin.IndexOf("fast", StringComparison.Ordinal) >= 0) t = giden ? "GİDEN FAST" : "GELEN FAST";
        else if (metin.IndexOf("eft", StringComparison.Ordinal) >= 0) t = giden ? "GİDEN EFT" : "GELEN EFT";
        else if (metin.IndexOf("havale", StringComparison.Ordinal) >= 0) t = giden ? "GİDEN HAVALE" : "GELEN HAVALE";
        else if (metin.IndexOf("virman", StringComparison.Ordinal) >= 0) t = "VİRMAN";
        else if (metin.IndexOf("pos", StringComparison.Ordinal) >= 0) t = "POS";
        else t = giden ? "BORÇ HAREKETİ" : "ALACAK HAREKETİ";
        if (hareket.IptalEdildi == true) return "İPTAL - " + t;
        return t;
    }

    /// <summary>
    /// The parsed timestamp is used only when its year is after 1900, which rules out default
    /// DateTime values. Otherwise the raw date and time are joined with a space, or the date stands
    /// alone when there is no time.
    /// </summary>
    private static string TarihMetni(Movement hareket)
    {
        if (hareket.IslemZamaniDT.HasValue && hareket.IslemZamaniDT.Value.Year > 1900)
            return hareket.IslemZamaniDT.Value.ToString("dd.MM.yyyy HH:mm:ss", Tr);
        string t = (hareket.IslemTarihi ?? "").Trim();
        string s = (hareket.IslemSaati ?? "").Trim();
        return s.Length > 0 ? (t + " " + s).Trim() : t;
    }

    /// <summary>
    /// Two different references print as "receipt / customer ref". Equal ones (ignoring case) or a
    /// single one appear once, and none gives empty text.
    /// </summary>
    private static string MakbuzMetni(Movement hareket)
    {
        string makbuz = (hareket.MakbuzNo ?? "").Trim();
        string musteri = (hareket.MusteriRef ?? "").Trim();
        if (makbuz.Length > 0 && musteri.Length > 0 && !string.Equals(makbuz, musteri, StringComparison.OrdinalIgnoreCase))
            return makbuz + " / " + musteri;
        return Ilk(makbuz, musteri);
    }

    /// <summary>
    /// Builds a multi-line text from four fields in order, skipping blanks and any text already
    /// contained in what was collected, ignoring case. "EFT" after "GELEN EFT ÖDEME" is dropped,
    /// but a longer later text that contains an earlier one is still added.
    /// </summary>
    private static string AciklamaBirlestir(Movement hareket)
    {
        string[] dizi = { hareket.Aciklama, hareket.IslemAciklama, hareket.DekontAlacakAciklama, hareket.EkDetay1 };
        var sb = new StringBuilder();
        foreach (var d in dizi)
        {
            string s = (d ?? "").Trim();
            if (s.Length == 0) continue;
            if (sb.Length > 0 && sb.ToString().IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (sb.Length > 0) sb.AppendLine();
            sb.Append(s);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Collects counterparty numbers in field order, skipping blanks, the company's own number
    /// after normalizing both, and values already contained in the result. Example: AlacakliVKN
    /// 111, a BorcluVKN equal to the company's, and VKN 111 give "111".
    /// </summary>
    private static string KarsiKimlik(Movement hareket, string sirketVkn)
    {
        string[] adaylar = { hareket.AlacakliVKN, hareket.BorcluVKN, hareket.AmirVKN, hareket.LehdarTCKN, hareket.VKN };
        string sirketNorm = NormalizeIban(sirketVkn);
        var sb = new StringBuilder();
        foreach (var aday in adaylar)
        {
            string t = (aday ?? "").Trim();
            if (t.Length == 0) continue;
            if (sirketNorm.Length > 0 && NormalizeIban(t) == sirketNorm) continue;
            if (sb.Length > 0 && sb.ToString().IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (sb.Length > 0) sb.Append(" / ");
            sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Branch priority is account code and name as "code - name", then either one alone, then the
    /// cached branch number, then the branch that processed the movement, or empty text.
    /// </summary>
    private static string SubeMetni(Account hesap, Cache canli, Movement hareket)
    {
        string subeKodu = hesap == null ? "" : (hesap.SubeKodu ?? "").Trim();
        string sube = hesap == null ? "" : (hesap.Sube ?? "").Trim();
        if (subeKodu.Length > 0 && sube.Length > 0) return subeKodu + " - " + sube;
        if (sube.Length > 0) return sube;
        if (subeKodu.Length > 0) return subeKodu;
        if (canli != null && !string.IsNullOrWhiteSpace(canli.SubeNo)) return canli.SubeNo.Trim();
        return (hareket.IslemiYapanSube ?? "").Trim();
    }

    /// <summary>
    /// Yields "address district / city", dropping blank pieces together with the separators around
    /// them.
    /// </summary>
    private static string SirketAdresi(Company sirket)
    {
        string adres = (sirket.Adres ?? "").Trim();
        string il = (sirket.Il ?? "").Trim();
        string ilce = (sirket.Ilce ?? "").Trim();
        string yer = ilce;
        if (il.Length > 0) yer = yer.Length > 0 ? yer + " / " + il : il;
        if (yer.Length == 0) return adres;
        if (adres.Length == 0) return yer;
        return adres + " " + yer;
    }

    /// <summary>
    /// Takes the amount in words from the delegate. If the delegate throws or returns blank, the
    /// numeric amount is used instead, for example "Yalnız 1.234,50 TL.".
    /// </summary>
    private static string YalnizMetni(decimal tutar, string paraBirimi, Func<decimal, string> words)
    {
        tutar = Math.Abs(tutar);
        string yazi = "";
        try { yazi = words(tutar); } catch { yazi = ""; }
        if (string.IsNullOrWhiteSpace(yazi)) return "Yalnız " + tutar.ToString("N2", Tr) + " " + paraBirimi + ".";
        yazi = yazi.Trim();
        // The currency is appended only when the words mention neither it nor TL, so a delegate
        // that already names the currency is not doubled.
        if (yazi.IndexOf(paraBirimi, StringComparison.OrdinalIgnoreCase) < 0 && yazi.IndexOf("TL", StringComparison.OrdinalIgnoreCase) < 0)
            yazi += " " + paraBirimi;
        return "Yalnız " + yazi + ".";
    }

    /// <summary>
    /// Null means no balance was supplied and yields empty text; a zero balance is still printed.
    /// </summary>
    private static string ParaMetin(decimal? tutar, string paraBirimi)
    {
        if (!tutar.HasValue) return "";
        return tutar.Value.ToString("N2", Tr) + " " + paraBirimi;
    }

    private static string SerbestTutar(string ham, string paraBirimi)
    {
        if (string.IsNullOrWhiteSpace(ham)) return "";
        // tr-TR is tried first only when the text contains a comma, so comma decimals are read
        // correctly. Invariant culture is used otherwise or when that fails, and text that parses
        // in neither is shown as given.
        if (ham.Contains(',') && decimal.TryParse(ham.Trim(), NumberStyles.Any, Tr, out decimal v)) return v.ToString("N2", Tr) + " " + paraBirimi;
        // "12,5" takes the tr-TR branch and "12.5" the invariant one, and both print as "12,50"
        // followed by the currency.
        if (decimal.TryParse(ham.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v.ToString("N2", Tr) + " " + paraBirimi;
        return ham.Trim();
    }

    /// <summary>
    /// Empty input and the lira codes TRY, TL, TRL and YTL all map to TL; any other code is
    /// returned uppercased, so "usd" gives "USD".
    /// </summary>
    private static string ParaBirimiYazi(string paraBirimi)
    {
        string p = (paraBirimi ?? "").Trim().ToUpper(Tr);
        if (p.Length == 0 || p == "TRY" || p == "TL" || p == "TRL" || p == "YTL") return "TL";
        return p;
    }

    /// <summary>
    /// Normalizes first, then adds a space before every fourth character, so a 26-character IBAN
    /// prints as six groups of four and a final group of two.
    /// </summary>
    private static string IbanDuzenle(string iban)
    {
        string n = NormalizeIban(iban);
        if (n.Length == 0) return "";
        var sb = new StringBuilder();
        for (int i = 0; i < n.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            sb.Append(n[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased, so spaced or dashed input compares equal to the
    /// compact form. KarsiKimlik also uses it to compare tax numbers.
    /// </summary>
    public static string NormalizeIban(string iban)
    {
        if (string.IsNullOrWhiteSpace(iban)) return "";
        var sb = new StringBuilder();
        string s = iban.Trim().ToUpperInvariant();
        foreach (char ch in s)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// A value counts as an IBAN when its normalized form starts with TR and has at least 20
    /// characters; anything else is treated as a plain account number.
    /// </summary>
    private static bool IbanGibi(string deger)
    {
        string n = NormalizeIban(deger);
        return n.StartsWith("TR", StringComparison.Ordinal) && n.Length >= 20;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or empty text when none
    /// qualifies; each priority list in Build depends on this.
    /// </summary>
    private static string Ilk(params string[] degerler)
    {
        if (degerler == null) return "";
        foreach (var d in degerler)
            if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
        return "";
    }

    private static string Bos(string deger)
    {
        return string.IsNullOrWhiteSpace(deger) ? "—" : deger.Trim();
    }
}
