using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Allevik.Platform.Shared {
 /// <summary>
 /// One policy for dashboard XML and report captions, shared by the designer site (004) and the
 /// server (002, linked into its project).
 /// </summary>
 public static class DashboardXmlPolicy {
  /// <summary>
  /// A column name as a caption: underscores become spaces and runs of spaces collapse, so
  /// "Cari_Adi" reads "Cari Adi". A blank name is returned as it came.
  /// </summary>
  public static string Caption(string name) { if (string.IsNullOrWhiteSpace(name)) return name; return Regex.Replace(name.Replace('_',' '), "\\s+", " ").Trim(); }
  /// <summary>
  /// Connection strings, comments, processing instructions and Scripts* attributes never leave
  /// the server or reach a saved draft; the dashboard connection travels separately.
  /// </summary>
  public static void Sanitize(XDocument document) {
   foreach (var node in document.DescendantNodes().Where(n => n is XComment || n is XProcessingInstruction).ToList()) node.Remove();
   foreach (var attribute in document.Descendants().Attributes().Where(a => a.Name.LocalName.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase) || a.Name.LocalName.StartsWith("Scripts", StringComparison.OrdinalIgnoreCase)).ToList()) attribute.Remove();
   foreach (var element in document.Descendants().Where(e => e.Name.LocalName == "ConnectionString").ToList()) element.Remove();
  }
  /// <summary>What the web dashboard is handed: the sanitized document.</summary>
  public static void PrepareForWeb(XDocument document) { Sanitize(document); }
  /// <summary>
  /// A customer console changes only the presentation: the data sources (and so their SQL) are put
  /// back from the fixed layout.
  /// </summary>
  public static void CustomerPresentation(XDocument document, XDocument fixedLayout) {
   document.Root.Elements("DataSources").Remove();
   var sources = fixedLayout.Root.Element("DataSources");
   if (sources != null) document.Root.AddFirst(new XElement(sources));
  }
 }
}
