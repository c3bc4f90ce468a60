using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.XtraReports.UI;

namespace Allevik.UblPorts {
 /// <summary>
 /// The print (matbu) document the designer previews for one UBL port (Fatura, İrsaliye, Makbuz): header
 /// fields and detail lines, as the session's snapshot.json gives them. Each port closes it over its own
 /// snapshot type, so each keeps its own context.
 /// </summary>
 public abstract class UblMatbuPort<TSnapshot> where TSnapshot : UblMatbuPort<TSnapshot>.MatbuBelge {
  public class MatbuBelge { public string No; public DateTime Tarih; public DateTime Vade; public DateTime IrsaliTarih; public string CariAdi; public List<BelgeDetay> BelgeDetaylari = new List<BelgeDetay>(); }
  public sealed class BelgeDetay { public string MalzemeAd; public decimal Miktar; }
  /// <summary>The document of the port's SnapshotContext.Current; callers hold one lock around setting and building.</summary>
  public MatbuBelge Build() { return UblSnapshotContext<TSnapshot>.Current ?? throw new InvalidOperationException("Belge anlık görüntüsü yok."); }
 }
 public abstract class UblSnapshotContext<TSnapshot> { public static TSnapshot Current; }
 public abstract class UblMatbuRenderer<TBelge> {
  /// <summary>The stored layout bound to the one document, its lines as the detail rows.</summary>
  public static XtraReport CreateReportForDesign(byte[] layout, TBelge data) {
   var report = new XtraReport();
   using (var stream = new MemoryStream(layout)) report.LoadLayoutFromXml(stream, false);
   report.DataSource = new[] { data }; report.DataMember = "BelgeDetaylari";
   return report;
  }
 }
}
