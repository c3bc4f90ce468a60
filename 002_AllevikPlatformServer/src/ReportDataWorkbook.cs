using Allevik.Platform.Application;
using ClosedXML.Excel;

namespace Allevik.Platform.Server;

/// <summary>
/// An Excel workbook written straight from a report snapshot, without a layout: the Excel info
/// (company, report, filters) on a first sheet, then one sheet per table with its column names as
/// the header row.
/// </summary>
internal static class ReportDataWorkbook
{
    internal static byte[] Write(ReportDataSnapshot snapshot)
    {
        using var workbook = new XLWorkbook();
        if (snapshot.ExcelInfo is { Count: > 0 } info)
        {
            var sheet = workbook.Worksheets.Add("Bilgi");
            var line = 1;
            foreach (var (key, value) in info) { sheet.Cell(line, 1).Value = key; sheet.Cell(line++, 2).Value = value; }
        }
        foreach (var table in snapshot.Tables)
        {
            var sheet = workbook.Worksheets.Add(SheetName(table.Name, workbook));
            for (var c = 0; c < table.Columns.Count; c++) sheet.Cell(1, c + 1).Value = table.Columns[c].Name;
            for (var r = 0; r < table.Rows.Count; r++)
                for (var c = 0; c < table.Columns.Count; c++)
                    sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(table.Rows[r].GetValueOrDefault(table.Columns[c].Name) is byte[] ? null : table.Rows[r].GetValueOrDefault(table.Columns[c].Name));
            sheet.Row(1).Style.Font.Bold = true;
        }
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>Excel allows 31 characters and no []:*?/\ in a sheet name, unique in the workbook.</summary>
    private static string SheetName(string name, XLWorkbook workbook)
    {
        var clean = new string(name.Select(c => "[]:*?/\\".Contains(c) ? '_' : c).ToArray());
        clean = clean.Length == 0 ? "Tablo" : clean[..Math.Min(clean.Length, 28)];
        var unique = clean;
        for (var i = 2; workbook.Worksheets.Contains(unique); i++) unique = clean + "_" + i;
        return unique;
    }
}
