/*
 * Checks the shipped report data set schemas and standard designs against each other. SchemaTables
 * lists each (data set, table) pair from the schema files. The first test asks the catalogue for
 * each table's columns and a one-row table. The second renders each shipped .repx design through
 * the runtime over an empty snapshot of its data set. It then checks that every field its
 * expressions name exists in that snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// The report data set schemas (Configuration/*schema*.json) as the real Main's ReportDataCatalog
/// reads them, and the standard designs ReportRenderer.Template reads from Configuration/Templates,
/// loaded by the report runtime (006, under mono) over their data set.
/// </summary>
public class ReportSchemaTemplateTests
{
    private static readonly string Schemas = Path.Combine(AppContext.BaseDirectory, "Configuration");

    // The column types the report runtime turns into DataTable columns (ReportSnapshotRenderer.Data).
    private static readonly string[] RuntimeTypes = ["decimal", "double", "float", "int", "short", "long", "dateTime", "date", "boolean", "string", "base64Binary"];

    /// <summary>
    /// report-data-schemas.json names its own data sets, while the other three files hold only
    /// tables, so their set names are fixed here and two of them feed DataSetMuhasebe. As an
    /// iterator it rereads the files on each enumeration.
    /// </summary>
    private static IEnumerable<(string DataSet, string Table)> SchemaTables()
    {
        JsonNode Read(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(Schemas, file)))!;
        foreach (var set in Read("report-data-schemas.json").AsArray())
            foreach (var table in set!["tables"]!.AsArray()) yield return ((string)set["name"]!, (string)table!["name"]!);
        foreach (var (file, set) in new[] { ("accounting-report-schema.json", "DataSetMuhasebe"), ("books-report-schema.json", "DataSetMuhasebe"), ("production-report-schema.json", "DataSetUretim") })
            foreach (var table in Read(file)["tables"]!.AsArray()) yield return (set, (string)table!["name"]!);
    }

    /// <summary>
    /// Resolving through a new scope works whatever lifetime the catalogue is registered with.
    /// </summary>
    private static ReportDataCatalog Catalog()
    {
        ServerStartTests.Start(false, "test-key", out var services);
        return services.CreateScope().ServiceProvider.GetRequiredService<ReportDataCatalog>();
    }

    [Fact]
    public void Every_schema_table_takes_rows_of_its_listed_columns()
    {
        var catalog = Catalog();
        foreach (var (set, name) in SchemaTables())
        {
            // An empty row list yields just the schema's columns.
            var columns = catalog.Table(set, name, []).Columns;
            Assert.NotEmpty(columns);
            Assert.All(columns, c => Assert.Contains(c.Type, RuntimeTypes));
            Assert.Equal(columns.Count, columns.Select(c => c.Name).Distinct().Count());
            // A row with every column null must come back as exactly one row, so each column type
            // accepts null.
            Assert.Single(catalog.Table(set, name, [columns.ToDictionary(c => c.Name, c => (object?)null)]).Rows);
        }
        // A row with a column the table lacks is refused, and the message names both the table and
        // the column.
        var refused = Assert.Throws<InvalidOperationException>(() => catalog.Table("DataSetFinans", "CariHesapMutabakat", [new() { ["Yok"] = 1 }]));
        Assert.Equal("ERP rapor alan eşlemesi eksik: CariHesapMutabakat.Yok", refused.Message);
    }

    [Fact]
    public async Task Every_shipped_design_loads_in_the_runtime_over_its_data_set()
    {
        var catalog = Catalog();
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Allevik.sln"))) root = Path.GetDirectoryName(root)!;
        var renderer = new ReportRenderer(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        { ["Erp:ReportRuntimePath"] = Path.Combine(root, "006_AllevikReportRuntime", "bin", configuration, "net48", "AllevikReportRuntime.exe") }).Build());
        // Keyed by the SHA-256 of the content, so a layout from Template is matched to its shipped
        // file byte for byte; two identical shipped files would make ToDictionary throw.
        var shipped = Directory.GetFiles(Path.Combine(Schemas, "Templates"), "*.repx").ToDictionary(f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))), Path.GetFileName);
        // Data sets missing from the schema files fall back, below, to the mode's own member table
        // alone; each snapshot is built only when a design needs it.
        var tables = SchemaTables().ToLookup(t => t.DataSet, t => t.Table);
        // Each report class of the catalogue with an empty table of every column of its data set;
        // the budget target prints build their own.
        var reports = ReportDataCatalog.Modes.Select(m => (m.ReportClass, Data: (Func<ReportDataSnapshot>)(() => new(m.DataSet, m.Member, m.ReportClass,
                (tables.Contains(m.DataSet) ? tables[m.DataSet] : new[] { m.Member }).Select(t => catalog.Table(m.DataSet, t, [])).ToArray()))))
            .Concat(from g in new[] { "product", "salesperson" } from c in new[] { true, false } let s = BudgetTargetPrint.Snapshot(g, [], c) select (s.ReportClass, Data: (Func<ReportDataSnapshot>)(() => s)));
        var loaded = new HashSet<string>();
        foreach (var (reportClass, data) in reports)
        {
            var layout = await renderer.Template(reportClass, default);
            // Designs built in code are not shipped files.
            if (!shipped.TryGetValue(Convert.ToHexString(SHA256.HashData(layout)), out var file)) continue;
            var snapshot = data();
            // Each shipped design is rendered once per distinct data set, keyed by file name and
            // set name.
            if (!loaded.Add(file + " " + snapshot.DataSetName)) continue;
            Assert.StartsWith("%PDF", Encoding.Latin1.GetString(await renderer.Render(layout, snapshot, "pdf", 1, default)));
            var fields = snapshot.Tables.ToDictionary(t => t.Name, t => t.Columns.Select(c => c.Name).ToHashSet());
            foreach (var expression in XDocument.Parse(Encoding.UTF8.GetString(layout)).Descendants().Attributes("Expression"))
                foreach (Match field in Regex.Matches(expression.Value, @"\[([^\]]+)\]"))
                {
                    // A one-part field such as [Tutar] is looked up in the snapshot's DataMember
                    // table, while [Satirlar.Tutar] names table and column; parts past the second
                    // are ignored.
                    var name = field.Groups[1].Value.Split('.');
                    var (table, column) = name.Length == 1 ? (snapshot.DataMember, name[0]) : (name[0], name[1]);
                    Assert.True(fields.TryGetValue(table, out var columns) && columns.Contains(column), $"{file}: [{field.Groups[1].Value}] is not in {snapshot.DataSetName}.");
                }
        }
        // Every shipped file must have been reached by at least one report class; the file name is
        // recovered by cutting the key at its first space.
        Assert.Empty(shipped.Values.Except(loaded.Select(l => l.Split(' ')[0])));
    }
}
