/*
 * Reads one JSON request from standard input, builds or fills a Snap report document from it and
 * writes a single JSON result to standard output. The "template" format generates a starter layout
 * that lists the first snapshot table's columns and returns it as a Snap document. Every other
 * format loads the supplied layout, binds the snapshot tables and exports to PDF, HTML, XLSX or
 * XLS. Failures become an error object and exit code 1.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using DevExpress.Snap;
using DevExpress.Snap.Core.API;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Newtonsoft.Json;
using Allevik.ReportRuntime;

namespace Allevik.MailReportRuntime;

public static class Program
{
    /// <summary>
    /// SnapControl is a Windows Forms control, which expects a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        Console.InputEncoding = Encoding.UTF8;
        // Passing false omits the byte-order mark, so standard output begins directly with the
        // JSON.
        Console.OutputEncoding = new UTF8Encoding(false);
        // Fixing the culture makes number formatting independent of the host, so "{0:N2}" renders
        // 1234.5 as "1.234,50".
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;
        try
        {
            string json = Console.In.ReadToEnd();
            // Caps the request at 100,000,000 characters before parsing.
            if (json.Length > 100000000) throw new ArgumentException("Rapor girdisi çok büyük.");
            MailInput input = JsonConvert.DeserializeObject<MailInput>(json);
            byte[] output;
            using (SnapControl snap = new SnapControl())
            using (MemoryStream stream = new MemoryStream())
            {
                // These handlers throw ArgumentException, so a design that tries to open its own
                // connection or Excel file fails, and the message reaches the caller.
                snap.Document.ConfigureDataConnection += (_, args) =>
                    throw new ArgumentException("Snap tasarımı gömülü veritabanı bağlantısı kullanamaz; görev sorgusunu kullanın.");
                snap.Document.BeforeFillExcelDataSource += (_, args) =>
                    throw new ArgumentException("Snap tasarımı harici Excel kaynağı kullanamaz; görev sorgusunu kullanın.");
                // Generates a new layout instead of rendering one, and returns the Snap document
                // itself rather than an export.
                if (input.Format == "template")
                {
                    snap.Document.AppendText("Allevik ERP · Mail Raporu\r\n");
                    if (input.Snapshot != null && input.Snapshot.Tables.Count > 0)
                    {
                        using (DataSet data = ReportSnapshotRenderer.Data(input.Snapshot))
                        {
                            // The empty name makes the first table the default source; every table
                            // is also registered under its own name.
                            if (data.Tables.Count > 0) snap.DataSources.Add("", data.Tables[0]);
                            foreach (DataTable table in data.Tables) snap.DataSources.Add(table.TableName, table);
                            DataTable source = data.Tables[0];
                            // Adds a list at the end of the document whose row template gets one
                            // field per column, each followed by " | ".
                            SnapList list = snap.Document.CreateSnList(snap.Document.Range.End, "MailRows");
                            list.BeginUpdate();
                            list.DataSourceName = input.Snapshot.Tables[0].Name;
                            foreach (DataColumn column in source.Columns)
                            {
                                SnapText text = list.RowTemplate.CreateSnText(list.RowTemplate.Range.End, column.ColumnName);
                                // Only decimal, double and float columns get two-decimal grouping.
                                if (column.DataType == typeof(decimal) || column.DataType == typeof(double) || column.DataType == typeof(float))
                                {
                                    text.BeginUpdate();
                                    text.FormatString = "{0:N2}";
                                    text.EndUpdate();
                                }
                                list.RowTemplate.AppendText(" | ");
                            }
                            list.EndUpdate();
                            // Refreshes the fields so the saved document already holds the bound
                            // rows.
                            snap.Document.Fields.Update();
                        }
                    }
                    snap.SaveDocument(stream, SnapDocumentFormat.Snap);
                }
                else
                {
                    // Rendering formats need a saved layout.
                    if (input.Layout == null || input.Layout.Length == 0) throw new ArgumentException("Snap tasarımı boş.");
                    using (MemoryStream layout = new MemoryStream(input.Layout)) snap.LoadDocument(layout, SnapDocumentFormat.Snap);
                    // Clears sources stored in the loaded layout, so only the snapshot tables are
                    // bound.
                    snap.DataSources.Clear();
                    using (DataSet data = ReportSnapshotRenderer.Data(input.Snapshot))
                    {
                        if (data.Tables.Count > 0) snap.DataSources.Add("", data.Tables[0]);
                        foreach (DataTable table in data.Tables) snap.DataSources.Add(table.TableName, table);
                        // Fields are refreshed after binding so the export shows the snapshot
                        // data.
                        snap.Document.Fields.Update();
                        switch (input.Format)
                        {
                            case "pdf": snap.ExportToPdf(stream); break;
                            case "html": snap.ExportDocument(stream, DocumentFormat.Html); break;
                            case "xlsx":
                            case "xls":
                                using (PrintingSystem printing = new PrintingSystem())
                                using (PrintableComponentLinkBase link = new PrintableComponentLinkBase())
                                {
                                    link.PrintingSystemBase = printing;
                                    link.Component = snap;
                                    // TextExportMode.Value writes cell values rather than
                                    // formatted text, and SingleFile writes the document as one
                                    // file.
                                    if (input.Format == "xlsx") link.ExportToXlsx(stream, new XlsxExportOptions(TextExportMode.Value, false, false) { ExportMode = XlsxExportMode.SingleFile });
                                    else link.ExportToXls(stream, new XlsExportOptions(TextExportMode.Value, false, false) { ExportMode = XlsExportMode.SingleFile });
                                }
                                break;
                            // An unknown format throws ArgumentException, so the caller sees this
                            // message.
                            default: throw new ArgumentException("Snap çıktı türü geçersiz.");
                        }
                    }
                }
                // Copies the bytes before the stream's using block ends.
                output = stream.ToArray();
            }
            // Caps the raw output at 60,000,000 bytes, which Base64 expands to 80,000,000
            // characters.
            if (output.Length > 60000000) throw new ArgumentException("Snap çıktısı çok büyük.");
            Console.Write(JsonConvert.SerializeObject(new { ok = true, content = Convert.ToBase64String(output) }));
            return 0;
        }
        catch (Exception exception)
        {
            // Only ArgumentException messages are passed on, and other failures get a generic
            // message; the exception type name is always included as a diagnostic.
            Console.Write(JsonConvert.SerializeObject(new
            {
                ok = false,
                error = exception is ArgumentException ? exception.Message : "Snap raporu oluşturulamadı.",
                diagnostic = exception.GetType().Name
            }));
            return 1;
        }
    }
}
