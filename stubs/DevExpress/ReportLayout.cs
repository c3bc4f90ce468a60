// Stand-in for DevExpress.XtraReports' XML layout serializer (DevExpress is not served by any
// registry): reads and writes the XtraReportsLayoutSerializer form — Bands, Controls (and table
// Rows/Cells), ExpressionBindings, DataBindings, CalculatedFields and Parameters as Item1..ItemN
// elements. Controls of types the stand-in lacks load as plain containers and keep their attributes.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI.PivotGrid;

namespace DevExpress.XtraReports.UI
{
    internal static class ReportLayout
    {
        private const string Root = "XtraReportsLayoutSerializer";

        /// <summary>
        /// Loaded bands, calculated fields and parameters are appended to whatever the report
        /// already holds, while DevExpress's LoadLayoutFromXml replaces the report's contents with
        /// those of the layout.
        /// </summary>
        internal static void Load(XtraReport report, Stream stream)
        {
            XElement root = XDocument.Load(stream).Root;
            if (root == null || root.Name.LocalName != Root) throw new ArgumentException("The stream is not a report layout.");
            Read(report, root);
            foreach (XElement item in Items(root, "CalculatedFields"))
                report.CalculatedFields.Add(new CalculatedField { Name = (string)item.Attribute("Name"), Expression = (string)item.Attribute("Expression"), DataMember = (string)item.Attribute("DataMember") });
            // ValueInfo is kept as a string whatever the parameter is meant to hold, while
            // DevExpress converts it to the parameter's Type on load.
            foreach (XElement item in Items(root, "Parameters"))
                report.Parameters.Add(new Parameter { Name = (string)item.Attribute("Name"), Description = (string)item.Attribute("Description"), Value = (string)item.Attribute("ValueInfo"), Visible = (string)item.Attribute("Visible") != "false" });
        }

        private static XElement[] Items(XElement element, string name) => element.Element(name)?.Elements().ToArray() ?? new XElement[0];

        private static void Read(XRControl control, XElement element)
        {
            control.Source = element;
            control.Name = (string)element.Attribute("Name");
            control.Text = (string)element.Attribute("Text");
            if ((string)element.Attribute("Visible") == "false") control.Visible = false;
            float[] location = Floats(element, "LocationFloat") ?? Floats(element, "LocationF"), size = Floats(element, "SizeF");
            if (location != null) control.LocationF = new PointF(location[0], location[1]);
            if (size != null) control.SizeF = new SizeF(size[0], size[1]);
            if (control is Band band && element.Attribute("HeightF") != null) band.HeightF = float.Parse((string)element.Attribute("HeightF"), CultureInfo.InvariantCulture);
            if (control is XRLabel label) label.TextFormatString = (string)element.Attribute("TextFormatString");
            if (control is XRTableCell cell && element.Attribute("Weight") != null) cell.Weight = double.Parse((string)element.Attribute("Weight"), CultureInfo.InvariantCulture);
            if (control is XtraReportBase report)
            {
                report.DataMember = (string)element.Attribute("DataMember") ?? "";
                foreach (XElement item in Items(element, "Bands")) report.Bands.Add((Band)Create(item, typeof(Band)));
            }
            // Child controls, table rows and cells all go into the one Controls collection, which
            // is why Write picks the element name back from the control's type.
            foreach (XElement item in Items(element, "Controls").Concat(Items(element, "Rows")).Concat(Items(element, "Cells"))) control.Controls.Add(Create(item, typeof(XRControl)));
            foreach (XElement item in Items(element, "ExpressionBindings"))
                control.ExpressionBindings.Add(new ExpressionBinding((string)item.Attribute("EventName") ?? "BeforePrint", (string)item.Attribute("PropertyName"), (string)item.Attribute("Expression")));
            foreach (XElement item in Items(element, "DataBindings"))
                control.DataBindings.Add(new XRBinding((string)item.Attribute("PropertyName"), null, (string)item.Attribute("DataMember"), (string)item.Attribute("FormatString")));
            if (control is XRPivotGrid pivot)
                foreach (XElement item in Items(element, "Fields")) pivot.Fields.Add(new XRPivotGridField { FieldName = (string)item.Attribute("FieldName") });
        }

        private static float[] Floats(XElement element, string name)
        {
            string value = (string)element.Attribute(name);
            return value?.Split(',').Select(v => float.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
        }

        private static XRControl Create(XElement element, Type required)
        {
            string type = ((string)element.Attribute("ControlType") ?? "").Split(',')[0].Trim();
            type = type.Substring(type.LastIndexOf('.') + 1);
            Type found = typeof(XtraReport).Assembly.GetType("DevExpress.XtraReports.UI." + type);
            XRControl control = found != null && required.IsAssignableFrom(found) && !found.IsAbstract && typeof(XtraReport) != found
                ? (XRControl)Activator.CreateInstance(found) : required == typeof(Band) ? new DetailReportBand() : new XRControl();
            Read(control, element);
            return control;
        }

        internal static void Save(XtraReport report, Stream stream)
        {
            XElement root = Write(report, Root);
            // A fixed serializer version is written here, while DevExpress writes the version of
            // its own serializer.
            root.SetAttributeValue("SerializerVersion", "1.0");
            if (report.Parameters.Count > 0)
                root.Add(new XElement("Parameters", report.Parameters.Select((p, i) => new XElement("Item" + (i + 1), new XAttribute("Name", p.Name ?? ""),
                    p.Description == null ? null : new XAttribute("Description", p.Description), p.Value == null ? null : new XAttribute("ValueInfo", Convert.ToString(p.Value, CultureInfo.InvariantCulture)),
                    p.Visible ? null : new XAttribute("Visible", "false")))));
            if (report.CalculatedFields.Count > 0)
                root.Add(new XElement("CalculatedFields", report.CalculatedFields.Select((f, i) => new XElement("Item" + (i + 1), new XAttribute("Name", f.Name ?? ""),
                    new XAttribute("Expression", f.Expression ?? ""), f.DataMember == null ? null : new XAttribute("DataMember", f.DataMember)))));
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
        }

        private static string Pair(float a, float b) => a.ToString(CultureInfo.InvariantCulture) + "," + b.ToString(CultureInfo.InvariantCulture);

        private static XElement Write(XRControl control, string name)
        {
            string type = control is XtraReport ? "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports" : control.GetType() == typeof(XRControl) && control.Source != null ? (string)control.Source.Attribute("ControlType") : control.GetType().Name;
            var element = new XElement(name, new XAttribute("ControlType", type ?? "XRControl"));
            void Set(string attribute, object value) { if (value != null) element.SetAttributeValue(attribute, value); }
            Set("Name", control.Name); Set("Text", control.Text);
            if (!control.Visible) Set("Visible", "false");
            if (control.LocationF != PointF.Empty) Set("LocationFloat", Pair(control.LocationF.X, control.LocationF.Y));
            if (control.SizeF != SizeF.Empty) Set("SizeF", Pair(control.SizeF.Width, control.SizeF.Height));
            if (control is Band band && band.HeightF != 0) Set("HeightF", band.HeightF.ToString(CultureInfo.InvariantCulture));
            if (control is XRLabel label) Set("TextFormatString", label.TextFormatString);
            if (control is XRTableCell cell) Set("Weight", cell.Weight.ToString(CultureInfo.InvariantCulture));
            if (control is XtraReportBase report && !string.IsNullOrEmpty(report.DataMember)) Set("DataMember", report.DataMember);
            // Attributes the stand-in does not model are carried over as loaded.
            if (control.Source != null)
                foreach (XAttribute attribute in control.Source.Attributes().Where(a => element.Attribute(a.Name) == null && !IsModelled(a.Name.LocalName))) element.SetAttributeValue(attribute.Name, attribute.Value);
            if (control is XtraReportBase withBands && withBands.Bands.Count > 0) element.Add(new XElement("Bands", withBands.Bands.Select((b, i) => Write(b, "Item" + (i + 1)))));
            if (control.Controls.Count > 0) element.Add(new XElement(control is XRTable ? "Rows" : control is XRTableRow ? "Cells" : "Controls", control.Controls.Select((c, i) => Write(c, "Item" + (i + 1)))));
            if (control.ExpressionBindings.Count > 0)
                element.Add(new XElement("ExpressionBindings", control.ExpressionBindings.Select((b, i) => new XElement("Item" + (i + 1),
                    new XAttribute("EventName", b.EventName ?? "BeforePrint"), new XAttribute("PropertyName", b.PropertyName ?? ""), new XAttribute("Expression", b.Expression ?? "")))));
            if (control.DataBindings.Count > 0)
                element.Add(new XElement("DataBindings", control.DataBindings.Select((b, i) => new XElement("Item" + (i + 1),
                    new XAttribute("PropertyName", b.PropertyName ?? ""), new XAttribute("DataMember", b.DataMember ?? ""), b.FormatString == null ? null : new XAttribute("FormatString", b.FormatString)))));
            if (control is XRPivotGrid pivot && pivot.Fields.Count > 0)
                element.Add(new XElement("Fields", pivot.Fields.Select((f, i) => new XElement("Item" + (i + 1), new XAttribute("FieldName", f.FieldName ?? "")))));
            return element;
        }

        private static bool IsModelled(string name) => name == "ControlType" || name == "Name" || name == "Text" || name == "Visible" || name == "LocationFloat" || name == "LocationF"
            || name == "SizeF" || name == "HeightF" || name == "TextFormatString" || name == "DataMember";
    }
}
