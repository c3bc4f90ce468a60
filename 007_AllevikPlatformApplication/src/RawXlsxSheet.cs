/*
 * Reads the first worksheet of an XLSX workbook into a map from cell reference to text. The byte
 * array is opened as a ZIP archive, and sharedStrings.xml, if present, is read into a map from
 * zero-based index to string. The worksheet XML is then read in a single pass. For each cell
 * element with a reference, the text of its value or inline-text children is collected, and cells
 * of type "s" are swapped for their shared string. Both XML parts are opened through Open, which
 * limits entry size and document length and forbids DTDs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Allevik.Platform.Application;

/// <summary>Çalışma sayfasındaki adreslenmiş hücre değerlerini taşıyan, değiştirilemez kayıt.</summary>
/// <param name="Cells">Hücre başvurusunu hücre değerine eşleyen harita.</param>
public sealed record RawXlsxSheet(IReadOnlyDictionary<string, string> Cells)
{
    /// <summary>XLSX ZIP arşivini, paylaşılan dizge tablosunu ve ilk çalışma sayfasını güvenle ayrıştırır.</summary>
    public static RawXlsxSheet Read(byte[] bytes)
    {
        // The size is checked on the compressed input before any parsing.
        if (bytes.Length > 16_000_000) throw new ArgumentException("XLSX dosyası en fazla 16 MB olabilir.");
        using var stream = new MemoryStream(bytes, false);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var shared = new Dictionary<int, string>();
        if (zip.GetEntry("xl/sharedStrings.xml") is { } sharedEntry)
        {
            // Each si element gets the next index, and the text of all its t children is joined.
            // For example, runs "Ab" and "c" give "Abc".
            using var xml = Open(sharedEntry);
            var sb = new StringBuilder(); var inside = false; var i = 0;
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    if (xml.Name == "si") sb.Clear();
                    else if (xml.Name == "t") inside = true;
                }
                else if (xml.NodeType == XmlNodeType.Text && inside) sb.Append(xml.Value);
                else if (xml.NodeType == XmlNodeType.EndElement)
                {
                    if (xml.Name == "si") shared[i++] = sb.ToString();
                    else if (xml.Name == "t") inside = false;
                }
            }
        }
        // sheet1.xml is preferred. Otherwise the first matching worksheet entry, in archive order,
        // is used.
        var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")
            ?? zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal) &&
                e.FullName.EndsWith(".xml", StringComparison.Ordinal))
            ?? throw new ArgumentException("Excel dosyasında worksheet bulunamadı.");
        var rawCells = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var xml = Open(sheet))
        {
            // The reference, type and buffer are reset at each c element, so text cannot carry
            // over from one cell to the next.
            var reference = ""; var type = ""; var sb = new StringBuilder();
            var insideValue = false; var insideText = false;
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    if (xml.Name == "c")
                    { reference = xml.GetAttribute("r") ?? ""; type = xml.GetAttribute("t") ?? ""; sb.Clear(); }
                    else if (xml.Name == "v") insideValue = true;
                    else if (xml.Name == "t") insideText = true;
                }
                else if (xml.NodeType == XmlNodeType.Text && (insideValue || insideText)) sb.Append(xml.Value);
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name == "c" && reference != "")
                {
                    // A shared index that does not parse, or that is missing from the table, keeps
                    // its raw digits. A repeated reference overwrites the earlier value, and a
                    // cell with no value is stored as "".
                    var raw = sb.ToString();
                    rawCells[reference] = type == "s" && int.TryParse(raw, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var share) && shared.TryGetValue(share, out var fromTable)
                        ? fromTable : raw;
                }
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name is "v" or "t") { insideValue = false; insideText = false; }
            }
        }
        // This fails only when no c element carried an r attribute.
        if (rawCells.Count == 0) throw new ArgumentException("Excel dosyasında veri bulunamadı.");
        return new RawXlsxSheet(rawCells);
    }

    internal static XmlReader Open(ZipArchiveEntry entry)
    {
        // ZipArchiveEntry.Length is the uncompressed size, so this check runs before
        // decompression. CloseInput makes disposing the reader also dispose the entry stream.
        if (entry.Length > 64_000_000) throw new ArgumentException("XLSX hücre verisi izin verilen boyutu aşıyor.");
        return XmlReader.Create(entry.Open(), new XmlReaderSettings
        { CloseInput = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64_000_000 });
    }
}
