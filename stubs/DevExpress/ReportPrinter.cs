// Stand-in for DevExpress.XtraReports' document creation (DevExpress is not served by any
// registry): prints a report's bands from its data source into rows of text cells — report and
// page headers once, the detail band once per row of the data member (detail report bands per row
// of theirs, under each master row their relation matches), table cells side by side by weight,
// footers once — evaluating Text and Visible expression bindings, data bindings and
// format strings in the current culture.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DevExpress.DataAccess.Json;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Expressions;

namespace DevExpress.XtraReports.UI
{
    internal static class ReportPrinter
    {
        private static readonly Type[] Order = { typeof(TopMarginBand), typeof(ReportHeaderBand), typeof(PageHeaderBand), typeof(GroupHeaderBand), typeof(DetailBand),
            typeof(DetailReportBand), typeof(GroupFooterBand), typeof(ReportFooterBand), typeof(PageFooterBand), typeof(BottomMarginBand) };

        /// <summary>
        /// Bands print as one flow of text rows with no page breaks or page sizes, while DevExpress
        /// lays out and renders real pages.
        /// </summary>
        internal static PrintedDocument Print(XtraReport report)
        {
            var document = new PrintedDocument { Title = string.IsNullOrEmpty(report.Name) ? "Report" : report.Name };
            PrintBands(report, report, document, report.DataSource, Rows(report.DataSource, report.DataMember));
            return document;
        }

        private static int Rank(Band band) { int i = Array.FindIndex(Order, t => t.IsInstanceOfType(band)); return i < 0 ? Order.Length : i; }

        private static DataSet Set(object source) => source as DataSet ?? (source as JsonDataSource)?.Data ?? (source as DataTable)?.DataSet;

        private static List<DataRow> Rows(object source, string member)
        {
            if (source is DataTable table) return table.Rows.Cast<DataRow>().ToList();
            DataSet set = Set(source);
            if (set == null || set.Tables.Count == 0) return null;
            string name = string.IsNullOrEmpty(member) ? set.Tables[0].TableName : member.Split('.')[0];
            if (!set.Tables.Contains(name)) return null;
            // A member "Master.Relation" walks to the related rows of every master row.
            var rows = set.Tables[name].Rows.Cast<DataRow>().ToList();
            foreach (string relation in (member ?? "").Split('.').Skip(1))
                rows = set.Relations.Contains(relation) ? rows.SelectMany(r => r.GetChildRows(relation)).ToList() : rows;
            return rows;
        }

        private static void PrintBands(XtraReport report, XtraReportBase owner, PrintedDocument document, object source, List<DataRow> rows)
        {
            // A detail report band whose member is "<owner's member>.Relation" prints under each row
            // of the owner's detail band, with that row's child rows; any other prints once.
            string Relation(DetailReportBand detail)
            {
                string relation = owner.DataMember != "" && detail.DataMember.StartsWith(owner.DataMember + ".", StringComparison.Ordinal) ? detail.DataMember.Substring(owner.DataMember.Length + 1) : "";
                return rows != null && owner.Bands.OfType<DetailBand>().Any() && Set(detail.DataSource ?? source)?.Relations.Contains(relation) == true ? relation : null;
            }
            var related = owner.Bands.OfType<DetailReportBand>().Where(d => d.Visible).Select(d => (Band: d, Relation: Relation(d))).Where(d => d.Relation != null).ToList();
            foreach (Band band in owner.Bands.OrderBy(Rank))
            {
                if (band is DetailReportBand detail)
                {
                    if (detail.Visible && !related.Any(r => r.Band == detail)) PrintBands(report, detail, document, detail.DataSource ?? source, Rows(detail.DataSource ?? source, detail.DataMember));
                }
                else if (band is DetailBand)
                {
                    if (rows == null) PrintBand(report, band, document, source, null);
                    else foreach (DataRow row in rows)
                    {
                        PrintBand(report, band, document, source, row);
                        foreach (var (child, relation) in related) PrintBands(report, child, document, child.DataSource ?? source, row.GetChildRows(relation).ToList());
                    }
                }
                else PrintBand(report, band, document, source, rows?.FirstOrDefault());
            }
        }

        private static void PrintBand(XtraReport report, Band band, PrintedDocument document, object source, DataRow row)
        {
            Func<string, object> field = name => Field(report, source, row, name);
            if (!Visible(band, field)) return;
            var printed = new PrintedRow { Bold = band is ReportHeaderBand || band is PageHeaderBand || band is GroupHeaderBand };
            Leaves(band, 0, printed, field);
            if (printed.Cells.Count > 0) document.Rows.Add(printed);
        }

        private static void Leaves(XRControl control, float left, PrintedRow printed, Func<string, object> field)
        {
            foreach (XRControl child in control.Controls)
            {
                if (!Visible(child, field)) continue;
                float x = left + (child is XRTableCell cell && control is XRTableRow row ? Offset(row, cell) : child.LocationF.X);
                if (child.Controls.Count > 0) { Leaves(child, x, printed, field); continue; }
                // Charts and pivot grids give no cells here, while DevExpress renders them into
                // the document.
                if (child is XRChart || child is XRPivotGrid) continue;
                object value = Value(child, field, out string format);
                if (value == null && string.IsNullOrEmpty(child.Text) && child.ExpressionBindings.Count == 0 && child.DataBindings.Count == 0) continue;
                string text = value == null ? (child.ExpressionBindings.Any(b => b.PropertyName == "Text") || child.DataBindings.Any(b => b.PropertyName == "Text") ? "" : child.Text ?? "")
                    : string.IsNullOrEmpty(format) ? Convert.ToString(value, CultureInfo.CurrentCulture) : string.Format(CultureInfo.CurrentCulture, format.Contains("{") ? format : "{0:" + format + "}", value);
                printed.Cells.Add(new PrintedCell { Text = text, Value = value ?? text, X = x });
            }
        }

        private static float Offset(XRTableRow row, XRTableCell cell)
        {
            var cells = row.Cells.OfType<XRTableCell>().ToList();
            double total = cells.Sum(c => c.Weight);
            return total <= 0 ? 0 : (float)((row.Parent?.SizeF.Width ?? 0) * cells.TakeWhile(c => c != cell).Sum(c => c.Weight) / total);
        }

        private static object Value(XRControl control, Func<string, object> field, out string format)
        {
            format = (control as XRLabel)?.TextFormatString;
            ExpressionBinding expression = control.ExpressionBindings.FirstOrDefault(b => b.PropertyName == "Text");
            if (expression != null) return ExpressionEvaluator.Evaluate(expression.Expression, field);
            XRBinding binding = control.DataBindings.FirstOrDefault(b => b.PropertyName == "Text");
            if (binding == null) return null;
            if (!string.IsNullOrEmpty(binding.FormatString)) format = binding.FormatString;
            return field(binding.DataMember);
        }

        private static bool Visible(XRControl control, Func<string, object> field)
        {
            if (!control.Visible) return false;
            ExpressionBinding visible = control.ExpressionBindings.FirstOrDefault(b => b.PropertyName == "Visible");
            return visible == null || !(ExpressionEvaluator.Evaluate(visible.Expression, field) is bool shown) || shown;
        }

        private static object Field(XtraReport report, object source, DataRow row, string name)
        {
            object Clean(object value) => value is DBNull ? null : value;
            if (name.StartsWith("Parameters.", StringComparison.Ordinal))
                return report.Parameters.FirstOrDefault(p => p.Name == name.Substring(11))?.Value;
            if (row != null)
            {
                string column = name.StartsWith(row.Table.TableName + ".", StringComparison.Ordinal) ? name.Substring(row.Table.TableName.Length + 1) : name;
                // A detail row reads "Master.Relation.Column" as its own column.
                int cut = column.LastIndexOf('.');
                if (cut > 0 && row.Table.ParentRelations.Contains(column.Substring(0, cut).Split('.').Last())) column = column.Substring(cut + 1);
                if (row.Table.Columns.Contains(column)) return Clean(row[column]);
            }
            CalculatedField calculated = report.CalculatedFields.FirstOrDefault(f => f.Name == name || (f.DataMember + "." + f.Name) == name);
            if (calculated != null) return ExpressionEvaluator.Evaluate(calculated.Expression, inner => inner == name ? null : Field(report, source, row, inner));
            // A field of another table of the set reads that table's first row.
            DataSet set = Set(source);
            int dot = name.LastIndexOf('.');
            if (set != null && dot > 0)
            {
                string table = name.Substring(0, dot).Split('.')[0], column = name.Substring(dot + 1);
                if (set.Tables.Contains(table) && set.Tables[table].Columns.Contains(column) && set.Tables[table].Rows.Count > 0) return Clean(set.Tables[table].Rows[0][column]);
            }
            return null;
        }
    }
}
