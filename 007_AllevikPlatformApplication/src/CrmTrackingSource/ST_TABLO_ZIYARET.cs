/*
 * Settable properties of ST_TABLO_ZIYARET, named in upper case: an int ID, the texts STKOD and
 * CARIKOD, optional ZIYARETZAMAN and GUNNO, KONUMLAT and KONUMLONG as strings, and
 * YENIMUSTERIUNVANI, SIPNO, ACIKLAMA, SIPARISTUTARI and TAHSILATTUTARI.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class ST_TABLO_ZIYARET
{
    public int ID { get; set; }
    public string STKOD { get; set; }
    public string CARIKOD { get; set; }
    public DateTime? ZIYARETZAMAN { get; set; }
    public int? GUNNO { get; set; }
    public string KONUMLAT { get; set; }
    public string KONUMLONG { get; set; }
    public string YENIMUSTERIUNVANI { get; set; }
    public string SIPNO { get; set; }
    public decimal? SIPARISTUTARI { get; set; }
    public decimal? TAHSILATTUTARI { get; set; }
    public string ACIKLAMA { get; set; }
}
