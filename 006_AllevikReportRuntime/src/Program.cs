/*
 * Reads one JSON request from standard input, picks a producer by its Format, and writes one JSON
 * reply to standard output. Producers are a report export, a chart image, a spreadsheet
 * conversion, a PDF inspection or render, a layout conversion, a template, or a self-test. The
 * resulting bytes are then post-processed: Excel exports get header and footer rows, and PDFs are
 * repeated for Copies. A mutable stage string tracks progress, so a failure reply can say where it
 * stopped. The process returns 0 with base64 content, or 1 with an error text, the innermost
 * exception type and the stage.
 */
using DevExpress.Pdf;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Allevik.ReportRuntime
{
    /// <summary>
    /// Json.NET fills these fields by name. A key and its alias write the same field, so whichever
    /// appears later in the JSON wins.
    /// </summary>
    public sealed class RenderInput
    {
        public string Format;
        public byte[] Layout;
        public Snapshot Snapshot;
        public string LegacyExecutable;
        public string ReportClass;
        public PivotChartInput Chart;
        /// <summary>
        /// Defaults to 1 when the request omits it. Only PDF output reads it, and values above 999
        /// are refused.
        /// </summary>
        public int Copies = 1;
        // The server's names: "data" for the snapshot, "legacy" for the executable, and for its
        // non-render requests "action" for the format and "workbook" for the layout.
        public Snapshot Data { set { Snapshot = value; } }
        public string Legacy { set { LegacyExecutable = value; } }
        public string Action { set { Format = value; } }
        public byte[] Workbook { set { Layout = value; } }
    }
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            // The output encoding is built without a byte-order mark, so the reply starts directly
            // with the JSON brace.
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = new UTF8Encoding(false);
            // A fixed tr-TR culture makes number and date formatting in exports independent of the
            // host; the self-test depends on it.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            System.Globalization.CultureInfo.CurrentUICulture= System.Globalization.CultureInfo.CurrentCulture;
            // Stage starts as "input" so that read and parse failures report it, then is preset
            // from Format and overwritten by later steps. Requests over 100,000,000 characters are
            // refused before parsing, and a null request or empty Format throws an
            // ArgumentException whose message reaches the caller.
            string stage = "input"; try { ScriptPermissionManager.GlobalInstance = new ScriptPermissionManager(ExecutionMode.Unrestricted); string json=Console.In.ReadToEnd(); if(json.Length>100000000) throw new ArgumentException(); var input=JsonConvert.DeserializeObject<RenderInput>(json); if(input==null||string.IsNullOrEmpty(input.Format)) throw new ArgumentException("Rapor isteği geçersiz."); stage = input.Format=="normalize-legacy" ? "layout-convert" : input.Format=="template" ? "template" : "export";
 byte[] data;
 // Each recognised Format is handled in this chain. Inspect returns page count and text as JSON,
 // and image renders page 1 as a PNG whose longest edge is 1400 pixels. Any other value falls to
 // the export switch below.
 if(input.Format=="self-test") { stage="self-test"; data=ReportRuntimeSelfTest.Run(); }
 else if(input.Format=="pivot-chart") data=PivotChartRenderer.Render(input.Chart);
 else if(input.Format=="convert-xls") data=PivotChartRenderer.Xls(input.Layout);
 else if(input.Format=="workbook-xlsx") data=PivotChartRenderer.Xlsx(input.Layout);
 else if(input.Format=="normalize-legacy") data=LegacyReportLayoutConverter.ConvertLayout(input.Layout); else if(input.Format=="template") data=ReportSnapshotRenderer.Template(input.LegacyExecutable, input.ReportClass); else if(input.Format=="inspect"||input.Format=="image") using(var p=new PdfDocumentProcessor()) { using(var in_=new MemoryStream(input.Layout)) { p.LoadDocument(in_); if(input.Format=="image") using(var bitmap=p.CreateBitmap(1,1400)) using(var png=new MemoryStream()) { bitmap.Save(png,ImageFormat.Png);data=png.ToArray();} else data=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new {Pages=p.Document.Pages.Count, Text=p.GetText()})); } }
 else {
  // The callback lets Create overwrite stage with its own steps, and both usings dispose the
  // report and stream even when export throws.
  using(var report=ReportSnapshotRenderer.Create(input.Layout,input.Snapshot, value=>stage=value)) using(var output=new MemoryStream()) {
   // No user is present to answer prompts, so prompting is turned off and every parameter is
   // hidden.
   stage="export"; report.RequestParameters=false; foreach(Parameter parameter in report.Parameters) parameter.Visible=false;
   switch(input.Format) {
    case "pdf": report.ExportToPdf(output); break;
    // Images are embedded and the page is written as a single file, so the one returned byte array
    // is the whole page.
    case "html": report.ExportToHtml(output,new DevExpress.XtraPrinting.HtmlExportOptions{EmbedImagesInHTML=true,TableLayout=true,ExportMode=DevExpress.XtraPrinting.HtmlExportMode.SingleFile}); break;
    case "xlsx": report.ExportToXlsx(output); break;
    case "xls": report.ExportToXls(output); break;
    // Unknown formats throw an ArgumentException with its default message, which the catch passes
    // back as the error text.
    default: throw new ArgumentException();
   }
   data=output.ToArray();
  }}
 // Branding reopens both Excel formats after export and reads Snapshot, so an Excel request needs
 // one.
 stage="output"; if(input.Format=="xlsx"||input.Format=="xls") data=ReportExcelBranding.Apply(data,input.Format,input.Snapshot);
 // A Copies value of 1 or less leaves the PDF untouched.
 if(input.Format=="pdf"&&input.Copies>1) {
  if(input.Copies>999) throw new ArgumentException();
  using(var processor=new PdfDocumentProcessor()) {
   using(var source=new MemoryStream(data)) using(var output=new MemoryStream()) {
    processor.LoadDocument(source);
    // The product is computed in long to avoid int overflow. A 12-page report with 900 copies
    // gives 10,800 pages and is refused, while 10 copies gives 120.
    if((long)processor.Document.Pages.Count*input.Copies>10000) throw new ArgumentException();
    // The processor already holds copy one, so the loop appends Copies-1 more, each from a fresh
    // stream over the original bytes.
    for(int copy=1;copy<input.Copies;copy++) using(var append=new MemoryStream(data)) processor.AppendDocument(append);
    processor.SaveDocument(output); data=output.ToArray();
   }
  }
 }
 // Replies over 60,000,000 bytes before base64 are refused. Only ArgumentException messages reach
 // the caller, and other errors get a fixed message. Diagnostic names the innermost type, so a
 // wrapped IOException reports IOException.
 if(data.Length>60000000) throw new ArgumentException(); Console.Write(JsonConvert.SerializeObject(new {ok=true,content=Convert.ToBase64String(data)})); return 0; } catch(Exception error) { var reported=error; while(reported.InnerException!=null) reported=reported.InnerException; Console.Write(JsonConvert.SerializeObject(new {ok=false,error=error is ArgumentException?error.Message:"ERP rapor çıktısı oluşturulamadı.",diagnostic=reported.GetType().Name,stage=stage})); return 1; }
        }
    }

    public static class ReportRuntimeSelfTest
    {
        /// <summary>
        /// Converts a code-built design, exports a one-row snapshot to all four formats, and
        /// returns JSON with each output size. Any failed check throws InvalidOperationException,
        /// which Main reports with the fixed message.
        /// </summary>
        public static byte[] Run()
        {
            // The source defines a detail band holding one label bound to [Amount], and it goes
            // through the same converter that normalize-legacy uses.
            string generatedDesign="/// <XRTypeInfo>\n/// </XRTypeInfo>\nclass Report : DevExpress.XtraReports.UI.XtraReport { private DevExpress.XtraReports.UI.DetailBand detail; private DevExpress.XtraReports.UI.XRLabel label; private void InitializeComponent() { this.detail = new DevExpress.XtraReports.UI.DetailBand(); this.label = new DevExpress.XtraReports.UI.XRLabel(); this.label.Name = \"amount\"; this.label.SizeF = new System.Drawing.SizeF(400F, 30F); this.label.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] { new DevExpress.XtraReports.UI.ExpressionBinding(\"BeforePrint\", \"Text\", \"[Amount]\") }); this.detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.label }); this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] { this.detail }); } }";
            byte[] layout=LegacyReportLayoutConverter.ConvertLayout(Encoding.UTF8.GetBytes(generatedDesign));
            // One row holds a decimal that needs rounding and a null string, so binding, rounding
            // and nulls are all exercised.
            var snapshot=new Snapshot {DataSetName="RuntimeCheck",DataMember="Rows",ReportClass="XtraReport",Tables=new List<Table>{new Table{Name="Rows",Columns=new List<Column>{new Column{Name="Amount",Type="decimal"},new Column{Name="Optional",Type="string"}},Rows=new List<Dictionary<string,JToken>>{new Dictionary<string,JToken>{{"Amount",JToken.FromObject(1234.56789M)},{"Optional",JValue.CreateNull()}}}}}};
            // A fresh report is built for each format, so one export cannot affect the next.
            var output=new Dictionary<string,int>(); foreach(string target in new[]{"pdf","html","xlsx","xls"}) using(var report=ReportSnapshotRenderer.Create(layout,snapshot)) using(var stream=new MemoryStream()) {
                report.RequestParameters=false;
                switch(target){case "pdf":report.ExportToPdf(stream);break;case "html":report.ExportToHtml(stream);break;case "xlsx":report.ExportToXlsx(stream);break;case "xls":report.ExportToXls(stream);break;}
                // Output under 100 bytes counts as empty.
                if(stream.Length<100) throw new InvalidOperationException("Runtime check produced no output.");
                // Under tr-TR, 1234.56789 rounded to two places prints as 1.234,57, with dot
                // grouping and comma decimals. Finding that text confirms binding, rounding and
                // culture together.
                if(target=="pdf") using(var processor=new PdfDocumentProcessor()) { using(var input=new MemoryStream(stream.ToArray())) processor.LoadDocument(input); if(processor.Document.Pages.Count<1||!processor.GetText().Contains("1.234,57")) throw new InvalidOperationException("Runtime check PDF value missing."); }
                // Checked makes a stream over int range throw instead of recording a wrong size.
                output.Add(target,checked((int)stream.Length));
            }
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new {Success=true,ByteLimitPatched=true,LayoutConverted=true,Outputs=output}));
        }
    }

    public sealed class PivotChartPoint
    {
        public string Series;
        public string Argument;
        public decimal Value;
    }

    public sealed class PivotChartInput
    {
        /// <summary>
        /// Must name a ViewType member exactly; Render validates it.
        /// </summary>
        public string Type;
        public string Title;
        public PivotChartPoint[] Points;
    }

    public static class PivotChartRenderer
    {
        /// <summary>
        /// Up to 2000 points are accepted. Type is case-sensitive, e.g. Bar.
        /// </summary>
        public static byte[] Render(PivotChartInput input)
        {
            if (input == null || input.Points == null || input.Points.Length>2000 || !Enum.IsDefined(typeof(DevExpress.XtraCharts.ViewType), input.Type)) throw new ArgumentException("Grafik verisi veya türü geçersiz.");
            using (var chart=new DevExpress.XtraCharts.ChartControl())
            {
                chart.Width = 1100; chart.Height = 420; chart.BackColor = Color.White;
                chart.Legend.Visibility = DevExpress.Utils.DefaultBoolean.True;
                // Each distinct Series value becomes one chart series in order of first
                // appearance. For example, points for A, B, A give series A with two points and B
                // with one.
                foreach (var group in input.Points.GroupBy(p=>p.Series))
                {
                    var series = new DevExpress.XtraCharts.Series(group.Key, (DevExpress.XtraCharts.ViewType)Enum.Parse(typeof(DevExpress.XtraCharts.ViewType), input.Type));
                    // Decimals become doubles here, so digits beyond double precision are lost.
                    foreach (var point in group) series.Points.Add(new DevExpress.XtraCharts.SeriesPoint(point.Argument, new double[] { (double)point.Value }));
                    chart.Series.Add(series);
                }
                chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle { Text = input.Title ?? "Pivot Raporu", Font = new Font("Segoe UI", 12) });
                // The PNG has the 1100 by 420 size set above.
                using (var output = new MemoryStream()) { chart.ExportToImage(output, DevExpress.Drawing.DXImageFormat.Png); return output.ToArray(); }
            }
        }

        /// <summary>
        /// Normalises an uploaded XLS or XLSX workbook to XLSX bytes.
        /// </summary>
        public static byte[] Xlsx(byte[] input)
        {
            // Inputs shorter than 4 bytes or longer than 16,000,000 are refused.
            if (input == null || input.Length < 4 || input.Length > 16000000) throw new ArgumentException("Excel dosyası geçersiz veya çok büyük.");
            // The format is sniffed from the first two bytes. 0x50 0x4B is the ZIP signature of
            // XLSX, and 0xD0 0xCF starts the OLE compound file of XLS.
            var format = input[0] == 0x50 && input[1] == 0x4b ? DevExpress.Spreadsheet.DocumentFormat.Xlsx : input[0] == 0xd0 && input[1] == 0xcf ? DevExpress.Spreadsheet.DocumentFormat.Xls : DevExpress.Spreadsheet.DocumentFormat.Undefined;
            if (format == DevExpress.Spreadsheet.DocumentFormat.Undefined) throw new ArgumentException("XLS veya XLSX çalışma tablosu seçin.");
            // Directory and URL data resources are denied for the whole process before loading,
            // and the rule stays in force for later loads.
            DevExpress.Security.Resources.AccessSettings.DataResources.SetRules(new DevExpress.Security.Resources.IAccessRule[]{new DevExpress.Security.Resources.DirectoryAccessRule(DevExpress.Security.Resources.AccessPermission.Deny),new DevExpress.Security.Resources.UrlAccessRule(DevExpress.Security.Resources.AccessPermission.Deny)});
            using (var workbook = new DevExpress.Spreadsheet.Workbook())
            {
                using (var source = new MemoryStream(input))
                using (var output = new MemoryStream())
                {
                    workbook.LoadDocument(source, format);
                    workbook.SaveDocument(output, DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Converts XLSX bytes to XLS. If any sheet's used range exceeds 65,536 rows or 256
        /// columns, it throws before saving, so no truncated file is returned.
        /// </summary>
        public static byte[] Xls(byte[] xlsx)
        {
            if (xlsx == null || xlsx.Length>16000000) throw new ArgumentException("Excel dosyası çok büyük.");
            using (var workbook = new DevExpress.Spreadsheet.Workbook()) using (var source = new MemoryStream(xlsx)) using (var output = new MemoryStream())
            {
                workbook.LoadDocument(source, DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                foreach (var sheet in workbook.Worksheets) { var range = sheet.GetUsedRange(); if(range.RowCount>65536||range.ColumnCount>256) throw new ArgumentException("Excel 2003 sınırı 65.536 satır / 256 sütundur. Excel 2010 biçimini kullanın; kısmi çıktı üretilmedi."); }
                workbook.SaveDocument(output, DevExpress.Spreadsheet.DocumentFormat.Xls);
                return output.ToArray();
            }
        }
    }

    public static class ReportExcelBranding
    {
        /// <summary>
        /// Adds bold key: value header rows above each sheet's data and a styled footer row below
        /// it.
        /// </summary>
        public static byte[] Apply(byte[] bytes, string format, Snapshot snapshot) {
            using(var workbook=new DevExpress.Spreadsheet.Workbook()) using(var input=new MemoryStream(bytes)) using(var output=new MemoryStream()) {
                var target=format=="xls"?DevExpress.Spreadsheet.DocumentFormat.Xls:DevExpress.Spreadsheet.DocumentFormat.Xlsx; workbook.LoadDocument(input,target);
                // Without ExcelInfo the header is one line naming the report class, e.g. "Rapor:
                // XtraReport".
                var info=snapshot.ExcelInfo ?? new Dictionary<string,string>{{"Rapor",snapshot.ReportClass}};
                foreach(DevExpress.Spreadsheet.Worksheet sheet in workbook.Worksheets) {
                    // Last is the rightmost used column, read before insertion. Count+1 rows are
                    // inserted, leaving one blank row, so two entries start the data at row index
                    // 3.
                    int last=sheet.GetUsedRange().RightColumnIndex; int rows=info.Count+1; sheet.Rows.Insert(0,rows);
                    // Each line spans columns 0 to last and is merged only when last is above 0.
                    // The text sits in column 0 and wraps, with the row height fitted.
                    int index=0; foreach(var item in info) { var range=sheet.Range.FromLTRB(0,index,last,index); if(last>0) range.Merge(); sheet.Cells[index,0].Value=item.Key+": "+item.Value; range.Font.Bold=true; range.Alignment.WrapText=true; range.AutoFitRows(); index++; }
                    // The footer sits two rows below the last used row. The right caption goes in
                    // column last only when last is above 0, so it never overwrites the left
                    // caption in column 0.
                    int footer=sheet.GetUsedRange().BottomRowIndex+2; var band=sheet.Range.FromLTRB(0,footer,last,footer); band.FillColor=Color.FromArgb(247,250,252); band.Font.Name="Aptos"; band.Font.Size=9; band.Font.Italic=true; band.Font.Bold=false; band.Font.Color=Color.FromArgb(84,115,129); band.Borders.TopBorder.LineStyle=DevExpress.Spreadsheet.BorderLineStyle.Thin; band.Borders.TopBorder.Color=Color.FromArgb(212,228,234); band.Alignment.Vertical=DevExpress.Spreadsheet.SpreadsheetVerticalAlignment.Center; sheet.Cells[footer,0].Value="Allevik ERP"; sheet.Rows[footer].Height=83.333f; if(last>0){var cell=sheet.Cells[footer,last]; cell.Value="Bulut Sistemleri"; cell.Font.Size=8; cell.Font.Color=Color.FromArgb(131,151,161); cell.Alignment.Horizontal=DevExpress.Spreadsheet.SpreadsheetHorizontalAlignment.Right;}
                }
                // The workbook is saved in the format it was loaded from.
                workbook.SaveDocument(output,target); return output.ToArray();
            }
        }
    }
}
