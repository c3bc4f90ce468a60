// Stand-in for DevExpress.Snap and the DevExpress.XtraRichEdit names it uses (SnapControl, Snap
// documents, SnList/SnText fields; DevExpress is not served by any registry): a document of text,
// fields and lists bound to named data sources, saved as XML ("Snap" format of the stand-in),
// printed through Fields.Update and exported to pdf or html, or through a printing link to xlsx/xls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Snap.Core.API;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit;

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat { Undefined, PlainText, Rtf, Html, OpenXml }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public sealed class DocumentPosition { internal DocumentPosition(int index) { ToInt = index; } public int ToInt { get; } }
    public sealed class DocumentRange { private readonly Func<int> end; internal DocumentRange(Func<int> end) { this.end = end; } public DocumentPosition End => new DocumentPosition(end()); }
}

namespace DevExpress.Snap.Core.API
{
    using DevExpress.XtraRichEdit.API.Native;

    public enum SnapDocumentFormat { Snap }

    public sealed class ConfigureDataConnectionEventArgs : EventArgs { internal ConfigureDataConnectionEventArgs(string name) { ConnectionName = name; } public string ConnectionName { get; } }
    public sealed class BeforeFillExcelDataSourceEventArgs : EventArgs { internal BeforeFillExcelDataSourceEventArgs(string name) { DataSourceName = name; } public string DataSourceName { get; } }

    internal abstract class SnapItem { }
    internal sealed class SnapTextItem : SnapItem { public string Text; }

    public sealed class SnapText
    {
        internal SnapText(string field) { Field = field; }
        internal readonly string Field;
        public string FormatString { get; set; }
        /// <summary>
        /// BeginUpdate and EndUpdate do nothing in this stub, so a change to FormatString takes
        /// effect at once. In DevExpress, changes made to a Snap field between these calls are
        /// applied when EndUpdate runs.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() { }
    }

    internal sealed class SnapFieldItem : SnapItem { public SnapText Field; }

    public sealed class SnapList
    {
        internal SnapList(string name) { Name = name; }
        internal readonly string Name;
        public string DataSourceName { get; set; } = "";
        public SnapDocument RowTemplate { get; } = new SnapDocument();
        public void BeginUpdate() { }
        public void EndUpdate() { }
    }

    internal sealed class SnapListItem : SnapItem { public SnapList List; }

    public sealed class FieldCollection
    {
        private readonly SnapDocument document;
        internal FieldCollection(SnapDocument document) { this.document = document; }
        /// <summary>Fills the fields from the control's data sources; exports show this result.</summary>
        public void Update() { document.Printed = document.Owner?.PrintDocument(); }
    }

    public sealed class SnapDocument
    {
        internal readonly List<SnapItem> Items = new List<SnapItem>();
        internal SnapControl Owner;
        internal XtraPrinting.PrintedDocument Printed;
        public SnapDocument() { Fields = new FieldCollection(this); Range = new DocumentRange(() => Items.Count); }

        public event EventHandler<ConfigureDataConnectionEventArgs> ConfigureDataConnection;
        public event EventHandler<BeforeFillExcelDataSourceEventArgs> BeforeFillExcelDataSource;
        public DocumentRange Range { get; }
        public FieldCollection Fields { get; }

        public void AppendText(string text) => Items.Add(new SnapTextItem { Text = text });

        public SnapList CreateSnList(DocumentPosition position, string name)
        {
            var list = new SnapList(name);
            Items.Insert(Math.Min(position.ToInt, Items.Count), new SnapListItem { List = list });
            return list;
        }

        public SnapText CreateSnText(DocumentPosition position, string fieldName)
        {
            var text = new SnapText(fieldName);
            Items.Insert(Math.Min(position.ToInt, Items.Count), new SnapFieldItem { Field = text });
            return text;
        }

        internal void OpenSource(string kind, string name)
        {
            if (kind == "Excel") BeforeFillExcelDataSource?.Invoke(this, new BeforeFillExcelDataSourceEventArgs(name));
            else ConfigureDataConnection?.Invoke(this, new ConfigureDataConnectionEventArgs(name));
        }

        internal XElement Save(string name) => new XElement(name, Items.Select(item =>
            item is SnapTextItem text ? new XElement("Text", text.Text)
            : item is SnapFieldItem field ? new XElement("SnText", new XAttribute("Field", field.Field.Field), field.Field.FormatString == null ? null : new XAttribute("FormatString", field.Field.FormatString))
            : (object)new XElement("SnList", new XAttribute("Name", ((SnapListItem)item).List.Name), new XAttribute("DataSource", ((SnapListItem)item).List.DataSourceName ?? ""),
                ((SnapListItem)item).List.RowTemplate.Save("RowTemplate"))));

        internal void Load(XElement element)
        {
            Items.Clear();
            foreach (XElement item in element.Elements())
            {
                if (item.Name == "Text") AppendText(item.Value);
                else if (item.Name == "SnText") CreateSnText(Range.End, (string)item.Attribute("Field")).FormatString = (string)item.Attribute("FormatString");
                else if (item.Name == "SnList")
                {
                    SnapList list = CreateSnList(Range.End, (string)item.Attribute("Name"));
                    list.DataSourceName = (string)item.Attribute("DataSource") ?? "";
                    list.RowTemplate.Load(item.Element("RowTemplate") ?? new XElement("RowTemplate"));
                }
            }
        }
    }
}

namespace DevExpress.Snap
{
    using DevExpress.Snap.Core.API;

    public sealed class DataSourceInfoCollection
    {
        internal readonly Dictionary<string, object> Sources = new Dictionary<string, object>();
        public void Add(string name, object dataSource) => Sources[name ?? ""] = dataSource;
        public void Clear() => Sources.Clear();
    }

    public sealed class SnapControl : IDisposable, IPrintedSource
    {
        public SnapControl() { Document = new SnapDocument { Owner = this }; }
        public SnapDocument Document { get; }
        public DataSourceInfoCollection DataSources { get; } = new DataSourceInfoCollection();

        public void SaveDocument(Stream stream, SnapDocumentFormat format)
        {
            XElement root = Document.Save("SnapDocument");
            root.SetAttributeValue("Version", "1");
            new XDocument(root).Save(stream);
        }

        /// <summary>Loads a design; each data source saved in it (SQL connection or Excel file) is
        /// announced through ConfigureDataConnection or BeforeFillExcelDataSource.</summary>
        public void LoadDocument(Stream stream, SnapDocumentFormat format)
        {
            XElement root;
            try { root = XDocument.Load(stream).Root; }
            catch (System.Xml.XmlException error) { throw new InvalidDataException("The stream is not a Snap document.", error); }
            if (root?.Name != "SnapDocument") throw new InvalidDataException("The stream is not a Snap document.");
            DataSources.Clear();
            foreach (XElement source in root.Elements("DataSource")) Document.OpenSource((string)source.Attribute("Kind"), (string)source.Attribute("Name"));
            Document.Load(root);
            Document.Printed = null;
        }

        public void ExportToPdf(Stream stream) => Result().WritePdf(stream);

        public void ExportDocument(Stream stream, DocumentFormat format)
        {
            // Only Html is accepted here. DevExpress rich edit documents can also be written as
            // Rtf, OpenXml or plain text.
            if (format != DocumentFormat.Html) throw new NotSupportedException("The stand-in exports Snap documents as pdf or html.");
            Result().WriteHtml(stream, new HtmlExportOptions());
        }

        PrintedDocument IPrintedSource.Print() => Result();

        /// <summary>The document as Fields.Update last filled it; fields never updated print empty.</summary>
        private PrintedDocument Result() => Document.Printed ?? Print(false);

        internal PrintedDocument PrintDocument() => Print(true);

        private PrintedDocument Print(bool filled)
        {
            var document = new PrintedDocument { Title = "Snap" };
            DataTable Table(string name) => DataSources.Sources.TryGetValue(name ?? "", out object source) || DataSources.Sources.TryGetValue("", out source)
                ? source as DataTable ?? (source as DataSet)?.Tables.Cast<DataTable>().FirstOrDefault() : null;
            PrintedRow line = null; var listed = new HashSet<PrintedRow>();
            void Piece(PrintedCell cell) { if (line == null) { line = new PrintedRow(); document.Rows.Add(line); } line.Cells.Add(cell); }
            void Text(string text)
            {
                string[] parts = text.Replace("\r\n", "\n").Split('\n');
                for (int i = 0; i < parts.Length; i++) { if (i > 0) line = null; if (parts[i].Length > 0) Piece(new PrintedCell { Text = parts[i], Value = parts[i], Field = false }); }
            }
            PrintedCell Field(SnapText field, DataRow row)
            {
                object value = filled && row != null && row.Table.Columns.Contains(field.Field) && !(row[field.Field] is DBNull) ? row[field.Field] : null;
                string text = value == null ? "" : string.IsNullOrEmpty(field.FormatString) ? Convert.ToString(value, CultureInfo.CurrentCulture) : string.Format(CultureInfo.CurrentCulture, field.FormatString, value);
                return new PrintedCell { Text = text, Value = value };
            }
            foreach (SnapItem item in Document.Items)
            {
                if (item is SnapTextItem text) Text(text.Text);
                else if (item is SnapFieldItem field) Piece(Field(field.Field, Table("")?.Rows.Cast<DataRow>().FirstOrDefault()));
                else if (item is SnapListItem list)
                {
                    line = null;
                    foreach (DataRow row in filled ? Table(list.List.DataSourceName)?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>() : Enumerable.Empty<DataRow>())
                    {
                        foreach (SnapItem part in list.List.RowTemplate.Items)
                            if (part is SnapTextItem separator) Piece(new PrintedCell { Text = separator.Text, Value = separator.Text, Field = false });
                            else if (part is SnapFieldItem cell) Piece(Field(cell.Field, row));
                        if (line != null) listed.Add(line);
                        line = null;
                    }
                }
            }
            // A paragraph that mixes text and fields is one text in every format; list rows keep a column per field.
            foreach (PrintedRow row in document.Rows.Where(r => !listed.Contains(r) && r.Cells.Any(c => !c.Field))) row.Cells.ForEach(c => c.Field = false);
            return document;
        }

        /// <summary>
        /// Does nothing in this stub. The DevExpress control releases its resources on Dispose.
        /// </summary>
        public void Dispose() { }
    }
}
