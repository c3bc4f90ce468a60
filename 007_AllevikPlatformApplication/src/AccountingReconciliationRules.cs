/*
 * Turns tab-separated pasted text into EvrimImportLine records, one per non-empty line. Dates and
 * amounts are parsed with Turkish culture, and oversized, short-column or empty input is rejected
 * with ArgumentException.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public sealed record EvrimImportLine(
    int Row,
    string Type,
    string FileNumber,
    DateTime Date,
    string Account,
    string InvoiceNumber,
    string VoucherNumber,
    string Description,
    string Kind,
    decimal Debit,
    decimal Credit,
    string TrackingCode,
    string TaxNumber);

public static class EvrimImportRules
{
    public static IReadOnlyList<EvrimImportLine> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The limit counts UTF-16 characters, not encoded bytes.
        if (text.Length > 2_097_152) throw new ArgumentException("Evrim pano verisi 2 MB sınırını aşıyor.");
        var consultant = CultureInfo.GetCultureInfo("tr-TR");
        var lines = new List<EvrimImportLine>();
        using var reader = new StringReader(text);
        string? line;
        var number = 0;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines still advance the counter, so Row keeps the physical 1-based line number
            // and blank lines count toward the 10,000 limit.
            number++;
            if (number > 10_000) throw new ArgumentException("Evrim aktarımı 10.000 satır sınırını aşıyor.");
            if (line.Length == 0) continue;
            var columns = line.Split('\t');
            // Columns past the twelfth are ignored.
            if (columns.Length < 12) throw new ArgumentException($"Evrim {number}. satırında en az 12 sütun bulunmalıdır.");
            // Unparseable amounts become 0 and unparseable dates become the fixed fallback date
            // instead of failing the import, so callers cannot tell them from real values.
            decimal Amount(int i) => decimal.TryParse(columns[i], NumberStyles.Number, consultant, out var value) ? value : 0;
            var date = DateTime.TryParse(columns[2], consultant, DateTimeStyles.None, out var parsed) ? parsed : new DateTime(1900, 1, 1);
            lines.Add(new(number, columns[0], columns[1], date, columns[3], columns[4], columns[5], columns[6], columns[7], Amount(8), Amount(9), columns[10], columns[11]));
        }
        return lines.Count == 0 ? throw new ArgumentException("Evrim pano verisi boş.") : lines;
    }
}
