using System.Data;

namespace Allevik.Platform.Application;

/// <summary>
/// Reads a table pasted from a spreadsheet: one row per line, cells split by tabs.
/// </summary>
public static class ErpClipboardTable
{
    /// <summary>
    /// Blank lines are skipped; the table has as many columns as the widest row, and shorter rows
    /// leave the rest empty. Null when there is no row to read.
    /// </summary>
    public static DataTable? Parse(string? text)
    {
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n').Where(line => line.Trim().Length > 0).Select(line => line.Split('\t')).ToArray();
        if (lines.Length == 0) return null;
        var table = new DataTable();
        for (var i = 0; i < lines.Max(cells => cells.Length); i++) table.Columns.Add("Column" + (i + 1), typeof(string));
        foreach (var cells in lines) table.Rows.Add(cells.Cast<object>().ToArray());
        return table;
    }
}
