// Stand-in for DevExpress.XtraReports (XtraReport, bands, labels, tables, bindings, calculated fields,
// parameters, report charts and pivot grids; DevExpress is not served by any registry): the report
// model that Allevik's runtimes bind and export; ReportLayout reads and writes its XML layout and
// ReportPrinter prints it from the bound data.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI.PivotGrid;

namespace DevExpress.XtraReports.UI
{
    public sealed class ExpressionBinding
    {
        public ExpressionBinding(string propertyName, string expression) : this("BeforePrint", propertyName, expression) { }
        public ExpressionBinding(string eventName, string propertyName, string expression) { EventName = eventName; PropertyName = propertyName; Expression = expression; }
        public string EventName { get; set; }
        public string PropertyName { get; set; }
        public string Expression { get; set; }
    }

    public sealed class ExpressionBindingCollection : Collection<ExpressionBinding> { public void AddRange(ExpressionBinding[] items) { foreach (var item in items) Add(item); } }

    public sealed class XRBinding
    {
        public XRBinding(string propertyName, object dataSource, string dataMember) : this(propertyName, dataSource, dataMember, null) { }
        /// <summary>
        /// The dataSource argument is dropped, so a binding reads only from its report's data,
        /// while DevExpress's XRBinding keeps it as its DataSource.
        /// </summary>
        public XRBinding(string propertyName, object dataSource, string dataMember, string formatString) { PropertyName = propertyName; DataMember = dataMember ?? ""; FormatString = formatString; }
        public string PropertyName { get; set; }
        public string DataMember { get; set; }
        public string FormatString { get; set; }
    }

    public sealed class XRBindingCollection : Collection<XRBinding> { public void AddRange(XRBinding[] items) { foreach (var item in items) Add(item); } }

    public sealed class XRSummary { public string FormatString { get; set; } }

    public class XRControl : IDisposable
    {
        internal XElement Source;
        public XRControl() { Controls = new XRControlCollection(this); }
        public string Name { get; set; }
        public string Text { get; set; }
        public PointF LocationF { get; set; }
        public SizeF SizeF { get; set; }
        public bool Visible { get; set; } = true;
        public XRControl Parent { get; internal set; }
        public XRControlCollection Controls { get; }
        public ExpressionBindingCollection ExpressionBindings { get; } = new ExpressionBindingCollection();
        public XRBindingCollection DataBindings { get; } = new XRBindingCollection();
        public virtual void Dispose() { }
    }

    public sealed class XRControlCollection : Collection<XRControl>
    {
        private readonly XRControl owner;
        internal XRControlCollection(XRControl owner) { this.owner = owner; }
        protected override void InsertItem(int index, XRControl item) { item.Parent = owner; base.InsertItem(index, item); }
        public void AddRange(XRControl[] items) { foreach (var item in items) Add(item); }
    }

    public class XRLabel : XRControl
    {
        public string TextFormatString { get; set; }
        public XRSummary Summary { get; } = new XRSummary();
    }

    // A table's rows and a row's cells are its Controls; the cells share the table's width by Weight.
    public class XRTable : XRControl { public XRControlCollection Rows => Controls; }
    public class XRTableRow : XRControl { public XRControlCollection Cells => Controls; }
    public class XRTableCell : XRLabel { public double Weight { get; set; } = 1; }

    public abstract class Band : XRControl { public float HeightF { get; set; } }
    public class TopMarginBand : Band { }
    public class ReportHeaderBand : Band { }
    public class PageHeaderBand : Band { }
    /// <summary>
    /// With no GroupFields here, rows are never grouped, while DevExpress's GroupHeaderBand splits
    /// the detail rows by its GroupFields.
    /// </summary>
    public class GroupHeaderBand : Band { }
    public class DetailBand : Band { }
    public class GroupFooterBand : Band { }
    public class ReportFooterBand : Band { }
    public class PageFooterBand : Band { }
    public class BottomMarginBand : Band { }

    public sealed class BandCollection : Collection<Band>
    {
        private readonly XRControl owner;
        internal BandCollection(XRControl owner) { this.owner = owner; }
        protected override void InsertItem(int index, Band item) { item.Parent = owner; base.InsertItem(index, item); }
        public void AddRange(Band[] items) { foreach (var item in items) Add(item); }
    }

    public class XtraReportBase : Band
    {
        public XtraReportBase() { Bands = new BandCollection(this); }
        public BandCollection Bands { get; }
        public object DataSource { get; set; }
        public string DataMember { get; set; } = "";
    }

    public class DetailReportBand : XtraReportBase { }

    public sealed class CalculatedField
    {
        public string Name { get; set; }
        public string Expression { get; set; }
        public string DataMember { get; set; }
    }

    public sealed class CalculatedFieldCollection : Collection<CalculatedField> { public void AddRange(CalculatedField[] items) { foreach (var item in items) Add(item); } }

    public class XRChart : XRControl
    {
        public object DataSource { get; set; }
        public List<Series> Series { get; } = new List<Series>();
        public SeriesBase SeriesTemplate { get; } = new SeriesBase();
        public Diagram Diagram { get; set; } = new XYDiagram();
    }

    public class XRPivotGrid : XRControl
    {
        public object DataSource { get; set; }
        public List<XRPivotGridField> Fields { get; } = new List<XRPivotGridField>();
    }

    public class XtraReport : XtraReportBase
    {
        public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
        public ParameterCollection Parameters { get; } = new ParameterCollection();
        public bool RequestParameters { get; set; } = true;

        /// <summary>Every band and control below the report, depth first.</summary>
        public IEnumerable<T> AllControls<T>() where T : XRControl => Below(this).OfType<T>();

        private static IEnumerable<XRControl> Below(XRControl control)
        {
            IEnumerable<XRControl> children = control is XtraReportBase report ? report.Bands.Cast<XRControl>().Concat(report.Controls) : control.Controls;
            foreach (XRControl child in children) { yield return child; foreach (XRControl item in Below(child)) yield return item; }
        }

        /// <param name="throwOnError">Unused: an unreadable layout always throws.</param>
        public void LoadLayoutFromXml(Stream stream, bool throwOnError) => ReportLayout.Load(this, stream);
        public void SaveLayoutToXml(Stream stream) => ReportLayout.Save(this, stream);

        /// <summary>
        /// Every export writes the printed text rows, not the drawn page layout that DevExpress
        /// exports.
        /// </summary>
        public void ExportToPdf(Stream stream) => ReportPrinter.Print(this).WritePdf(stream);
        public void ExportToHtml(Stream stream) => ExportToHtml(stream, new HtmlExportOptions());
        public void ExportToHtml(Stream stream, HtmlExportOptions options) => ReportPrinter.Print(this).WriteHtml(stream, options);
        public void ExportToXlsx(Stream stream) => ReportPrinter.Print(this).WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xlsx, TextExportMode.Value);
        public void ExportToXls(Stream stream) => ReportPrinter.Print(this).WriteWorkbook(stream, DevExpress.Spreadsheet.DocumentFormat.Xls, TextExportMode.Value);
    }
}

namespace DevExpress.XtraReports.UI.PivotGrid
{
    public sealed class XRPivotGridField
    {
        public string FieldName { get; set; }
        public DevExpress.XtraPivotGrid.PivotArea Area { get; set; }
        public FormatInfo CellFormat { get; } = new FormatInfo();
        public FormatInfo ValueFormat { get; } = new FormatInfo();
        public FormatInfo GrandTotalCellFormat { get; } = new FormatInfo();
    }
}

namespace DevExpress.XtraPivotGrid
{
    public enum PivotArea { RowArea, ColumnArea, FilterArea, DataArea }
}

namespace DevExpress.XtraReports.Parameters
{
    /// <summary>
    /// There is no Type here, so Value keeps whatever was assigned, while DevExpress's Parameter
    /// converts its value to its Type.
    /// </summary>
    public sealed class Parameter
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public object Value { get; set; }
        public bool Visible { get; set; } = true;
    }

    public sealed class ParameterCollection : Collection<Parameter> { public void AddRange(Parameter[] items) { foreach (var item in items) Add(item); } }
}
