/*
 * Turns a snapshot of report tables and rows into data for DevExpress reports. Data builds a typed
 * DataSet from the snapshot. Bind attaches that DataSet to the report, its detail report bands,
 * pivot grids and charts. BindDesigner instead attaches a JSON data source whose schema comes from
 * the same DataSet. Both first rewrite certain stored expressions into plain column references,
 * then apply RiskDetail and Formats. Create loads a layout XML and binds it, and Template saves
 * the layout of a report class loaded from an executable on disk.
 */
using Newtonsoft.Json;
using DevExpress.DataAccess.Json;
using DevExpress.XtraCharts;
using DevExpress.XtraPivotGrid;
using DevExpress.XtraReports.Expressions;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UI.PivotGrid;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Allevik.ReportRuntime
{
    public static class ReportSnapshotRenderer
    {
        /// <summary>
        /// Runs only for the LotReport / TabloLotYazdirma pair. Expressions are compared with all
        /// whitespace removed, so spacing in the stored layout does not matter. SAÇTİPİ is pointed
        /// at the [SacTipi] column, and a LOTNO field with the matching expression is removed
        /// outright.
        /// </summary>
        private static void LotFields(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "LotReport" || snapshot.DataMember != "TabloLotYazdirma") return;

            // ToArray takes a copy first, so removing a field inside the loop does not change the
            // sequence being enumerated.
            foreach (CalculatedField field in report.CalculatedFields.Cast<CalculatedField>().ToArray())
            {
                // A null expression becomes empty, so it matches neither pattern.
                string expression = Regex.Replace(field.Expression ?? "", "\\s+", "");
                if (string.Equals(field.Name, "SAÇTİPİ", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(expression, "AllevikErpSqlOkuStr('selectSacTipifromTBL_DEPO_LOTURUNYERIwhereID='+[ID])", StringComparison.OrdinalIgnoreCase))
                {
                    field.Expression = "[SacTipi]";
                }
                if (string.Equals(field.Name, "LOTNO", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(expression, "AllevikErpSqlOkuStr('selectLOTNOfromTBL_DEPO_LOTURUNYERIwhereID='+[ID])", StringComparison.OrdinalIgnoreCase))
                {
                    report.CalculatedFields.Remove(field);
                }
            }
        }

        /// <summary>
        /// For RiskOnayFormu, only the first DetailBand is changed, and nothing happens if there is
        /// none. The new rule hides a row when Tutar is zero or negative: Tutar = 0 gives Visible
        /// false, while Tutar = 12.5 gives true.
        /// </summary>
        private static void RiskDetail(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "RiskOnayFormu") return;
            DetailBand detail = report.Bands.OfType<DetailBand>().FirstOrDefault();
            if (detail != null)
            {
                // Clear removes every expression binding on the band, not only Visible, so any
                // other rule on it is dropped too.
                detail.ExpressionBindings.Clear();
                detail.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "Iif([Tutar] <= 0, False, True)"));
            }
        }

        /// <summary>
        /// The JSON schema is derived from the typed DataSet, so property types match what Bind
        /// would use, while the rows come from DesignerJson. Unlike Bind, detail report bands are
        /// not given a data source here.
        /// </summary>
        public static void BindDesigner(XtraReport report, Snapshot snapshot)
        {
            LotFields(report, snapshot);
            InvoiceFields(report, snapshot);
            var root = new JsonSchemaNode("root", true, JsonNodeType.Object);
            // The DataSet is needed only for the schema and for Formats, so it is disposed once
            // both are done.
            using (DataSet data = Data(snapshot))
            {
                foreach (DataTable table in data.Tables)
                {
                    var node = new JsonSchemaNode(table.TableName, true, JsonNodeType.Array);
                    foreach (DataColumn column in table.Columns) node.Nodes.Add(new JsonSchemaNode(column.ColumnName, true, JsonNodeType.Property, column.DataType));
                    // For WarehousePackages, each PaketlemeListesi item gets a nested
                    // PaketListesiDetay array with PaketlemeDetaylari's columns. This matches the
                    // nesting DesignerJson writes and the relation name Data creates. The
                    // PaketlemeDetaylari table must exist, or reading its Columns fails.
                    if (snapshot.DataSetName == "WarehousePackages" && table.TableName == "PaketlemeListesi")
                    {
                        var child = new JsonSchemaNode("PaketListesiDetay", true, JsonNodeType.Array);
                        foreach (DataColumn column in data.Tables["PaketlemeDetaylari"].Columns) child.Nodes.Add(new JsonSchemaNode(column.ColumnName, true, JsonNodeType.Property, column.DataType));
                        node.Nodes.Add(child);
                    }
                    root.Nodes.Add(node);
                }
                Formats(report, data);
            }
            var source = new JsonDataSource
            {
                Name = snapshot.DataSetName,
                JsonSource = new CustomJsonSource(DesignerJson(snapshot)),
                Schema = root
            };
            // Fill loads the JSON into the source before the report and controls are pointed at
            // it.
            source.Fill();
            report.DataSource = source;
            report.DataMember = snapshot.DataMember;
            foreach (XRPivotGrid pivot in report.AllControls<XRPivotGrid>()) pivot.DataSource = source;
            foreach (XRChart chart in report.AllControls<XRChart>()) chart.DataSource = source;
            RiskDetail(report, snapshot);
        }

        /// <summary>
        /// Produces one JSON object keyed by table name, each holding that table's rows. For
        /// WarehousePackages, each PaketlemeListesi row is copied and given a PaketListesiDetay
        /// list of detail rows whose PaketId equals the row's Id, compared as strings. For example,
        /// a package with Id 7 gets every detail whose PaketId is 7.
        /// </summary>
        private static string DesignerJson(Snapshot snapshot)
        {
            // ToDictionary throws on duplicate table names, and the Single calls below throw
            // unless exactly one table has that name.
            var data = snapshot.Tables.ToDictionary(t => t.Name, t => (object)t.Rows);
            if (snapshot.DataSetName == "WarehousePackages")
            {
                data["PaketlemeListesi"] = snapshot.Tables.Single(t => t.Name == "PaketlemeListesi").Rows.Select(row =>
                {
                    var child = row.ToDictionary(p => p.Key, p => (object)p.Value);
                    child["PaketListesiDetay"] = snapshot.Tables.Single(t => t.Name == "PaketlemeDetaylari").Rows
                        .Where(d => d["PaketId"].ToString() == row["Id"].ToString()).ToArray();
                    return child;
                }).ToArray();
            }
            return JsonConvert.SerializeObject(data);
        }

        public static DataSet Data(Snapshot snapshot)
        {
            // The tr-TR locale governs culture-sensitive string comparison and sorting inside the
            // DataSet.
            var data = new DataSet(snapshot.DataSetName) { Locale = CultureInfo.GetCultureInfo("tr-TR") };
            foreach (Table tableSnapshot in snapshot.Tables)
            {
                var table = new DataTable(tableSnapshot.Name);
                foreach (var column in tableSnapshot.Columns)
                {
                    Type type;
                    // Type names map to CLR types, for example "short" to int and "date" to
                    // DateTime. Any other name throws before any row is read.
                    switch (column.Type)
                    {
                        case "decimal": type = typeof(decimal); break;
                        case "double": type = typeof(double); break;
                        case "float": type = typeof(float); break;
                        case "int": case "short": type = typeof(int); break;
                        case "long": type = typeof(long); break;
                        case "dateTime": case "date": type = typeof(DateTime); break;
                        case "boolean": type = typeof(bool); break;
                        case "string": type = typeof(string); break;
                        case "base64Binary": type = typeof(byte[]); break;
                        default: throw new ArgumentException("Unsupported ERP column type.");
                    }
                    table.Columns.Add(column.Name, type);
                }
                foreach (var source in tableSnapshot.Rows)
                {
                    var row = table.NewRow();
                    foreach (var item in source)
                    {
                        // A key that is not a column throws, and a column absent from a row keeps
                        // its default value.
                        if (!table.Columns.Contains(item.Key)) throw new ArgumentException("Unknown ERP report field.");
                        // A missing value or JSON null becomes DBNull; any other token is
                        // converted to the column's type, which throws if the conversion fails.
                        row[item.Key] = item.Value == null || item.Value.Type == Newtonsoft.Json.Linq.JTokenType.Null ? DBNull.Value : item.Value.ToObject(table.Columns[item.Key].DataType);
                    }
                    table.Rows.Add(row);
                }
                data.Tables.Add(table);
            }
            // Relations are added only when both tables exist. Relations.Add also creates
            // constraints, so duplicate parent keys or child keys with no parent make it throw.
            if (snapshot.DataSetName == "WarehousePackages" && data.Tables.Contains("PaketlemeListesi") && data.Tables.Contains("PaketlemeDetaylari"))
            {
                data.Relations.Add("PaketListesiDetay", data.Tables["PaketlemeListesi"].Columns["Id"], data.Tables["PaketlemeDetaylari"].Columns["PaketId"]);
            }
            if (snapshot.DataSetName == "OnlineReconciliation" && data.Tables.Contains("CariMutabakat") && data.Tables.Contains("CariMutabakatDoviz"))
            {
                data.Relations.Add("CariMutabakatDoviz", data.Tables["CariMutabakat"].Columns["CariKodu"], data.Tables["CariMutabakatDoviz"].Columns["CariKodu"]);
            }
            return data;
        }

        /// <summary>
        /// Order matters: expression rewrites run before binding, and Formats runs last. Detail
        /// report bands with no DataMember inherit the report's DataMember. The DataSet is not
        /// disposed here because the report keeps using it.
        /// </summary>
        public static void Bind(XtraReport report, Snapshot snapshot)
        {
            LotFields(report, snapshot);
            InvoiceFields(report, snapshot);
            var data = Data(snapshot);
            report.DataSource = data;
            report.DataMember = snapshot.DataMember;
            foreach (var detail in report.Bands.OfType<DetailReportBand>())
            {
                detail.DataSource = data;
                if (string.IsNullOrEmpty(detail.DataMember)) detail.DataMember = snapshot.DataMember;
            }
            foreach (XRPivotGrid pivot in report.AllControls<XRPivotGrid>()) pivot.DataSource = data;
            foreach (XRChart chart in report.AllControls<XRChart>()) chart.DataSource = data;
            RiskDetail(report, snapshot);
            Formats(report, data);
        }

        /// <summary>
        /// For DataSetReport / DataTableFaturaDetay, a whitespace-insensitive match of the budget
        /// lookup expression becomes [ButceId]. This applies to calculated fields and to every
        /// control's expression bindings. Other expressions, including null, are returned
        /// unchanged.
        /// </summary>
        private static void InvoiceFields(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "DataSetReport" || snapshot.DataMember != "DataTableFaturaDetay") return;

            Func<string, string> Budget = expression =>
            {
                string normalized = Regex.Replace(expression ?? "", "\\s+", "");
                if (!string.Equals(normalized, "AllevikErpSqlOkuStr('selectButceIdfromBelgeDetaylariwhereId='+[Id])", StringComparison.OrdinalIgnoreCase)) return expression;
                Table invoice = snapshot.Tables.Single(t => t.Name == "DataTableFaturaDetay");
                // The ButceId column is checked only when a matching expression is found, so
                // snapshots without it still bind when no expression needs it.
                if (!invoice.Columns.Any(c => c.Name == "ButceId")) throw new ArgumentException("Fatura dizaynının bütçe alanı rapor verisinde bulunamadı. Uygulama ve rapor motorunu birlikte güncelleyin.");
                return "[ButceId]";
            };

            foreach (CalculatedField field in report.CalculatedFields) field.Expression = Budget(field.Expression);
            foreach (XRControl control in report.AllControls<XRControl>())
                foreach (ExpressionBinding binding in control.ExpressionBindings)
                    binding.Expression = Budget(binding.Expression);
        }

        /// <summary>
        /// Sets every chart's series template, series and XY value-axis labels to two decimals.
        /// Then sets the same two-decimal format on pivot fields and labels bound to decimal or
        /// double columns.
        /// </summary>
        private static void Formats(XtraReport report, DataSet data)
        {
            foreach (XRChart chart in report.AllControls<XRChart>())
            {
                chart.SeriesTemplate.Label.TextPattern = "{V:N2}";
                foreach (Series series in chart.Series) series.Label.TextPattern = "{V:N2}";
                if (chart.Diagram is XYDiagram diagram) diagram.AxisY.Label.TextPattern = "{V:N2}";
            }
            // The aliases are applied first, so the numeric check below reads the rewritten
            // expressions.
            InvoiceHeaderAliases(report, data);
            // Columns are matched by name only, across all tables. A name that is decimal in one
            // table also counts for a same-named column elsewhere.
            var numbers = new HashSet<string>(data.Tables.Cast<DataTable>().SelectMany(t => t.Columns.Cast<DataColumn>())
                .Where(c => c.DataType == typeof(decimal) || c.DataType == typeof(double)).Select(c => c.ColumnName));
            foreach (XRPivotGrid pivot in report.AllControls<XRPivotGrid>())
            {
                foreach (XRPivotGridField field in pivot.Fields)
                {
                    if (!numbers.Contains(field.FieldName)) continue;
                    foreach (var format in new[] { field.CellFormat, field.ValueFormat, field.GrandTotalCellFormat })
                    {
                        format.FormatString = "N2";
                        format.FormatType = DevExpress.Utils.FormatType.Numeric;
                    }
                }
            }
            foreach (XRControl control in report.AllControls<XRControl>())
            {
                if (!(control is XRLabel label)) continue;
                var binding = control.DataBindings.Cast<XRBinding>().FirstOrDefault(b => b.PropertyName == "Text");
                // A label counts as numeric in two cases. Its Text data binding's last segment is
                // a numeric column, so "DataTableFaturaBaslik.nettoplam" checks "nettoplam". Or a
                // Text expression contains "[name]" exactly: "[Tutar] * 2" matches Tutar, but
                // "[X.Tutar]" does not.
                bool numeric = (binding != null && numbers.Contains(binding.DataMember.Split('.').Last())) ||
                    control.ExpressionBindings.Cast<ExpressionBinding>().Any(b => b.PropertyName == "Text" && numbers.Any(n => b.Expression.Contains("[" + n + "]")));
                if (!numeric) continue;
                if (binding != null) binding.FormatString = "{0:N2}";
                label.TextFormatString = "{0:N2}";
                label.Summary.FormatString = "{0:N2}";
            }
        }

        /// <summary>
        /// Runs only when DataTableFaturaBaslik exists. It rewrites short qualified names to full
        /// ones, for example [DataTableFaturaBaslik.net] to [DataTableFaturaBaslik.nettoplam]. The
        /// closing bracket is part of the match, so names that are already full stay unchanged.
        /// </summary>
        private static void InvoiceHeaderAliases(XtraReport report, DataSet data)
        {
            if (!data.Tables.Contains("DataTableFaturaBaslik")) return;
            var aliases = new Dictionary<string, string>
            {
                {"brut","bruttoplam"}, {"isk","isktoplam"}, {"net","nettoplam"}, {"kdv","kdvtoplam"}, {"genel","geneltoplam"}
            };
            foreach (XRControl control in report.AllControls<XRControl>())
                foreach (ExpressionBinding binding in control.ExpressionBindings)
                    foreach (var alias in aliases)
                        binding.Expression = binding.Expression.Replace("[DataTableFaturaBaslik." + alias.Key + "]", "[DataTableFaturaBaslik." + alias.Value + "]");
        }

        public static XtraReport Create(byte[] layout, Snapshot snapshot)
        {
            return Create(layout, snapshot, null);
        }

        /// <summary>
        /// The stage callback reports "layout-load" and then "snapshot-bind", so a caller can tell
        /// which step failed. On success the caller owns and must dispose the report.
        /// </summary>
        public static XtraReport Create(byte[] layout, Snapshot snapshot, Action<string> stage)
        {
            var report = new XtraReport();
            try
            {
                if (stage != null) stage("layout-load");
                using (var input = new MemoryStream(layout)) report.LoadLayoutFromXml(input, false);
                if (stage != null) stage("snapshot-bind");
                Bind(report, snapshot);
                return report;
            }
            catch
            {
                // On any failure the partly built report is disposed before the exception is
                // rethrown.
                report.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only class names in the list are accepted; any other name throws before any assembly is
        /// loaded.
        /// </summary>
        public static byte[] Template(string executable, string className)
        {
            string[] allowed = {
                "XtraReportAyrintiliTahsiledilecekler","XtraReportAyrintiliOdeneceklercekler","XtraReportKasaDurumu","XtraReportKasaIslemFisi","XtraReportKasaBakiye",
                "XtraReportCariExtre","XtraReportCariHesapBorcAlacakToplamlari","XtraReportCariHesapMutabakat","XtraReportCariHesapBaBsMutabakat",
                "XtraReportMalzemeEtiket","XtraReportMalzemeListesi","XtraReportStokDurumRaporu","XtraReportStokDurumRaporuKategori","XtraReportLotYazdir",
                "XtraReportIrsaliye","XtraReportFatura","XtraReportSiparis","XtraReportCekBordrosu","XtraReportSenetBordrosu","XtraReportSenet","XtraReportCeklistesi","XtraReportSenetListesi"
            };
            if (!allowed.Contains(className)) throw new ArgumentException("Unknown ERP template.");
            string directory = Path.GetDirectoryName(executable);
            // Dependencies of the executable are resolved from its own directory by simple name
            // plus ".dll". The handler returns null when no such file exists.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var path = Path.Combine(directory, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            var assembly = Assembly.LoadFrom(executable);
            // The lot class sits under ModulDepo, four listed classes under Raporlar, and the rest
            // directly under the root namespace. GetType is told to throw if the type is absent.
            Type type = assembly.GetType("ObroTia." + (className == "XtraReportLotYazdir" ? "ModulDepo." : className == "XtraReportAyrintiliTahsiledilecekler" || className == "XtraReportAyrintiliOdeneceklercekler" || className == "XtraReportSenet" || className == "XtraReportCariHesapBorcAlacakToplamlari" ? "Raporlar." : "") + className, true);
            using (XtraReport report = (XtraReport)Activator.CreateInstance(type))
            using (var output = new MemoryStream())
            {
                // The data source is cleared before saving, so the saved layout does not refer to
                // the class's own data source.
                report.DataSource = null;
                report.SaveLayoutToXml(output);
                return output.ToArray();
            }
        }
    }
}
