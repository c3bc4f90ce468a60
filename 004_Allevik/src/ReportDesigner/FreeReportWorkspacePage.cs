/*
 * Builds a report workspace page from two files in a per-request directory. snapshot.json supplies
 * the type, name and flags, and report-data.json becomes a DataSet. Depending on the type (1 grid,
 * 2 pivot, 3 dashboard, 4 spreadsheet), or on the filter-only flag, the page creates one viewer, a
 * filter control, export buttons and a save or show button. Server actions are registered by
 * Action under generated button IDs, and OnPreRender routes most buttons through the Commands
 * callback, which runs the action and returns a keyword for client script to act on. State between
 * requests lives in files in the directory: free-filter.txt, free-draft.bin,
 * free-filter-selection.json and free-upload-revision.txt. Export buttons post back normally and
 * stream the file back through Send.
 */
using DevExpress.Spreadsheet;
using DevExpress.Web;
using DevExpress.Web.ASPxSpreadsheet;
using DevExpress.Web.ASPxPivotGrid;
using DevExpress.DashboardWeb;
using DevExpress.XtraSpreadsheet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Allevik.Platform.Shared;
using Allevik.ReportRuntime;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
namespace Allevik.ReportDesigner {
    /// <summary>
    /// All controls are rebuilt in OnInit on every request, so postbacks and callbacks find the
    /// same control IDs and the same command map each time.
    /// </summary>
    public class FreeReportWorkspacePage : Page {
        /// <summary>
        /// Folder for the current request, resolved by GatewayModule, from which every read and
        /// write in this page is made.
        /// </summary>
        private string directory;
        private JObject info;
        /// <summary>
        /// Only the first table is used everywhere: for filter columns, grid and pivot fields,
        /// dashboard data and mail merge.
        /// </summary>
        private DataSet data;
        private ASPxGridView grid;
        private ASPxPivotGrid pivot;
        private ASPxSpreadsheet sheet;
        private ASPxFilterControl filter;
        /// <summary>
        /// Report type read from snapshot.json: 1 grid, 2 pivot, 3 dashboard, 4 spreadsheet.
        /// </summary>
        private int mode;
        private bool editable;
        private bool filterOnly;
        /// <summary>
        /// Set by SelectFilter; the callback reports it ahead of staged and filterCleared.
        /// </summary>
        private bool filterReady;
        private bool filterCleared;
        private Literal status;
        /// <summary>
        /// Set by Stage once free-draft.bin has been written, so the callback answers "stage" and
        /// the client commits.
        /// </summary>
        private bool staged;
        /// <summary>
        /// Maps a button ID to its server action, so the Commands callback can run the action for
        /// the ID the client sends.
        /// </summary>
        private readonly Dictionary<string, Action> commands = new Dictionary<string, Action>();
        private readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// The ID comes from the map's current size (Action0, Action1, ...), so buttons must be
        /// created in the same order on every request, or a posted ID would run a different action.
        /// </summary>
        private Button Action(string caption, Action run) {
            Button b = new Button { Text = caption, ID = "Action" + commands.Count };
            commands.Add(b.ID, run);
            buttons.Add(b);
            // Covers the plain postback path, used by export and merge buttons; callback-routed
            // buttons go through the Commands handler instead.
            b.Click += delegate {
                try { run(); }
                catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException)) {
                    // The user sees only a fixed message. The abort of Send's Response.End passes. Details go to the error record.
                    GatewayModule.RecordError(ex); status.Text = HttpUtility.HtmlEncode("İşlem tamamlanamadı. Tasarım, filtre ve veri alanlarını kontrol edin.");
                }
            };
            return b;
        }
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            // The casts of type and editable throw if either is missing from snapshot.json;
            // filterOnly defaults to false when absent.
            directory = GatewayModule.DirectoryForCurrentRequest();
            info = JObject.Parse(File.ReadAllText(Path.Combine(directory, "snapshot.json")));
            mode = (int)info["type"]; editable = (bool)info["editable"];
        filterOnly = (bool?)info["filterOnly"] ?? false;
            // The snapshot is turned into a DataSet by the shared renderer, so this page sees the
            // same data as other report outputs.
            data = ReportSnapshotRenderer.Data(JsonConvert.DeserializeObject<Snapshot>(File.ReadAllText(Path.Combine(directory, "report-data.json"))));
            // The page builds its own html, head, body and form tree in code instead of markup.
            HtmlGenericControl h = new HtmlGenericControl("html"), head = new HtmlHead(), body = new HtmlGenericControl("body");
            HtmlForm form = new HtmlForm { ID = "report" }; Controls.Add(h); h.Controls.Add(head); h.Controls.Add(body); body.Controls.Add(form);
            body.Attributes["class"] = "allevikReportWorkspace";
            head.Controls.Add(new LiteralControl("<meta charset='utf-8'><link rel='stylesheet' href='/allevik-workspace-density.css?v=20261116-report'><script src='/allevik-workspace-density.js?v=20261116-report'></script>"));
            form.Controls.Add(new LiteralControl("<header><strong>" + HttpUtility.HtmlEncode((string)info["name"]) + "</strong>"));
            // Type 3 gets no export buttons and type 4 gets no HTML export. Print runs a PDF
            // export, and the data-free-export attribute keeps these buttons as normal postbacks
            // so Send can return a file.
            if(!filterOnly && mode != 3) foreach(string f in mode == 4 ? new[] { "xlsx", "xls", "pdf", "print" } : new[] { "xlsx", "xls", "pdf", "html", "print" }) { Button export=Action(f=="print"?"Yazdır":f.ToUpperInvariant(),()=>Export(f=="print"?"pdf":f)); export.Attributes["data-free-export"]="true"; if(f=="print") export.Attributes["data-free-print"]="true"; form.Controls.Add(export); }
            // Mail merge is offered only for the spreadsheet type and, like exports, posts back so
            // the workbook or zip can be streamed.
            if (!filterOnly && mode == 4) { Button merge = Action("Rapor Oluştur (Mail Merge)", Merge); merge.Attributes["data-free-export"] = "true"; form.Controls.Add(merge); }
            form.Controls.Add(new LiteralControl("</header><div id='status' role='alert'>"));
            status = new Literal(); form.Controls.Add(status);
            form.Controls.Add(new LiteralControl("</div><main>"));
            // The filter control exists in filter-only mode (for any type) and for the grid and
            // pivot types.
            if (filterOnly || mode == 1 || mode == 2) {
                filter = new ASPxFilterControl { ID = "Criteria", ClientInstanceName = "FreeReportCriteria", EnableCallBacks = true, Width = Unit.Percentage(100) };
                filter.ClientSideEvents.CallbackError = "function(s,e){allevikFreeProgress(false);document.getElementById('status').textContent='Filtre alanı yüklenemedi. İşlemi yeniden deneyin.';e.handled=true;}";
                // Each column maps to a filter type: DateTime and bool keep their own types, every
                // numeric type becomes Double (an Int32 column is filtered as Double), and
                // anything else is String.
                foreach(DataColumn col in data.Tables[0].Columns) filter.Columns.Add(new FilterControlColumn { PropertyName=col.ColumnName, DisplayName=DashboardXmlPolicy.Caption(col.ColumnName), ColumnType=col.DataType==typeof(DateTime)?FilterControlColumnType.DateTime:col.DataType==typeof(bool)?FilterControlColumnType.Boolean:Numeric(col)?FilterControlColumnType.Double:FilterControlColumnType.String });
                // In filter-only mode the editor starts from the filterString saved in the
                // snapshot; a missing value becomes an empty expression.
                if (filterOnly) { filter.FilterExpression = (string)info["filterString"] ?? ""; form.Controls.Add(new LiteralControl("<h2>Ara Filtre</h2><p>Rapor alanlarından koşul ekleyin. Raporu Göster seçildiğinde koşul kaydedilir.</p>")); }
                form.Controls.Add(new LiteralControl("<div class='allevikReportFilterViewport' role='region' aria-label='Rapor koşulları' tabindex='0'>"));
                form.Controls.Add(filter); form.Controls.Add(new LiteralControl("</div><div class='allevikReportFilterCommands'>"));
                if (!filterOnly) {
                    // The ArgumentException message reaches the user through the callback's error
                    // branch. The DataSet-syntax expression is saved to free-filter.txt first,
                    // because Bind reads the condition back from that file.
                    form.Controls.Add(Action("Koşulu Uygula", delegate { if(!filter.IsFilterExpressionValid()) throw new ArgumentException("Filtre koşulunu tamamlayın. Alan, işlem ve değer seçimini kontrol edin."); filter.ApplyFilter(); File.WriteAllText(Path.Combine(directory, "free-filter.txt"), filter.GetFilterExpressionForDataSet()); Bind(); }));
                    // Writing an empty file (not deleting it) makes Bind apply no row filter;
                    // filterCleared makes the callback answer "clear" so the client also empties
                    // its editor.
                    form.Controls.Add(Action("Koşulu Temizle", delegate { filter.ClearFilter(); File.WriteAllText(Path.Combine(directory, "free-filter.txt"), ""); filterCleared=true; Bind(); }));
                } else { Button clear=Action("Filtreyi Temizle",delegate{filter.ClearFilter();}); clear.Attributes["data-free-clear"]="true"; form.Controls.Add(clear); }
                form.Controls.Add(new LiteralControl("</div>"));
            }
            // In filter-only mode no viewer is built, and only there is an unknown type accepted;
            // otherwise a type outside 1 to 4 ends the request with a 400.
            if (!filterOnly && mode == 1) CreateGrid(form);
            else if (!filterOnly && mode == 2) CreatePivot(form);
            else if (!filterOnly && mode == 3) CreateDashboard(form);
            else if (!filterOnly && mode == 4) CreateSheet(form);
            else if (!filterOnly) throw new HttpException(400, "Rapor türü geçersiz.");
            form.Controls.Add(new LiteralControl("</main><footer><div class='allevikFormButtons'>"));
            // Filter-only mode gets the show button wired to SelectFilter; otherwise only editable
            // reports get the save button wired to Stage.
            if (filterOnly) form.Controls.Add(Action("Raporu Göster", SelectFilter));
            else if (editable) form.Controls.Add(Action("Kaydet", Stage));
            // The close button only posts a message to the parent window on the same origin;
            // closing is left to the parent.
            form.Controls.Add(new LiteralControl("<button type='button' onclick=\"parent.postMessage({type:'allevik-free-close'},location.origin)\">Kapat</button></div></footer>"));
            // Single callback that runs any registered command by the button ID passed as its
            // parameter.
            ASPxCallback call = new ASPxCallback { ID = "Commands", ClientInstanceName = "FreeReportCommands" };
            // An unknown ID is recorded and returned as the generic error. Only ArgumentException
            // messages are shown as they are; other errors are replaced by the fixed text. The
            // result is filter, stage, clear or refresh, checked in that order.
            call.Callback += delegate(object s, CallbackEventArgs args) { try { Action run = null; if (!commands.TryGetValue(args.Parameter, out run)) throw new HttpException(400, "Command required."); run(); args.Result = filterReady?"filter":staged ? "stage" : filterCleared ? "clear" : "refresh"; } catch (Exception ex) { GatewayModule.RecordError(ex); args.Result = "error:" + (ex is ArgumentException ? ex.Message : "İşlem tamamlanamadı. Tasarım, filtre ve veri alanlarını kontrol edin."); } };
            // Client side: "filter" notifies the parent, "stage" commits, "error:" shows the text
            // after the prefix, and anything else refreshes the grid or pivot (clearing the editor
            // first on "clear").
            call.ClientSideEvents.CallbackComplete = "function(s,e){allevikFreeProgress(false);if(e.result.indexOf('error:')!==0)document.getElementById('status').textContent='';if(e.result==='filter')parent.postMessage({type:'allevik-free-filter-ready'},location.origin);else if(e.result==='stage')allevikFreeCommit();else if(e.result.indexOf('error:')===0)document.getElementById('status').textContent=e.result.slice(6);else {if(e.result==='clear')FreeReportCriteria.Clear();if(window.FreeReportGrid)FreeReportGrid.Refresh();else if(window.FreeReportPivot)FreeReportPivot.PerformCallback();}AllevikWorkspaceDensity.refresh();}";
            call.ClientSideEvents.CallbackError = "function(){allevikFreeProgress(false);}"; form.Controls.Add(call);
            ClientScript.RegisterClientScriptInclude("report-operations", "/free-report-runtime.js?v=20261116-compact");
            ClientScript.RegisterClientScriptInclude("form-actions", "/allevik-form-actions.js");
            head.Controls.Add(new LiteralControl("<link rel='stylesheet' href='/allevik-form-actions.css'>"));
        }
        /// <summary>
        /// Export buttons keep their postback. The filter-only clear button is client-only. In type
        /// 3 the save button saves through the dashboard's own extension and then commits. Every
        /// other button starts the Commands callback with its ID, and each script returns false so
        /// no postback happens.
        /// </summary>
        protected override void OnPreRender(EventArgs e) { foreach (Button b in buttons) if (b.Attributes["data-free-export"] == null) b.OnClientClick = b.Attributes["data-free-clear"] == "true" ? "FreeReportCriteria.Clear();return false;" : !filterOnly && mode == 3 ? "allevikFreeProgress(true);Promise.resolve(Dashboard.GetDashboardControl().findExtension('saveDashboard').saveDashboard()).then(allevikFreeCommit).catch(function(){allevikFreeProgress(false);});return false;" : "allevikFreeProgress(true);FreeReportCommands.PerformCallback('" + b.ID + "');return false;"; base.OnPreRender(e); }
        /// <summary>
        /// Saves the chosen rows for the parent: validates, applies, then filters the first table
        /// with the DataSet-syntax expression.
        /// </summary>
        private void SelectFilter() {
            if(!filter.IsFilterExpressionValid()) throw new ArgumentException("Filtre koşulunu tamamlayın. Alan, işlem ve değer seçimini kontrol edin.");
            filter.ApplyFilter();
            DataView view = new DataView(data.Tables[0]) { RowFilter = filter.GetFilterExpressionForDataSet() };
            // Maps each matching row back to its position in the table; for a five-row table where
            // rows 1 and 3 match, indices becomes [1,3].
            int[] rows = view.Cast<DataRowView>().Select(r => data.Tables[0].Rows.IndexOf(r.Row)).ToArray();
            // Stores the control's own expression, not the DataSet form, together with the
            // indices, so the condition can be reopened in the editor.
            File.WriteAllText(Path.Combine(directory, "free-filter-selection.json"), JsonConvert.SerializeObject(new { criteria = filter.FilterExpression, indices = rows }));
            filterReady = true;
        }
        /// <summary>
        /// Builds the grid with paging, a filter row and a group panel, one text column per data
        /// column, then applies any saved layout and binds.
        /// </summary>
        private void CreateGrid(Control form) {
            grid = new ASPxGridView { ID = "Grid", ClientInstanceName = "FreeReportGrid", AutoGenerateColumns = false, Width = Unit.Percentage(100) };
            grid.Settings.ShowFilterRow = true; grid.Settings.ShowGroupPanel = true; grid.Settings.ShowFooter = false;
            grid.SettingsBehavior.AllowSelectByRowClick = true; grid.SettingsPager.PageSize = 100; grid.SettingsPager.AlwaysShowPager = true;
            grid.SettingsPager.Position = PagerPosition.Bottom; grid.SettingsPager.PageSizeItemSettings.Visible = true;
            grid.SettingsPager.PageSizeItemSettings.Caption = "Sayfa başına kayıt:";
            grid.SettingsPager.PageSizeItemSettings.Items = new[] { "20","50","100","500" };
            grid.SettingsPager.PageSizeItemSettings.ShowAllItem = true; grid.SettingsPager.PageSizeItemSettings.AllItemText = "Tümü";
            grid.Settings.HorizontalScrollBarMode = ScrollBarMode.Auto; grid.Settings.VerticalScrollBarMode = ScrollBarMode.Auto;
            grid.ClientSideEvents.BeginCallback = "function(){allevikFreeProgress(true);}";
            grid.ClientSideEvents.EndCallback = "function(){allevikFreeProgress(false);}";
            grid.ClientSideEvents.CallbackError = "function(){allevikFreeProgress(false);}";
            grid.Font.Name = "Tahoma"; grid.Font.Size = FontUnit.Point(8);
            // String cells get their value as a tooltip. Cells of the listed status fields carry a
            // JSON attribute with the field name and value for client script to read.
            grid.HtmlDataCellPrepared += delegate(object s, ASPxGridViewTableDataCellEventArgs e) {
                if (e.CellValue is string) e.Cell.ToolTip = (string)e.CellValue;
                string field = e.DataColumn.FieldName;
                if (new[]{"GizliBelge","hidden","Muhasebelesti","MuhasebeLesti","MuhasebelestiFis","accounted","FaturaModulu"}.Contains(field))
                    e.Cell.Attributes["data-allevik-status"] = JsonConvert.SerializeObject(new { field, values = e.CellValue });
            };
            foreach (DataColumn col in data.Tables[0].Columns) {
                var c = new GridViewDataTextColumn { FieldName = col.ColumnName, Caption = DashboardXmlPolicy.Caption(col.ColumnName), Width = Unit.Pixel(150) };
                // Numeric columns use the same numeric test as the filter and are shown with two
                // decimals.
                if (Numeric(col)) c.PropertiesTextEdit.DisplayFormatString = "N2";
                grid.Columns.Add(c);
            }
            // Columns must exist before the layout is loaded, because LoadGrid only adjusts
            // columns it can match by FieldName; an empty layout file leaves the defaults.
            byte[] layout = Layout();
            if (layout.Length > 0) LoadGrid(layout);
            form.Controls.Add(grid); Bind();
        }
        /// <summary>
        /// Accepts two layout formats: text starting with "WEBGRID:" holds a grid client layout
        /// after that 8-character prefix, and anything else is read as XML.
        /// </summary>
        private void LoadGrid(byte[] bytes) {
            string text = Encoding.UTF8.GetString(bytes);
            if (text.StartsWith("WEBGRID:", StringComparison.Ordinal)) { grid.LoadClientLayout(text.Substring(8)); return; }
            // DTDs are prohibited, no resolver is used and documents are capped at 5,000,000
            // characters.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 })) {
                XDocument document = XDocument.Load(reader);
            // The first element anywhere whose name attribute is "Columns" holds one child per
            // column; without it the load fails.
            XElement result = document.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "Columns");
            if (result == null) throw new InvalidOperationException("ERP liste sütunları okunamadı.");
            foreach (XElement item in result.Elements()) {
                // Reads the text of the first child element whose name attribute equals the given
                // name, or null when there is none.
                Func<string,string> value=(string name)=>{XElement n=item.Elements().FirstOrDefault(x=>(string)x.Attribute("name")==name);return n==null?null:n.Value;};
                // Layout entries for fields that are not in the data are skipped.
                string field=value("FieldName"); GridViewDataColumn col=grid.Columns.OfType<GridViewDataColumn>().FirstOrDefault(c=>c.FieldName==field); if(col==null)continue;
                int number; string caption;
                // A negative VisibleIndex hides the column: -1 hides it, while 3 shows it at
                // position 3.
                if(int.TryParse(value("VisibleIndex"),out number)){col.Visible=number>=0;if(number>=0)col.VisibleIndex=number;}
                // Widths below 25 pixels are raised to 25, so a saved width of 10 becomes 25.
                if(int.TryParse(value("Width"),out number))col.Width=Unit.Pixel(Math.Max(25,number));
                caption=value("Caption");if(!string.IsNullOrEmpty(caption))col.Caption=DashboardXmlPolicy.Caption(caption);
                // Only non-negative group indexes are applied, so a negative one leaves the column
                // ungrouped.
                if(int.TryParse(value("GroupIndex"),out number)&&number>=0)col.GroupIndex=number;
                if(int.TryParse(value("SortIndex"),out number))col.SortIndex=number;
                DevExpress.Data.ColumnSortOrder sort;if(Enum.TryParse(value("SortOrder"),out sort))col.SortOrder=sort;
                XElement summary=item.Descendants().FirstOrDefault(n=>(string)n.Attribute("name")=="SummaryItem");
                // Adds a total summary with two-decimal format when the stored type parses to
                // anything other than None.
                if(summary!=null){XElement type=summary.Descendants().FirstOrDefault(n=>(string)n.Attribute("name")=="SummaryType");DevExpress.Data.SummaryItemType kind;if(type!=null&&Enum.TryParse(type.Value,out kind)&&kind!=DevExpress.Data.SummaryItemType.None)grid.TotalSummary.Add(new ASPxSummaryItem{FieldName=field,SummaryType=kind,DisplayFormat="{0:N2}"});}
            }
            // A saved ActiveFilterString becomes the grid's own filter, which is separate from the
            // file-based row filter applied in Bind.
            XElement filter = document.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "ActiveFilterString");
            if (filter != null) grid.FilterExpression = filter.Value;
            // The footer appears only when at least one total summary was loaded.
            grid.Settings.ShowFooter = grid.TotalSummary.Count > 0;
            }
        }
        /// <summary>
        /// Builds the pivot with one field per column, loads any saved layout and binds.
        /// </summary>
        private void CreatePivot(Control form) {
            pivot = new ASPxPivotGrid { ID = "Pivot", ClientInstanceName = "FreeReportPivot", Width = Unit.Percentage(100) };
            pivot.Font.Name = "Tahoma"; pivot.Font.Size = FontUnit.Point(8);
            pivot.ClientSideEvents.BeginCallback = "function(){allevikFreeProgress(true);}";
            pivot.ClientSideEvents.EndCallback = "function(){allevikFreeProgress(false);}";
            pivot.ClientSideEvents.CallbackError = "function(){allevikFreeProgress(false);}";
            foreach (DataColumn col in data.Tables[0].Columns) {
                // Field IDs come from the running field count (field0, field1, ...). Numeric
                // columns start in the data area and others in the filter area.
                PivotGridField f = new PivotGridField { ID = "field" + pivot.Fields.Count, FieldName = col.ColumnName, Caption = col.ColumnName,
                    Area = Numeric(col) ? DevExpress.XtraPivotGrid.PivotArea.DataArea : DevExpress.XtraPivotGrid.PivotArea.FilterArea };
                f.CellFormat.FormatType = DevExpress.Utils.FormatType.Numeric; f.CellFormat.FormatString = "N2";
                pivot.Fields.Add(f);
            }
            // The layout loads after the fields exist, so the shared loader can rearrange them.
            byte[] layout = Layout(); if (layout.Length > 0) AccountingWorkspaceData.LoadPivot(pivot, layout);
            // Captions pass through DashboardXmlPolicy.Caption after the layout loads, so captions
            // the layout set are converted as well.
            foreach (PivotGridField f in pivot.Fields) f.Caption = DashboardXmlPolicy.Caption(f.Caption);
            form.Controls.Add(pivot); Bind();
        }
        /// <summary>
        /// Opens a workbook in the spreadsheet control and attaches the data for mail merge.
        /// </summary>
        private void CreateSheet(Control form) {
            sheet = new ASPxSpreadsheet { ID = "Sheet", ClientInstanceName = "FreeReportSheet", Width = Unit.Percentage(100), Height = Unit.Pixel(700) };
            sheet.Settings.Behavior.Open = DocumentCapability.Enabled; sheet.Settings.Behavior.Save = DocumentCapability.Enabled; sheet.Settings.Behavior.SaveAs = DocumentCapability.Enabled;
            sheet.ClientSideEvents.BeginSynchronization = "function(){allevikFreeProgress(true);}"; sheet.ClientSideEvents.EndSynchronization = "function(){allevikFreeProgress(false);}"; sheet.ClientSideEvents.CallbackError = "function(){allevikFreeProgress(false);}";
            // Contents of free-upload-revision.txt are appended to the document ID, so a changed
            // revision yields a different ID.
            string revision = Path.Combine(directory, "free-upload-revision.txt");
            // The loader returns the stored layout bytes, or a new empty workbook when the layout
            // file is empty.
            sheet.Open(Context.Items["AllevikDesignerSession"] + (File.Exists(revision) ? "-" + File.ReadAllText(revision) : ""), DocumentFormat.Xlsx, delegate { byte[] bytes = Layout(); if (bytes.Length > 0) return bytes; using (Workbook b = new Workbook()) return b.SaveDocument(DocumentFormat.Xlsx); });
            form.Controls.Add(sheet); sheet.Document.MailMergeDataSource = data; sheet.Document.MailMergeDataMember = data.Tables[0].TableName;
        }
        /// <summary>
        /// Hosts the dashboard, with storage and data limited to this report.
        /// </summary>
        private void CreateDashboard(Control form) {
            ASPxDashboard dashboard = new ASPxDashboard {
                ID = "Dashboard",
                ClientInstanceName = "Dashboard",
                Width = Unit.Percentage(100), Height = Unit.Pixel(700),
                UseDashboardConfigurator = false
            };
            dashboard.WorkingMode = editable ? WorkingMode.Designer : WorkingMode.ViewerOnly;
            dashboard.AllowCreateNewDashboard = false; dashboard.AllowOpenDashboard = false;
            // File-, SQL- and other data source kinds and custom SQL are turned off, so the
            // dashboard sees only the data supplied by DataLoading.
            dashboard.EnableSqlDataSource = false; dashboard.EnableJsonDataSource = false;
            dashboard.EnableOlapDataSource = false; dashboard.EnableFederationDataSource = false;
            dashboard.AllowExecutingCustomSql = false;
            dashboard.SetDashboardStorage(new FreeReportDashboardStorage(directory, data.Tables[0], editable));
            // Only the source named "Default Datasource" receives the first table; other names are
            // left unset.
            dashboard.DataLoading += delegate(object s, DataLoadingWebEventArgs e) { if (e.DataSourceName == "Default Datasource") e.Data = data.Tables[0]; };
            dashboard.InitialDashboardId = "report";
            form.Controls.Add(dashboard);
        }
        /// <summary>
        /// TypeCode values SByte through Decimal cover every integer type plus Single, Double and
        /// Decimal; Char, Boolean and DateTime lie outside that range.
        /// </summary>
        private static bool Numeric(DataColumn col) { TypeCode c = Type.GetTypeCode(col.DataType); return c >= TypeCode.SByte && c <= TypeCode.Decimal; }
        /// <summary>
        /// A staged draft takes precedence over the original layout.repx, so saved edits reappear
        /// on the next load.
        /// </summary>
        private byte[] Layout() { string draft = Path.Combine(directory, "free-draft.bin"); return File.ReadAllBytes(File.Exists(draft) ? draft : Path.Combine(directory, "layout.repx")); }
        /// <summary>
        /// Rebuilds the row filter from free-filter.txt on every call (an absent file means no
        /// filter) and binds whichever of grid or pivot exists.
        /// </summary>
        private void Bind() {
            string condition = Path.Combine(directory, "free-filter.txt"); DataView view = new DataView(data.Tables[0]) { RowFilter = File.Exists(condition) ? File.ReadAllText(condition) : "" }; if (grid != null) { grid.DataSource = view; grid.DataBind(); }
            if (pivot != null) { pivot.DataSource = view; pivot.DataBind(); }
        }
        /// <summary>
        /// Converts the current designer state into the stored layout format for its type. Type 3
        /// instead registers a client-side save and returns without setting staged.
        /// </summary>
        private void Stage() { if (!editable) throw new HttpException(403, "Read only."); byte[] bytes; if (mode == 1) bytes = FreeReportGridLayout.WindowsLayout(grid, data.Tables[0], File.ReadAllBytes(Path.Combine(directory, "layout.repx"))); else if (mode == 2) bytes = PivotXmlAdapter.WindowsLayout(pivot, filter.FilterExpression); else if (mode == 4) bytes = sheet.SaveCopy(DocumentFormat.Xlsx); else { ClientScript.RegisterStartupScript(GetType(), "dashboard-save", "var d=ASPxClientControl.GetControlCollection().GetByName('Dashboard');Promise.resolve(d.GetDashboardControl().findExtension('saveDashboard').saveDashboard()).then(()=>allevikFreeCommit());", true); return; }
            // Written through the storage's Atomic helper so the next Layout call reads a complete
            // draft.
            FreeReportDashboardStorage.Atomic(Path.Combine(directory, "free-draft.bin"), bytes);
            staged = true;
        }
        /// <summary>
        /// One merged workbook is sent as a single xlsx, and several are zipped as rapor-1.xlsx,
        /// rapor-2.xlsx and so on.
        /// </summary>
        private void Merge() {
            IList<IWorkbook> documents = sheet.Document.GenerateMailMergeDocuments(); if (documents.Count == 0) throw new InvalidOperationException("Rapor oluşturulamadı.");
            if (documents.Count == 1) { Send(documents[0].SaveDocument(DocumentFormat.Xlsx), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "rapor.xlsx"); return; }
            // The archive leaves the stream open and is disposed before ToArray, so the zip is
            // complete when it is sent.
            using (MemoryStream z = new MemoryStream()) { using (ZipArchive archive = new ZipArchive(z, ZipArchiveMode.Create, true)) for (int i = 0; i < documents.Count; i++) { ZipArchiveEntry e = archive.CreateEntry("rapor-" + (i + 1) + ".xlsx"); using (Stream s = e.Open()) { byte[] bytes = documents[i].SaveDocument(DocumentFormat.Xlsx); s.Write(bytes, 0, bytes.Length); } } Send(z.ToArray(), "application/zip", "raporlar.zip"); }
        }
        /// <summary>
        /// print arrives here as pdf. An exporter is added next to the grid or pivot for this
        /// request, and dashboards are refused.
        /// </summary>
        private void Export(string format) {
            using (MemoryStream output = new MemoryStream()) {
                // Grid HTML is produced by exporting to xlsx, loading that into a Workbook and
                // writing its first worksheet as HTML.
                if (mode == 1) { ASPxGridViewExporter exporter = new ASPxGridViewExporter { GridViewID = grid.ID }; grid.Parent.Controls.Add(exporter); if (format == "pdf") exporter.WritePdf(output); else if (format == "xls") exporter.WriteXls(output);
                        else if (format == "html") { using (MemoryStream tmp = new MemoryStream()) { exporter.WriteXlsx(tmp); using (Workbook workbook = new Workbook()) { workbook.LoadDocument(tmp.ToArray(), DocumentFormat.Xlsx); workbook.ExportToHtml(output, workbook.Worksheets[0]); } } }
                        else exporter.WriteXlsx(output);
                } else if (mode == 2) { ASPxPivotGridExporter exporter = new ASPxPivotGridExporter { ASPxPivotGridID = pivot.ID }; pivot.Parent.Controls.Add(exporter); if (format == "pdf") exporter.ExportToPdf(output); else if (format == "xls") exporter.ExportToXls(output); else if (format == "html") exporter.ExportToHtml(output); else exporter.ExportToXlsx(output); }
                                else if (mode == 4) { if (format == "pdf") sheet.Document.ExportToPdf(output); else sheet.Document.SaveDocument(output, format == "xls" ? DocumentFormat.Xls : DocumentFormat.Xlsx); }
                else throw new InvalidOperationException("Dashboard öğelerinin dışarı aktarma menüsünü kullanın.");
                // PDF and HTML get their own content types and all others are sent as
                // octet-stream, with the file name taken from the format.
                Send(output.ToArray(), format == "pdf" ? "application/pdf" : format == "html" ? "text/html" : "application/octet-stream", "rapor." + format);
            }
        }
        /// <summary>
        /// The file is sent as an attachment, and Response.End stops the request, so no code after
        /// Send runs.
        /// </summary>
        private void Send(byte[] bytes, string contentType, string file) { Response.Clear(); Response.ContentType = contentType; Response.AddHeader("Content-Disposition", "attachment; filename=\"" + file + "\""); Response.BinaryWrite(bytes); Response.End(); }
    }
}
