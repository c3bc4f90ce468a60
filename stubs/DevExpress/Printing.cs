// Stand-in for DevExpress.XtraPrinting and DevExpress.XtraPrintingLinks (DevExpress is not served by
// any registry): export options, the printing link, and the printed document (rows of text cells)
// that reports and Snap documents produce and that is written as pdf, html, xlsx or xls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DevExpress.Pdf;
using DevExpress.Spreadsheet;

namespace DevExpress.XtraPrinting
{
    public enum HtmlExportMode { SingleFile, SingleFilePageByPage, DifferentFiles }
    public enum TextExportMode { Value, Text }
    public enum XlsxExportMode { SingleFile, SingleFilePageByPage, DifferentFiles }
    public enum XlsExportMode { SingleFile, DifferentFiles }

    /// <summary>
    /// Only Title is read by this stub's HTML export; EmbedImagesInHTML, TableLayout and ExportMode
    /// change nothing, unlike DevExpress, which acts on each of them.
    /// </summary>
    public sealed class HtmlExportOptions
    {
        public bool EmbedImagesInHTML { get; set; }
        public bool TableLayout { get; set; } = true;
        public HtmlExportMode ExportMode { get; set; }
        public string Title { get; set; }
    }

    public sealed class XlsxExportOptions
    {
        public XlsxExportOptions() { }
        /// <summary>
        /// showGridLines and exportHyperlinks are ignored in this stub; DevExpress applies both to
        /// the exported workbook.
        /// </summary>
        public XlsxExportOptions(TextExportMode textExportMode, bool showGridLines, bool exportHyperlinks) { TextExportMode = textExportMode; }
        public TextExportMode TextExportMode { get; set; } = TextExportMode.Value;
        public XlsxExportMode ExportMode { get; set; }
    }

    public sealed class XlsExportOptions
    {
        public XlsExportOptions() { }
        /// <summary>
        /// showGridLines and exportHyperlinks are ignored here, as in the xlsx options, while
        /// DevExpress applies them.
        /// </summary>
        public XlsExportOptions(TextExportMode textExportMode, bool showGridLines, bool exportHyperlinks) { TextExportMode = textExportMode; }
        public TextExportMode TextExportMode { get; set; } = TextExportMode.Value;
        public XlsExportMode ExportMode { get; set; }
    }

    /// <summary>
    /// This printing system holds no document, and Dispose does nothing; the link only checks that
    /// one is set before it prints.
    /// </summary>
    public sealed class PrintingSystem : IDisposable { public void Dispose() { } }

    /// <summary>What a printable component hands to a printing link.</summary>
    internal interface IPrintedSource { PrintedDocument Print(); }

    internal sealed class PrintedCell
    {
        public string Text; public object Value; public float X = -1; public bool Field = true;
    }

    internal sealed class PrintedRow { public readonly List<PrintedCell> Cells = new List<PrintedCell>(); public bool Bold; }

    internal sealed class PrintedDocument
    {
        public readonly List<PrintedRow> Rows = new List<PrintedRow>();
        public string Title = "Document";

        public PrintedRow Text(string text, bool bold = false)
        {
            var row = new PrintedRow { Bold = bold }; row.Cells.Add(new PrintedCell { Text = text, Value = text, Field = false }); Rows.Add(row); return row;
        }

        private static string Line(PrintedRow row) => string.Concat(row.Cells.Select(c => c.Text));

        /// <summary>A4 pages, 40 pt margins, one 14 pt line per row; cells with a position (hundredths
        /// of an inch) start there, the rest follow one another.</summary>
        public void WritePdf(Stream stream)
        {
            var document = new PdfDocument(); PdfPage page = null; float y = 0;
            foreach (PrintedRow row in Rows)
            {
                if (page == null || y < 40) { page = new PdfPage(); document.Pages.Add(page); y = page.Height - 52; }
                float size = row.Bold ? 11 : 10;
                if (row.Cells.All(c => c.X < 0)) page.Lines.Add(new PdfTextLine { X = 40, Y = y, Size = size, Text = Line(row) });
                else foreach (PrintedCell cell in row.Cells) page.Lines.Add(new PdfTextLine { X = 40 + Math.Max(0, cell.X) * 0.72f, Y = y, Size = size, Text = cell.Text });
                y -= 14;
            }
            if (document.Pages.Count == 0) document.Pages.Add(new PdfPage());
            PdfDocumentProcessor.Write(document, stream);
        }

        public void WriteHtml(Stream stream, HtmlExportOptions options)
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(options?.Title ?? Title)).Append("</title></head><body>\n");
            int columns = Math.Max(1, Rows.Select(r => r.Cells.Count(c => c.Field)).DefaultIfEmpty(1).Max());
            html.Append("<table style=\"border-collapse:collapse;font-family:sans-serif;font-size:10pt\">\n");
            foreach (PrintedRow row in Rows)
            {
                html.Append(row.Bold ? "<tr style=\"font-weight:bold\">" : "<tr>");
                var fields = row.Cells.Where(c => c.Field).ToList();
                if (fields.Count == 0) html.Append("<td colspan=\"").Append(columns).Append("\">").Append(WebUtility.HtmlEncode(Line(row))).Append("</td>");
                else foreach (PrintedCell cell in fields) html.Append("<td>").Append(WebUtility.HtmlEncode(cell.Text)).Append("</td>");
                html.Append("</tr>\n");
            }
            html.Append("</table>\n</body></html>\n");
            byte[] bytes = new UTF8Encoding(false).GetBytes(html.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>One sheet row per printed row; field cells take one column each (their value, or
        /// their text when textMode), a row of plain text goes in column A.</summary>
        public void WriteWorkbook(Stream stream, DocumentFormat format, TextExportMode mode = TextExportMode.Text)
        {
            using (var workbook = new Workbook())
            {
                Worksheet sheet = workbook.Worksheets.Add(string.IsNullOrEmpty(Title) ? "Sheet1" : Title.Length > 31 ? Title.Substring(0, 31) : Title);
                for (int r = 0; r < Rows.Count; r++)
                {
                    var fields = Rows[r].Cells.Where(c => c.Field).ToList();
                    if (fields.Count == 0) { sheet.Cells[r, 0].Value = Line(Rows[r]); continue; }
                    for (int c = 0; c < fields.Count; c++)
                    {
                        object value = mode == TextExportMode.Value && fields[c].Value != null && !(fields[c].Value is DBNull) ? fields[c].Value : fields[c].Text;
                        sheet.Cells[r, c].Value = value is byte[] bytes ? Convert.ToBase64String(bytes) : value;
                        if (Rows[r].Bold) sheet.Cells[r, c].Font.Bold = true;
                    }
                }
                workbook.SaveDocument(stream, format);
            }
        }
    }
}

namespace DevExpress.XtraPrintingLinks
{
    using DevExpress.XtraPrinting;

    /// <summary>Exports the printable component it wraps (Component) through its printing system.</summary>
    public class PrintableComponentLinkBase : IDisposable
    {
        public PrintingSystem PrintingSystemBase { get; set; }
        public object Component { get; set; }

        private PrintedDocument Print()
        {
            if (PrintingSystemBase == null) throw new InvalidOperationException("The link has no printing system.");
            if (!(Component is IPrintedSource source)) throw new InvalidOperationException("The link's component is not printable.");
            return source.Print();
        }

        /// <summary>
        /// ExportMode is never read, so the export always writes a single sheet, whereas DevExpress
        /// can put each page on its own sheet or in its own file.
        /// </summary>
        public void ExportToXlsx(Stream stream, XlsxExportOptions options) => Print().WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xlsx, options?.TextExportMode ?? TextExportMode.Value);
        public void ExportToXls(Stream stream, XlsExportOptions options) => Print().WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xls, options?.TextExportMode ?? TextExportMode.Value);
        public void Dispose() { }
    }
}
