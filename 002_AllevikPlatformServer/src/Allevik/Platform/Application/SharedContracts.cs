/*
 * Shapes of the visit-ledger payload. CrmVisitData extends the CRM history data with one list of
 * CrmVisitRow and three lists of CrmVisitMobile. CrmVisitMobile is a single row type shared by the
 * route, visit and collection-slip transfer tables.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// A flat visit record. CariId is nullable, while Kodu, Name and the other text fields default to
/// empty strings rather than null.
/// </summary>
public sealed class CrmVisitRow
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public bool Reservation { get; set; }
    public int? CariId { get; set; }
    public string Kodu { get; set; } = "";
    public string Name { get; set; } = "";
    public int PlasiyerId { get; set; }
    public DateTime Tarih { get; set; }
    public DateTime? VisitTime { get; set; }
    public bool Kapandi { get; set; }
    public decimal Toplam { get; set; }
    public decimal Tahsilat { get; set; }
    public string Note { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
}
public sealed class CrmVisitData : CrmHistoryData
{
    public List<CrmVisitRow> Tv { get; set; } = [];
    /// <summary>
    /// All three mobile lists use the same row type. Each query in CrmVisitStore.Read selects a
    /// different subset of these columns.
    /// </summary>
    public List<CrmVisitMobile> ST_TABLO_RUT { get; set; } = [];
    public List<CrmVisitMobile> ST_TABLO_ZIYARET { get; set; } = [];
    public List<CrmVisitMobile> ST_TABLO_TAHSILATFIS { get; set; } = [];
}
public sealed class CrmVisitMobile
{
    /// <summary>
    /// The string fields here go through LenientStringConverter, and DURUMU and FIRMNR go through
    /// LenientNullableIntConverter. The dates and amounts use default System.Text.Json handling.
    /// </summary>
    [JsonConverter(typeof(LenientStringConverter))]
    public string STKOD { get; set; } = "";
    [JsonConverter(typeof(LenientStringConverter))]
    public string CARIKOD { get; set; } = "";
    public DateTime? GUNNO { get; set; }
    public DateTime? TARIH { get; set; }
    public DateTime? ZIYARETZAMAN { get; set; }
    public DateTime? MOBILKAYITZAMAN { get; set; }
    [JsonConverter(typeof(LenientNullableIntConverter))]
    public int? DURUMU { get; set; }
    public decimal SIPARISTUTARI { get; set; }
    public decimal TAHSILATTUTARI { get; set; }
    public decimal TOPLAM { get; set; }
    [JsonConverter(typeof(LenientStringConverter))]
    public string? ACIKLAMA { get; set; }
    [JsonConverter(typeof(LenientStringConverter))]
    public string YENIMUSTERIUNVANI { get; set; } = "";
    [JsonConverter(typeof(LenientNullableIntConverter))]
    public int? FIRMNR { get; set; }
}
