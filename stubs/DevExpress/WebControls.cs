// Stand-in for DevExpress.Web's grid view, grid exporter, filter control and callback control
// (DevExpress is not served by any registry): server-rendered HTML of the bound rows, exports through
// the printing stand-in, filter criteria kept as text and turned into DataView row filters, and
// callbacks through ASP.NET's own client callbacks. Client instances and events are written inline, as the real
// controls write them; the server's CSP (script-src 'self') runs none of them on a proxied page, where the
// page's buttons go through the server's shipped scripts (wwwroot/free-report-runtime.js).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Data;
using DevExpress.XtraPrinting;

namespace DevExpress.Web
{
    public enum ScrollBarMode { Hidden, Visible, Auto }
    public enum FilterControlColumnType { Default, String, DateTime, Integer, Decimal, Double, Boolean }

    public sealed class ClientSideEvents
    {
        public string BeginCallback { get; set; }
        public string EndCallback { get; set; }
        public string CallbackError { get; set; }
        public string CallbackComplete { get; set; }
        public string BeginSynchronization { get; set; }
        public string EndSynchronization { get; set; }
    }

    /// <summary>Criteria text ("[Tutar] > 100 And Contains([Cari], 'a')") as a DataView row filter.</summary>
    internal static class Criteria
    {
        internal static string ForDataSet(string criteria)
        {
            if (string.IsNullOrWhiteSpace(criteria)) return "";
            string s = Regex.Replace(criteria, @"(Contains|StartsWith|EndsWith)\(\s*(\[[^\]]+\])\s*,\s*'((?:[^']|'')*)'\s*\)", m =>
                m.Groups[2].Value + " LIKE '" + (m.Groups[1].Value == "StartsWith" ? "" : "%") + m.Groups[3].Value.Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]") + (m.Groups[1].Value == "EndsWith" ? "" : "%") + "'", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"IsNullOrEmpty\(\s*(\[[^\]]+\])\s*\)", "($1 IS NULL OR $1 = '')", RegexOptions.IgnoreCase);
            return Regex.Replace(s, @"\bIs\s+Null\b", "IS NULL", RegexOptions.IgnoreCase);
        }

        internal static DataView Apply(object source, string criteria)
        {
            DataTable table = source is DataView view ? view.ToTable() : source as DataTable ?? new DataTable();
            return new DataView(table) { RowFilter = ForDataSet(criteria) };
        }

        internal static string Format(object value, string format)
        {
            if (value == null || value is DBNull) return "";
            if (string.IsNullOrEmpty(format)) return Convert.ToString(value, CultureInfo.CurrentCulture);
            return format.Contains("{0") ? string.Format(CultureInfo.CurrentCulture, format, value) : value is IFormattable f ? f.ToString(format, CultureInfo.CurrentCulture) : value.ToString();
        }

        internal static void Script(HtmlTextWriter writer, string name, string body)
        {
            if (!string.IsNullOrEmpty(name)) writer.Write("<script>window." + name + "={" + body + "};</script>");
        }
    }

    public class GridViewDataColumn
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public Unit Width { get; set; }
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; } = -1;
        public int GroupIndex { get; set; } = -1;
        public int SortIndex { get; set; } = -1;
        public ColumnSortOrder SortOrder { get; set; }
        internal virtual string DisplayFormat => null;
    }

    public sealed class TextEditProperties { public string DisplayFormatString { get; set; } }
    public sealed class GridViewDataTextColumn : GridViewDataColumn
    {
        public TextEditProperties PropertiesTextEdit { get; } = new TextEditProperties();
        internal override string DisplayFormat => PropertiesTextEdit.DisplayFormatString;
    }

    public sealed class ASPxSummaryItem
    {
        public string FieldName { get; set; }
        public SummaryItemType SummaryType { get; set; }
        public string DisplayFormat { get; set; }
    }

    public sealed class GridViewSettings
    {
        /// <summary>
        /// ShowFilterRow, ShowGroupPanel and both scroll bar modes are stored but never read in
        /// this stub, while the real grid draws a filter row, a group panel and scroll bars from
        /// them.
        /// </summary>
        public bool ShowFilterRow { get; set; }
        public bool ShowGroupPanel { get; set; }
        public bool ShowFooter { get; set; }
        public ScrollBarMode HorizontalScrollBarMode { get; set; }
        public ScrollBarMode VerticalScrollBarMode { get; set; }
    }
    public sealed class GridViewBehaviorSettings { public bool AllowSelectByRowClick { get; set; } }
    public sealed class PageSizeItemSettings
    {
        public bool Visible { get; set; }
        public string Caption { get; set; }
        public string[] Items { get; set; }
        public bool ShowAllItem { get; set; }
        public string AllItemText { get; set; }
    }
    /// <summary>
    /// Only PageSize is read, to cut the rendered rows; AlwaysShowPager, Position and the page size
    /// items are ignored, and the pager is a plain row count rather than the real grid's navigable
    /// pager with a page size selector.
    /// </summary>
    public sealed class GridViewPagerSettings
    {
        public int PageSize { get; set; } = 10;
        public bool AlwaysShowPager { get; set; }
        public PagerPosition Position { get; set; }
        public PageSizeItemSettings PageSizeItemSettings { get; } = new PageSizeItemSettings();
    }

    public sealed class ASPxGridViewTableDataCellEventArgs : EventArgs
    {
        internal ASPxGridViewTableDataCellEventArgs(GridViewDataColumn column, object value, TableCell cell) { DataColumn = column; CellValue = value; Cell = cell; }
        public GridViewDataColumn DataColumn { get; }
        public object CellValue { get; }
        public TableCell Cell { get; }
    }

    /// <summary>Shows the first page of its rows: visible columns by VisibleIndex, sorted by its
    /// group then sort columns, filtered by FilterExpression, with the total summary as footer.</summary>
    public class ASPxGridView : WebControl
    {
        public ASPxGridView() : base(HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        /// <summary>
        /// AutoGenerateColumns is never read, so with no columns added this stub renders an empty
        /// table, where the real grid builds columns from the data source's fields.
        /// </summary>
        public bool AutoGenerateColumns { get; set; }
        public GridViewSettings Settings { get; } = new GridViewSettings();
        public GridViewBehaviorSettings SettingsBehavior { get; } = new GridViewBehaviorSettings();
        public GridViewPagerSettings SettingsPager { get; } = new GridViewPagerSettings();
        public ClientSideEvents ClientSideEvents { get; } = new ClientSideEvents();
        public Collection<GridViewDataColumn> Columns { get; } = new Collection<GridViewDataColumn>();
        public Collection<ASPxSummaryItem> TotalSummary { get; } = new Collection<ASPxSummaryItem>();
        public string FilterExpression { get; set; } = "";
        public object DataSource { get; set; }
        public event EventHandler<ASPxGridViewTableDataCellEventArgs> HtmlDataCellPrepared;
        public override void DataBind() { base.DataBind(); }
        /// <summary>The stand-in can't read the real grid's client layout strings.</summary>
        public void LoadClientLayout(string layout) { throw new NotSupportedException("Client layouts of the web grid can't be read here."); }

        internal GridViewDataColumn[] Shown() => Columns.Select((c, i) => (c, i)).Where(p => p.c.Visible).OrderBy(p => p.c.VisibleIndex < 0 ? int.MaxValue : p.c.VisibleIndex).ThenBy(p => p.i).Select(p => p.c).ToArray();

        internal DataRowView[] Rows()
        {
            DataView view = Criteria.Apply(DataSource, FilterExpression);
            // Group columns only lead the sort order here; no group rows or group headers are
            // rendered, unlike the real grid.
            var order = Columns.Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex).Concat(Columns.Where(c => c.GroupIndex < 0 && c.SortIndex >= 0).OrderBy(c => c.SortIndex));
            view.Sort = string.Join(",", order.Select(c => "[" + c.FieldName + "]" + (c.SortOrder == ColumnSortOrder.Descending ? " DESC" : "")));
            return view.Cast<DataRowView>().ToArray();
        }

        internal string[] Footer(DataRowView[] rows, GridViewDataColumn[] columns) => columns.Select(c =>
        {
            var item = TotalSummary.FirstOrDefault(s => s.FieldName == c.FieldName);
            if (item == null) return "";
            var values = rows.Select(r => r[c.FieldName]).Where(v => !(v is DBNull)).ToArray();
            object total = item.SummaryType == SummaryItemType.Count ? values.Length
                : values.Length == 0 ? (object)null
                : item.SummaryType == SummaryItemType.Sum ? values.Sum(v => Convert.ToDecimal(v))
                : item.SummaryType == SummaryItemType.Average ? values.Average(v => Convert.ToDecimal(v))
                : item.SummaryType == SummaryItemType.Min ? values.Min() : item.SummaryType == SummaryItemType.Max ? values.Max() : null;
            return Criteria.Format(total, item.DisplayFormat);
        }).ToArray();

        internal PrintedDocument Print()
        {
            var document = new PrintedDocument { Title = ID };
            GridViewDataColumn[] columns = Shown(); DataRowView[] rows = Rows();
            var header = new PrintedRow { Bold = true }; header.Cells.AddRange(columns.Select(c => new PrintedCell { Text = c.Caption ?? c.FieldName, Value = c.Caption ?? c.FieldName })); document.Rows.Add(header);
            foreach (DataRowView row in rows) { var line = new PrintedRow(); line.Cells.AddRange(columns.Select(c => new PrintedCell { Text = Criteria.Format(row[c.FieldName], c.DisplayFormat), Value = row[c.FieldName] })); document.Rows.Add(line); }
            if (Settings.ShowFooter) { var footer = new PrintedRow { Bold = true }; footer.Cells.AddRange(Footer(rows, columns).Select(t => new PrintedCell { Text = t, Value = t })); document.Rows.Add(footer); }
            return document;
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            GridViewDataColumn[] columns = Shown(); DataRowView[] rows = Rows();
            writer.Write("<table class='dxgvTable'><thead><tr>");
            foreach (GridViewDataColumn c in columns) writer.Write("<th>" + HttpUtility.HtmlEncode(c.Caption ?? c.FieldName) + "</th>");
            writer.Write("</tr></thead><tbody>");
            foreach (DataRowView row in rows.Take(SettingsPager.PageSize))
            {
                writer.Write("<tr>");
                foreach (GridViewDataColumn c in columns)
                {
                    var cell = new TableCell { Text = HttpUtility.HtmlEncode(Criteria.Format(row[c.FieldName], c.DisplayFormat)) };
                    HtmlDataCellPrepared?.Invoke(this, new ASPxGridViewTableDataCellEventArgs(c, row[c.FieldName], cell));
                    cell.RenderControl(writer);
                }
                writer.Write("</tr>");
            }
            writer.Write("</tbody>");
            if (Settings.ShowFooter) writer.Write("<tfoot><tr>" + string.Concat(Footer(rows, columns).Select(t => "<td>" + HttpUtility.HtmlEncode(t) + "</td>")) + "</tr></tfoot>");
            writer.Write("</table><div class='dxgvPager'>" + Math.Min(rows.Length, SettingsPager.PageSize) + " / " + rows.Length + "</div>");
            Criteria.Script(writer, ClientInstanceName, "Refresh:function(){location.reload();}");
        }
    }

    /// <summary>Exports the grid named GridViewID from the same naming container.</summary>
    public class ASPxGridViewExporter : Control
    {
        public string GridViewID { get; set; }
        private PrintedDocument Print() => ((ASPxGridView)NamingContainer.FindControl(GridViewID)).Print();
        public void WritePdf(Stream stream) => Print().WritePdf(stream);
        public void WriteXls(Stream stream) => Print().WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xls, TextExportMode.Value);
        public void WriteXlsx(Stream stream) => Print().WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xlsx, TextExportMode.Value);
    }

    public sealed class FilterControlColumn
    {
        public string PropertyName { get; set; }
        public string DisplayName { get; set; }
        public FilterControlColumnType ColumnType { get; set; }
    }

    /// <summary>A criteria editor: the posted text is the filter expression; it is valid when it
    /// reads as a row filter over its columns.</summary>
    public class ASPxFilterControl : WebControl, IPostBackDataHandler
    {
        public ASPxFilterControl() : base(HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        /// <summary>
        /// EnableCallBacks is ignored: this stub is a plain text box posted with the form, not the
        /// real control's visual criteria tree edited through callbacks.
        /// </summary>
        public bool EnableCallBacks { get; set; }
        public ClientSideEvents ClientSideEvents { get; } = new ClientSideEvents();
        public Collection<FilterControlColumn> Columns { get; } = new Collection<FilterControlColumn>();
        public string FilterExpression { get; set; } = "";
        public string AppliedFilterExpression { get; private set; } = "";

        public bool IsFilterExpressionValid()
        {
            var table = new DataTable();
            foreach (FilterControlColumn c in Columns)
                table.Columns.Add(c.PropertyName, c.ColumnType == FilterControlColumnType.DateTime ? typeof(DateTime) : c.ColumnType == FilterControlColumnType.Boolean ? typeof(bool) : c.ColumnType == FilterControlColumnType.Double ? typeof(double) : typeof(string));
            try { table.Select(GetFilterExpressionForDataSet()); return true; }
            catch (Exception ex) when (ex is EvaluateException || ex is SyntaxErrorException) { return false; }
        }
        public void ApplyFilter() { AppliedFilterExpression = FilterExpression; }
        public void ClearFilter() { FilterExpression = AppliedFilterExpression = ""; }
        /// <summary>
        /// Only Contains, StartsWith, EndsWith, IsNullOrEmpty and Is Null are rewritten in this
        /// stub; any other criteria function passes through as written, whereas the real method
        /// converts the wider criteria language to DataSet syntax.
        /// </summary>
        public string GetFilterExpressionForDataSet() => Criteria.ForDataSet(FilterExpression);

        bool IPostBackDataHandler.LoadPostData(string key, System.Collections.Specialized.NameValueCollection values) { FilterExpression = values[key] ?? ""; return false; }
        void IPostBackDataHandler.RaisePostDataChangedEvent() { }
        protected override void OnPreRender(EventArgs e) { base.OnPreRender(e); Page.RegisterRequiresPostBack(this); }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<input type='text' size='80' name='" + UniqueID + "' id='" + ClientID + "_text' value='" + HttpUtility.HtmlAttributeEncode(FilterExpression) + "' list='" + ClientID + "_fields'>");
            writer.Write("<datalist id='" + ClientID + "_fields'>" + string.Concat(Columns.Select(c => "<option value='[" + HttpUtility.HtmlAttributeEncode(c.PropertyName) + "]'>" + HttpUtility.HtmlEncode(c.DisplayName) + "</option>")) + "</datalist>");
            Criteria.Script(writer, ClientInstanceName, "Clear:function(){document.getElementById('" + ClientID + "_text').value='';}");
        }
    }

    public sealed class CallbackEventArgs : EventArgs
    {
        internal CallbackEventArgs(string parameter) { Parameter = parameter; }
        public string Parameter { get; }
        public string Result { get; set; }
    }

    /// <summary>PerformCallback(parameter) raises Callback on the server and hands Result to CallbackComplete.</summary>
    public class ASPxCallback : Control, ICallbackEventHandler
    {
        private string result;
        public string ClientInstanceName { get; set; }
        public ClientSideEvents ClientSideEvents { get; } = new ClientSideEvents();
        public event EventHandler<CallbackEventArgs> Callback;

        void ICallbackEventHandler.RaiseCallbackEvent(string argument) { var args = new CallbackEventArgs(argument); Callback?.Invoke(this, args); result = args.Result; }
        string ICallbackEventHandler.GetCallbackResult() => result;

        protected override void Render(HtmlTextWriter writer)
        {
            // The complete handler here receives only result, while the real CallbackComplete
            // arguments also carry the parameter; BeginCallback and EndCallback are never wired in
            // this stub.
            string name = ClientInstanceName, complete = ClientSideEvents.CallbackComplete ?? "function(){}", error = ClientSideEvents.CallbackError ?? "function(){}";
            Criteria.Script(writer, name, "PerformCallback:function(p){" + Page.ClientScript.GetCallbackEventReference(this, "p",
                "function(r){(" + complete + ")(window." + name + ",{result:r});}", "null", "function(m){(" + error + ")(window." + name + ",{message:m});}", true) + ";}");
        }
    }
}
