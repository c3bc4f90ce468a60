/*
 * Normalizes the legacy packages.repx layout copied beside the test binaries, then renders it
 * through ReportRenderer. The renderer points at the net48 report runtime executable, found by
 * climbing to the folder that holds Allevik.sln. Every render feeds the same two-table snapshot:
 * packages and their lines, linked by PaketId. The facts then read PDF text-show operators and the
 * XLSX worksheet and style parts.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// A legacy design written the way the designer writes it (ReportRuntime/packages.repx: "// name"
/// comment lines, LocationFloat, tables, a detail report band on a relation) normalized and printed
/// through the server's ReportRenderer and the report runtime under mono.
/// </summary>
public class LegacyLayoutPrintTests
{
    /// <summary>
    /// The renderer's only configuration is the runtime path, built once and shared by all facts.
    /// </summary>
    private static readonly ReportRenderer Renderer = new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Erp:ReportRuntimePath"] = Runtime() }).Build());
    private static readonly byte[] Legacy = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ReportRuntime", "packages.repx"));

    private static string Runtime()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The output folder's parent, such as Debug or Release, is reused so the runtime built in
        // the same configuration is the one chosen.
        string configuration = directory.Parent!.Name;
        while (!File.Exists(Path.Combine(directory.FullName, "Allevik.sln"))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "006_AllevikReportRuntime", "bin", configuration, "net48", "AllevikReportRuntime.exe");
    }

    private static Dictionary<string, object?> Line(int id, int package, string name, decimal quantity) => new() { ["Id"] = id, ["PaketId"] = package, ["MalzemeAdi"] = name, ["Miktar"] = quantity };

    private static readonly ReportDataSnapshot Packages = new("WarehousePackages", "PaketlemeListesi", "XtraReportBosSerbestRapor", [
        new("PaketlemeListesi", [new("Id", "int"), new("PaketKodu", "string"), new("Tarih", "dateTime")],
            [new() { ["Id"] = 1, ["PaketKodu"] = "PK-001", ["Tarih"] = new DateTime(2026, 3, 14) }, new() { ["Id"] = 2, ["PaketKodu"] = "PK-002", ["Tarih"] = new DateTime(2026, 3, 15) }]),
        new("PaketlemeDetaylari", [new("Id", "int"), new("PaketId", "int"), new("MalzemeAdi", "string"), new("Miktar", "decimal")],
            [Line(1, 1, "Vida", 10), Line(2, 2, "Somun", 5), Line(3, 1, "Pul", 7.5m)])]);

    /// <summary>
    /// Each render normalizes the legacy bytes again before printing, with 1 passed as the fourth
    /// argument.
    /// </summary>
    private static async Task<byte[]> Render(string format) => await Renderer.Render(await Renderer.NormalizeLayout(Legacy, default), Packages, format, 1, default);

    [Fact]
    public async Task Normalize_legacy_keeps_the_statements_after_comments_and_prints_the_table_cells()
    {
        string layout = Encoding.UTF8.GetString(await Renderer.NormalizeLayout(Legacy, default));
        // After normalization the table control keeps its name and LocationFloat, so statements
        // following the designer's "// name" comment lines survive.
        Assert.Contains("ControlType=\"XRTable\" Name=\"xrTable2\" LocationFloat=\"50,0\"", layout);
        string pdf = Encoding.Latin1.GetString(await Render("pdf"));
        // "(text) Tj" is the PDF operator that shows a string, so the package code was printed as
        // text.
        Assert.Contains("(PK-001) Tj", pdf);
        // The second cell (weight 1 of 3) starts two thirds across the 600-wide table: 40 + 400 * 0.72.
        Assert.Matches(@"328 \d+ Td \(14\.03\.2026\) Tj", pdf);
    }

    [Fact]
    public async Task Detail_report_band_prints_each_packages_lines_under_it()
    {
        string pdf = Encoding.Latin1.GetString(await Render("pdf"));
        // Lines are printed under their own package in Id order: Vida and Pul under PK-001, Somun
        // under PK-002. Dates print day-first, and quantities print with a comma and two decimals.
        Assert.Equal(["PK-001", "14.03.2026", "Vida", "10,00", "Pul", "7,50", "PK-002", "15.03.2026", "Somun", "5,00"],
            Regex.Matches(pdf, @"\(([^)]*)\) Tj").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public async Task Xlsx_date_cell_carries_a_date_number_format()
    {
        using var zip = new ZipArchive(new MemoryStream(await Render("xlsx")));
        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XDocument Part(string name) => XDocument.Load(zip.GetEntry(name)!.Open());
        // 46095 is the spreadsheet day serial for 14.03.2026, so this finds the date cell by its
        // stored value.
        XElement date = Part("xl/worksheets/sheet1.xml").Descendants(main + "c").Single(c => (string?)c.Element(main + "v") == "46095");
        // The cell's s attribute indexes cellXfs, and numFmtId 14 is the built-in short date
        // format, so the cell displays as a date and not as a bare number.
        XElement format = Part("xl/styles.xml").Descendants(main + "cellXfs").Single().Elements().ElementAt((int)date.Attribute("s")!);
        Assert.Equal("14", (string?)format.Attribute("numFmtId"));
    }
}
