using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
/// The checks every stored or uploaded report layout passes before it is saved or rendered.
/// </summary>
internal sealed partial class ReportLayoutService
{
    private const int MaxLayoutBytes = 25_000_000;

    /// <summary>
    /// A layout is a DevExpress XML layout (root XtraReportsLayoutSerializer) of at most 25 MB, read
    /// without DTDs or external entities. Script code is refused, because the report runtime would
    /// run it. The bytes are returned as given.
    /// </summary>
    internal static byte[] ValidateLayout(byte[]? layout)
    {
        if (layout is not { Length: > 0 and <= MaxLayoutBytes }) throw new ArgumentException("Rapor tasarımı boş veya 25 MB sınırını aşıyor.");
        XDocument document;
        try
        {
            using var stream = new MemoryStream(layout);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            document = XDocument.Load(reader);
        }
        catch (XmlException) { throw new ArgumentException("Rapor tasarımı XML biçiminde değil."); }
        if (document.Root?.Name.LocalName != "XtraReportsLayoutSerializer") throw new ArgumentException("Rapor tasarımı DevExpress rapor dizaynı değil.");
        if (document.Descendants().Attributes().Any(a => a.Name.LocalName.StartsWith("Scripts", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Rapor tasarımı kod (script) içeremez.");
        return layout;
    }

    /// <summary>An ERP (legacy) layout is converted by the report runtime first, then checked.</summary>
    internal static async Task<byte[]> NormalizeErpLayout(byte[] layout, IReportRenderer renderer, CancellationToken ct) =>
        ValidateLayout(layout.Length == 0 ? layout : await renderer.NormalizeLayout(layout, ct));

    /// <summary>The name is 1–100 characters; copies are 1–99.</summary>
    internal static void ValidateMetadata(string? name, int copies)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100) throw new ArgumentException("Tasarım adı 1-100 karakter olmalıdır.");
        if (copies is < 1 or > 99) throw new ArgumentException("Kopya sayısı 1-99 arasında olmalıdır.");
    }
}
