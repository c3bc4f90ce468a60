using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.XtraReports.UI;

namespace Allevik.DispatchUblPort {
 /// <summary>
 /// The İrsaliye print (matbu) document the designer previews: header fields and detail lines, as the
 /// session's snapshot.json gives them.
 /// </summary>
 public sealed class MatbuPort {
  public class MatbuBelge { public string No; public DateTime Tarih; public DateTime Vade; public DateTime IrsaliTarih; public string CariAdi; public List<BelgeDetay> BelgeDetaylari = new List<BelgeDetay>(); }
  public sealed class BelgeDetay { public string MalzemeAd; public decimal Miktar; }
  /// <summary>The document of SnapshotContext.Current; callers hold one lock around setting and building.</summary>
  public MatbuBelge Build() { return SnapshotContext.Current ?? throw new InvalidOperationException("Belge anlık görüntüsü yok."); }
 }
 public sealed class SnapshotData : MatbuPort.MatbuBelge { }
 public static class SnapshotContext { public static SnapshotData Current; }
 public static class MatbuRenderer {
  /// <summary>The stored layout bound to the one document, its lines as the detail rows.</summary>
  public static XtraReport CreateReportForDesign(byte[] layout, MatbuPort.MatbuBelge data) {
   var report = new XtraReport();
   using (var stream = new MemoryStream(layout)) report.LoadLayoutFromXml(stream, false);
   report.DataSource = new[] { data }; report.DataMember = "BelgeDetaylari";
   return report;
  }
 }
}
