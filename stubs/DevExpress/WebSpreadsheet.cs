// Stand-in for DevExpress.Web.ASPxSpreadsheet and the workbook API it hands out (IWorkbook: mail
// merge, PDF/HTML export, saving to bytes; DevExpress is not served by any registry). Open documents
// are kept by document ID, as the real control's document manager does. Mail merge repeats the rows
// holding FIELD("Column") cells once per record of the data member, in one worksheet.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Spreadsheet;
using DevExpress.XtraPrinting;
using DevExpress.XtraSpreadsheet;

namespace DevExpress.XtraSpreadsheet
{
    public enum DocumentCapability { Default, Disabled, Enabled, Hidden }
}

namespace DevExpress.Spreadsheet
{
    public interface IWorkbook : IDisposable
    {
        object MailMergeDataSource { get; set; }
        string MailMergeDataMember { get; set; }
        IList<IWorkbook> GenerateMailMergeDocuments();
        void ExportToPdf(Stream stream);
        void SaveDocument(Stream stream, DocumentFormat format);
        byte[] SaveDocument(DocumentFormat format);
    }

    public sealed partial class Workbook : IWorkbook
    {
        public object MailMergeDataSource { get; set; }
        public string MailMergeDataMember { get; set; }

        public void LoadDocument(byte[] bytes, DocumentFormat format) { using (var stream = new MemoryStream(bytes)) LoadDocument(stream, format); }
        public byte[] SaveDocument(DocumentFormat format) { using (var stream = new MemoryStream()) { SaveDocument(stream, format); return stream.ToArray(); } }
        /// <summary>
        /// Only the first worksheet is printed, and a blank "Sheet1" is added first if there is
        /// none; DevExpress's Workbook.ExportToPdf exports the whole workbook.
        /// </summary>
        public void ExportToPdf(Stream stream) => Print(Worksheets.Count == 0 ? Worksheets.Add("Sheet1") : Worksheets[0]).WritePdf(stream);
        public void ExportToHtml(Stream stream, Worksheet sheet) => Print(sheet).WriteHtml(stream, new HtmlExportOptions { Title = sheet.Name });

        private static PrintedDocument Print(Worksheet sheet)
        {
            var document = new PrintedDocument { Title = sheet.Name };
            CellRange used = sheet.GetUsedRange();
            for (int r = used.TopRowIndex; r <= used.BottomRowIndex; r++)
            {
                var row = new PrintedRow();
                for (int c = used.LeftColumnIndex; c <= used.RightColumnIndex; c++) { object value = sheet.Cells[r, c].Value; row.Cells.Add(new PrintedCell { Text = Convert.ToString(value), Value = value }); }
                document.Rows.Add(row);
            }
            return document;
        }

        private static readonly Regex Field = new Regex("^=?FIELD\\(\"([^\"]+)\"\\)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Always returns exactly one workbook, with the detail rows repeated for each record in
        /// one sheet, whatever DevExpress's mail merge settings would choose.
        /// </summary>
        public IList<IWorkbook> GenerateMailMergeDocuments()
        {
            DataTable table = MailMergeDataSource is DataSet set ? set.Tables[MailMergeDataMember] : MailMergeDataSource as DataTable;
            if (table == null) throw new InvalidOperationException("The mail merge data member was not found.");
            Worksheet template = Worksheets.Count == 0 ? Worksheets.Add("Sheet1") : Worksheets[0];
            var detail = template.Data.Where(d => d.Value.Value is string s && Field.IsMatch(s)).Select(d => d.Key.Row).ToArray();
            int first = detail.Length == 0 ? int.MaxValue : detail.Min(), last = detail.Length == 0 ? int.MaxValue : detail.Max(), height = last - first + 1;
            var result = new Workbook();
            Worksheet sheet = result.Worksheets.Add(template.Name);
            foreach (var cell in template.Data)
            {
                if (cell.Key.Row < first) { sheet.Data[cell.Key] = new CellData { Value = cell.Value.Value, Style = cell.Value.Style.Copy() }; continue; }
                if (cell.Key.Row > last) { sheet.Data[(cell.Key.Row + height * (table.Rows.Count - 1), cell.Key.Column)] = new CellData { Value = cell.Value.Value, Style = cell.Value.Style.Copy() }; continue; }
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    Match field = cell.Value.Value is string text ? Field.Match(text) : Match.Empty;
                    object value = field.Success ? table.Rows[i][field.Groups[1].Value] : cell.Value.Value;
                    sheet.Data[(cell.Key.Row + height * i, cell.Key.Column)] = new CellData { Value = value is DBNull ? null : value, Style = cell.Value.Style.Copy() };
                }
            }
            return new List<IWorkbook> { result };
        }
    }
}

namespace DevExpress.Web.ASPxSpreadsheet
{
    /// <summary>
    /// These capabilities are stored, but nothing in this stub reads them; in DevExpress they show,
    /// hide or disable the spreadsheet's open and save commands.
    /// </summary>
    public sealed class SpreadsheetBehaviorSettings
    {
        public DocumentCapability Open { get; set; }
        public DocumentCapability Save { get; set; }
        public DocumentCapability SaveAs { get; set; }
    }
    public sealed class SpreadsheetSettings { public SpreadsheetBehaviorSettings Behavior { get; } = new SpreadsheetBehaviorSettings(); }

    /// <summary>Shows the first worksheet's used range; Open reuses a document already open under the same ID.</summary>
    public class ASPxSpreadsheet : WebControl
    {
        private static readonly Dictionary<string, Workbook> open = new Dictionary<string, Workbook>();
        public ASPxSpreadsheet() : base(HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        public SpreadsheetSettings Settings { get; } = new SpreadsheetSettings();
        public DevExpress.Web.ClientSideEvents ClientSideEvents { get; } = new DevExpress.Web.ClientSideEvents();
        public IWorkbook Document { get; private set; }

        public void Open(string documentId, DocumentFormat format, Func<byte[]> contentAccessor)
        {
            lock (open)
            {
                if (!open.TryGetValue(documentId, out Workbook workbook)) { workbook = new Workbook(); workbook.LoadDocument(contentAccessor(), format); open[documentId] = workbook; }
                Document = workbook;
            }
        }

        public byte[] SaveCopy(DocumentFormat format) => Document.SaveDocument(format);

        /// <summary>
        /// Writes the first worksheet's used range as a read-only HTML table of cell values;
        /// DevExpress renders an editable spreadsheet with all sheets, formatting and a ribbon.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            Worksheet sheet = ((Workbook)Document).Worksheets[0];
            CellRange used = sheet.GetUsedRange();
            writer.Write("<table class='dxssTable'>");
            for (int r = used.TopRowIndex; r <= used.BottomRowIndex; r++)
            {
                writer.Write("<tr>");
                for (int c = used.LeftColumnIndex; c <= used.RightColumnIndex; c++) writer.Write("<td>" + HttpUtility.HtmlEncode(Convert.ToString(sheet.Cells[r, c].Value)) + "</td>");
                writer.Write("</tr>");
            }
            writer.Write("</table>");
        }
    }
}
