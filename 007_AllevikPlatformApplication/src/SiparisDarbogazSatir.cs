/*
 * Data shapes for an order bottleneck list, holding values only, with no logic or checks of their
 * own. Each SiparisDarbogazSatir row ties one blocker, coded by SiparisDarbogazEngel, to one order
 * line. It carries that line's customer, material, quantity, stock and responsibility texts, names
 * through Acilis the document it opens, and keeps the chain behind the line as a list of
 * SiparisDarbogazBaglanti entries.
 */
namespace Allevik.Platform.Application
{
    /// <summary>
    /// What holds an order line back; the number is part of the row key.
    /// </summary>
    public enum SiparisDarbogazEngel
    {
        /// <summary>
        /// Values are set explicitly because the number goes into the row key; renumbering a member
        /// would change the keys of rows built with it.
        /// </summary>
        StokEksikligi = 1,
        GecikenSatinalma = 2,
        TamamlanmamisUretim = 3,
        BekleyenSevkiyat = 4,
        FaturalanmamisSevk = 5
    }

    /// <summary>
    /// The document a bottleneck row opens.
    /// </summary>
    public enum SiparisDarbogazAcilis
    {
        /// <summary>
        /// No explicit values, so members count from 0 in declaration order; inserting a member
        /// shifts the number of every member after it wherever the value is kept as a number.
        /// </summary>
        SatisSiparisi,
        SevkiyatHazirlama,
        IsEmri,
        SatinalmaSiparisi,
        Fatura
    }

    /// <summary>
    /// One link of the chain behind an order line: purchase, production, dispatch ...
    /// </summary>
    public sealed class SiparisDarbogazBaglanti
    {
        /// <summary>
        /// Text defaults to empty rather than null, so a link built without setting it still reads
        /// as a string.
        /// </summary>
        public string Halka { get; set; } = "";
        public string? BelgeNo { get; set; }
        public DateTime? Tarih { get; set; }
        public decimal Miktar { get; set; }
        public string Durum { get; set; } = "";
    }

    /// <summary>
    /// One bottleneck of an order line, keyed by detail, bottleneck and open dispatch.
    /// </summary>
    public sealed class SiparisDarbogazSatir
    {
        /// <summary>
        /// Nothing here builds or checks the key; whatever fills the rows has to compose it so each
        /// detail, bottleneck and open dispatch combination stays distinct.
        /// </summary>
        public string Anahtar { get; set; } = "";
        public SiparisDarbogazEngel EngelKodu { get; set; }
        /// <summary>
        /// Engel is text held apart from EngelKodu; nothing in this class keeps the two in step.
        /// </summary>
        public string Engel { get; set; } = "";
        public bool StokKontroluneGiriyor { get; set; }
        public int SiparisId { get; set; }
        public int SiparisDetayId { get; set; }
        public string? SiparisNo { get; set; }
        public string CariKodu { get; set; } = "";
        public string CariAdi { get; set; } = "";
        public int MalzemeId { get; set; }
        public string MalzemeKodu { get; set; } = "";
        public string MalzemeAdi { get; set; } = "";
        public string? Birim { get; set; }
        public int GecikmeGunu { get; set; }
        public DateTime? TeslimTarihi { get; set; }
        public decimal BekleyenMiktar { get; set; }
        public decimal BekleyenTutar { get; set; }
        public decimal StokMiktari { get; set; }
        public decimal AyrilanStok { get; set; }
        public decimal EksikMiktar { get; set; }
        public string SorumluEkip { get; set; } = "";
        public string SorumluKisi { get; set; } = "";
        public string Sorumlu { get; set; } = "";
        public string Temsilci { get; set; } = "";
        public string SiparisDurumu { get; set; } = "";
        public string BlokDurumu { get; set; } = "";
        public string Uyari { get; set; } = "";
        /// <summary>
        /// The flag is separate from the Uyari text, and nothing here ties one to the other.
        /// </summary>
        public bool UyariVar { get; set; }
        public string Islem { get; set; } = "";
        public string Ozet { get; set; } = "";
        public SiparisDarbogazAcilis Acilis { get; set; }
        /// <summary>
        /// These ids are plain ints, so a row with no linked purchase order, work order or dispatch
        /// document holds 0 unless one is set.
        /// </summary>
        public int SatinalmaSiparisId { get; set; }
        public int IsEmriId { get; set; }
        public int IrsaliyeFisId { get; set; }
        /// <summary>
        /// Starts as an empty list, so links can be added at once without a null check unless the
        /// property is replaced with null.
        /// </summary>
        public List<SiparisDarbogazBaglanti> Baglantilar { get; set; } = new();
    }
}
