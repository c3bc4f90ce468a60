/*
 * Plain data containers with no behaviour: a class that adds three lists of one record type to the
 * fields it inherits, and that record type, whose fields are strings or nullable numbers and
 * dates.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Platform.Application
{
    public sealed class CrmVisitData : CrmHistoryData
    {
        /// <summary>
        /// Each list starts empty rather than null, though the public setter can still replace it.
        /// </summary>
        public List<CrmVisitMobile> ST_TABLO_RUT { get; set; } = new();
        public List<CrmVisitMobile> ST_TABLO_ZIYARET { get; set; } = new();
        public List<CrmVisitMobile> ST_TABLO_TAHSILATFIS { get; set; } = new();
    }

    public sealed class CrmVisitMobile()
    {
        public string STKOD { get; set; }
        public string CARIKOD { get; set; }
        public string FIRMNR { get; set; }
        public string YENIMUSTERIUNVANI { get; set; }
        public string ACIKLAMA { get; set; }
        /// <summary>
        /// Nullable value fields keep a missing value distinct from zero or a default date.
        /// </summary>
        public int? GUNNO { get; set; }
        public short? DURUMU { get; set; }
        public DateTime? ZIYARETZAMAN { get; set; }
        public DateTime? TARIH { get; set; }
        public DateTime? MOBILKAYITZAMAN { get; set; }
        public decimal? SIPARISTUTARI { get; set; }
        public decimal? TAHSILATTUTARI { get; set; }
        public decimal? TOPLAM { get; set; }
    }
}
