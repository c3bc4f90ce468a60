/*
 * Plain data record with no logic: an integer ID, string codes, nullable boolean and integer
 * fields and a nullable byte, all freely settable.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class ST_TABLO_RUT
{
    public int ID { get; set; }
    public string STKOD { get; set; }
    public string CARIKOD { get; set; }
    /// <summary>
    /// Nullable bools add a null state distinct from false, and nothing here links TUMHAFTA to
    /// HAFTA1 through HAFTA4.
    /// </summary>
    public bool? TUMHAFTA { get; set; }
    public bool? HAFTA1 { get; set; }
    public bool? HAFTA2 { get; set; }
    public bool? HAFTA3 { get; set; }
    public bool? HAFTA4 { get; set; }
    public int? GUNNO { get; set; }
    public int? SIRANO { get; set; }
    /// <summary>
    /// A nullable byte rather than a bool, so values other than 0 and 1 can be stored.
    /// </summary>
    public byte? ACIKBAKIYEFATURAKILIT { get; set; }
    public string FIRMNR { get; set; }
    public string CariSubeKodu { get; set; }
    public string CariSevkAdresiKodu { get; set; }
}
