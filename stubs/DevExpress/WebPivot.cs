// Stand-in for DevExpress.Web.ASPxPivotGrid (the web pivot grid and its exporter; DevExpress is not
// served by any registry): sums each data field over the row and column fields' values of the bound
// rows, renders that cross table as HTML and exports it through the printing stand-in.
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Utils;
using DevExpress.XtraPivotGrid;
using DevExpress.XtraPrinting;

namespace DevExpress.Web.ASPxPivotGrid
{
    public sealed class PivotGridField
    {
        public string ID { get; set; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public PivotArea Area { get; set; }
        public int AreaIndex { get; set; } = -1;
        public bool Visible { get; set; } = true;
        public FormatInfo CellFormat { get; } = new FormatInfo();
    }

    public class ASPxPivotGrid : WebControl
    {
        public ASPxPivotGrid() : base(HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        public ClientSideEvents ClientSideEvents { get; } = new ClientSideEvents();
        public Collection<PivotGridField> Fields { get; } = new Collection<PivotGridField>();
        public object DataSource { get; set; }
        public override void DataBind() { base.DataBind(); }

        private PivotGridField[] In(PivotArea area) => Fields.Select((f, i) => (f, i)).Where(p => p.f.Visible && p.f.Area == area)
            .OrderBy(p => p.f.AreaIndex < 0 ? int.MaxValue : p.f.AreaIndex).ThenBy(p => p.i).Select(p => p.f).ToArray();

        /// <summary>Header row, one row per row-field value set and a grand total row: row values,
        /// then each data field per column-field value set.</summary>
        internal List<string[]> Matrix()
        {
            PivotGridField[] rows = In(PivotArea.RowArea), columns = In(PivotArea.ColumnArea), data = In(PivotArea.DataArea);
            DataRowView[] source = Criteria.Apply(DataSource, "").Cast<DataRowView>().ToArray();
            Func<DataRowView, PivotGridField[], string> key = (r, fields) => string.Join(" | ", fields.Select(f => Convert.ToString(r[f.FieldName])));
            string[] columnKeys = source.Select(r => key(r, columns)).Distinct().OrderBy(k => k).ToArray();
            string[] rowKeys = source.Select(r => key(r, rows)).Distinct().OrderBy(k => k).ToArray();
            Func<IEnumerable<DataRowView>, PivotGridField, string> sum = (set, f) => Criteria.Format(set.Select(r => r[f.FieldName]).Where(v => !(v is DBNull)).Sum(v => Convert.ToDecimal(v)), f.CellFormat.FormatString);
            var matrix = new List<string[]>();
            matrix.Add(rows.Select(f => f.Caption ?? f.FieldName).DefaultIfEmpty("").Concat(columnKeys.SelectMany(c => data.Select(d => (c.Length > 0 ? c + " | " : "") + (d.Caption ?? d.FieldName)))).ToArray());
            foreach (string rowKey in rowKeys)
            {
                var set = source.Where(r => key(r, rows) == rowKey).ToArray();
                matrix.Add(new[] { rowKey }.Concat(columnKeys.SelectMany(c => data.Select(d => sum(set.Where(r => key(r, columns) == c), d)))).ToArray());
            }
            // Only a grand total row is built, with no grand total column summing each row across
            // the column values; DevExpress's pivot grid shows both row and column grand totals by
            // default.
            matrix.Add(new[] { "Grand Total" }.Concat(columnKeys.SelectMany(c => data.Select(d => sum(source.Where(r => key(r, columns) == c), d)))).ToArray());
            return matrix;
        }

        internal PrintedDocument Print()
        {
            var document = new PrintedDocument { Title = ID };
            List<string[]> matrix = Matrix();
            for (int i = 0; i < matrix.Count; i++) { var row = new PrintedRow { Bold = i == 0 }; row.Cells.AddRange(matrix[i].Select(t => new PrintedCell { Text = t, Value = t })); document.Rows.Add(row); }
            return document;
        }

        /// <summary>
        /// Renders a static HTML table, and the client object's PerformCallback just reloads the
        /// page; DevExpress renders an interactive grid that handles callbacks on the server.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            List<string[]> matrix = Matrix();
            writer.Write("<table class='dxpgTable'>");
            for (int i = 0; i < matrix.Count; i++) writer.Write("<tr>" + string.Concat(matrix[i].Select(t => (i == 0 ? "<th>" : "<td>") + HttpUtility.HtmlEncode(t) + (i == 0 ? "</th>" : "</td>"))) + "</tr>");
            writer.Write("</table>");
            Criteria.Script(writer, ClientInstanceName, "PerformCallback:function(){location.reload();}");
        }
    }

    /// <summary>Exports the pivot grid named ASPxPivotGridID from the same naming container.</summary>
    public class ASPxPivotGridExporter : Control
    {
        public string ASPxPivotGridID { get; set; }
        private PrintedDocument Print() => ((ASPxPivotGrid)NamingContainer.FindControl(ASPxPivotGridID)).Print();
        public void ExportToPdf(Stream stream) => Print().WritePdf(stream);
        public void ExportToXls(Stream stream) => Print().WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xls);
        public void ExportToXlsx(Stream stream) => Print().WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xlsx);
        public void ExportToHtml(Stream stream) => Print().WriteHtml(stream, new HtmlExportOptions());
    }
}
