/*
 * Drives the two built report executables end to end under mono. Run sends a JSON request on
 * standard input and parses the one JSON reply from standard output. Content and Failure both
 * build on Run. Content requires exit code 0 with ok true and returns the decoded base64 content.
 * Failure requires exit code 1 with ok false and returns the reply so a test can read its stage or
 * error. Snapshot, Render and Text supply the usual request and read the produced file back as
 * text, so the tests check bound values in the output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// Runs the built report runtimes (006 AllevikReportRuntime.exe, 001 AllevikMailReportRuntime.exe)
/// with mono as the server does: a JSON request on stdin, a JSON reply on stdout.
/// </summary>
public class ReportRuntimeTests
{
    private static readonly string Root = FindRoot();
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "ReportRuntime");
    /// <summary>
    /// The name of the folder above the test output folder, e.g. Debug for a base directory inside
    /// bin/Debug, so the runtimes are looked for in the same build configuration as the tests.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Both paths are worked out on each use from Root and Configuration; the runtimes must already
    /// be built, as nothing here builds them.
    /// </summary>
    private static string Report => Path.Combine(Root, "006_AllevikReportRuntime", "bin", Configuration, "net48", "AllevikReportRuntime.exe");
    private static string Mail => Path.Combine(Root, "001_Allevik", "bin", Configuration, "net48", "AllevikMailReportRuntime.exe");

    private static string FindRoot()
    {
        // Walks up one parent at a time until a folder holds Allevik.sln, with no stop short of
        // the filesystem root.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Allevik.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>
    /// Built fresh on each call because a JsonNode can have only one parent, so one object could
    /// not go into two requests. The third row's null Tutar makes every render pass a null decimal,
    /// and 1234.5 and 99.999 show thousands grouping and rounding in the output.
    /// </summary>
    private static JsonObject Snapshot() => JsonNode.Parse("""
        {"DataSetName":"SatisRaporu","DataMember":"Satirlar","ReportClass":"XtraReportSatis","Tables":[{"Name":"Satirlar",
         "Columns":[{"Name":"Cari","Type":"string"},{"Name":"Tutar","Type":"decimal"}],
         "Rows":[{"Cari":"Özgür Şahin Ltd.","Tutar":1234.5},{"Cari":"Ilgaz Gıda","Tutar":99.999},{"Cari":"Boş","Tutar":null}]}]}
        """)!.AsObject();

    private static (int Exit, JsonElement Reply) Run(string exe, string request)
    {
        // Stdin is UTF-8 without a byte order mark so the JSON starts at its first character, and
        // stdout is read as UTF-8 so Turkish letters in the reply survive.
        var start = new ProcessStartInfo("mono", $"\"{exe}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8 };
        using var process = Process.Start(start)!;
        // Standard error is drained in the background first, so a runtime writing a lot to it
        // cannot block on a full pipe while this side waits on stdout.
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(request);
        // Closing stdin ends the request; without it the runtime would keep waiting for input
        // while this side waits for output.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        errors.Wait();
        // The reply is parsed whatever the exit code, so failing runs must print JSON too; Clone
        // lets the element outlive its document.
        return (process.ExitCode, JsonDocument.Parse(output).RootElement.Clone());
    }

    private static byte[] Content(string exe, JsonObject request)
    {
        var (exit, reply) = Run(exe, request.ToJsonString());
        // The reply text is the assertion message, so a failed run shows the runtime's own stage
        // and error.
        Assert.True(exit == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return Convert.FromBase64String(reply.GetProperty("content").GetString()!);
    }

    private static JsonElement Failure(string exe, string request)
    {
        var (exit, reply) = Run(exe, request);
        Assert.Equal(1, exit);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        return reply;
    }

    /// <summary>
    /// Defaults to one copy of sales.repx over Snapshot, base64-encoded as the request expects.
    /// </summary>
    private static byte[] Render(string format, int copies = 1, byte[]? layout = null) => Content(Report, new JsonObject
    {
        ["format"] = format, ["layout"] = Convert.ToBase64String(layout ?? File.ReadAllBytes(Path.Combine(Data, "sales.repx"))), ["data"] = Snapshot(), ["copies"] = copies
    });

    /// <summary>The text a file of each format carries, enough to find the bound values in it.</summary>
    private static string Text(byte[] file, string format) => format switch
    {
        "xlsx" => string.Concat(new ZipArchive(new MemoryStream(file)).Entries.Where(e => e.FullName.StartsWith("xl/worksheets/")).Select(e => new StreamReader(e.Open()).ReadToEnd())),
        "xls" => Encoding.Unicode.GetString(file) + Encoding.Unicode.GetString(file, 1, file.Length - 1),
        "pdf" => Encoding.Latin1.GetString(file),
        _ => System.Net.WebUtility.HtmlDecode(Encoding.UTF8.GetString(file)),
    };

    /// <summary>
    /// The leading characters of each format's file, compared through Latin-1, which maps every
    /// byte to one character, so the check is byte for byte.
    /// </summary>
    private static readonly Dictionary<string, string> Magic = new() { ["pdf"] = "%PDF", ["html"] = "<!DOC", ["xlsx"] = "PK\u0003\u0004", ["xls"] = "\u00d0\u00cf\u0011\u00e0" };

    /// <summary>
    /// The expected values show the number format, with 1234.5 printed as 1.234,50, and that the
    /// xlsx header carries the report class from the snapshot.
    /// </summary>
    [Theory]
    [InlineData("pdf", "1.234,50")]
    [InlineData("html", "Özgür Şahin Ltd.")]
    [InlineData("xlsx", "Rapor: XtraReportSatis")]
    [InlineData("xls", "Ilgaz Gıda")]
    public void Render_writes_the_format_from_the_snapshot(string format, string expected)
    {
        byte[] file = Render(format);
        Assert.StartsWith(Magic[format], Encoding.Latin1.GetString(file));
        Assert.Contains(expected, Text(file, format));
        // A second bound value per format: in pdf it is 99.999 rounded to two places, 100,00;
        // elsewhere it is the second customer's name.
        Assert.Contains(format == "pdf" ? "100,00" : "Ilgaz", Text(file, format));
    }

    [Fact]
    public void Render_pdf_repeats_the_pages_for_each_copy()
    {
        string pdf = Encoding.Latin1.GetString(Render("pdf", copies: 3));
        // The negative lookahead skips /Type /Pages, the page-tree node, so only page objects
        // count and three copies must give exactly three.
        Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type /Page\b(?!s)").Count);
        // A thousand copies is refused, and the refusal comes at the output stage, after the
        // request was read.
        Assert.Equal("output", Failure(Report, new JsonObject { ["format"] = "pdf", ["layout"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Data, "sales.repx"))), ["data"] = Snapshot(), ["copies"] = 1000 }.ToJsonString()).GetProperty("stage").GetString());
    }

    [Fact]
    public void Template_saves_the_legacy_class_as_a_layout()
    {
        // The file name contains a space, so it is quoted wherever it reaches a command line.
        string folder = Directory.CreateTempSubdirectory("allevik-erp").FullName, erp = Path.Combine(folder, "Allevik Erp.exe");
        // The DevExpress.dll beside the built runtime, so the compiled class derives from the same
        // XtraReport type the runtime loads.
        string stub = Path.Combine(Path.GetDirectoryName(Report)!, "DevExpress.dll");
        // mcs compiles LegacyErp.cs from the test data as a library. Its stdout is read to the end
        // before waiting so the compiler cannot block, and a nonzero exit stops the test here.
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", $"-target:library -r:\"{stub}\" -r:System.Data.dll -out:\"{erp}\" \"{Path.Combine(Data, "LegacyErp.cs")}\"") { RedirectStandardOutput = true })!)
        { mcs.StandardOutput.ReadToEnd(); mcs.WaitForExit(); Assert.Equal(0, mcs.ExitCode); }
        // The template action takes the named class from the legacy assembly and returns its
        // layout XML, which must keep the label name and expression binding set in that class's
        // constructor.
        string layout = Encoding.UTF8.GetString(Content(Report, new JsonObject { ["action"] = "template", ["reportClass"] = "XtraReportCariExtre", ["legacy"] = erp }));
        Assert.Contains("Name=\"borc\"", layout);
        Assert.Contains("Expression=\"[Borc]\"", layout);
        // A class name the assembly does not have is refused with a fixed English message.
        var reply = Failure(Report, new JsonObject { ["action"] = "template", ["reportClass"] = "XtraReportYok", ["legacy"] = erp }.ToJsonString());
        Assert.Equal("Unknown ERP template.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void Normalize_legacy_turns_the_code_layout_into_one_that_renders()
    {
        // legacy.repx is rewritten so its binding reads Satirlar.Tutar, the table and column of
        // Snapshot, and the result must then render real values.
        byte[] layout = Content(Report, new JsonObject { ["action"] = "normalize-legacy", ["layout"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Data, "legacy.repx"))) });
        Assert.Contains("DataMember=\"Satirlar.Tutar\"", Encoding.UTF8.GetString(layout));
        string pdf = Text(Render("pdf", layout: layout), "pdf");
        // A PDF literal string escapes parentheses with backslashes, so the title is matched in
        // its escaped form.
        Assert.Contains("Cari Listesi \\(\"eski\"\\)", pdf);
        Assert.Contains("1.234,50", pdf);
        // sales.repx is already a normal layout, and normalizing it fails at the layout-convert
        // stage.
        var reply = Failure(Report, new JsonObject { ["action"] = "normalize-legacy", ["layout"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Data, "sales.repx"))) }.ToJsonString());
        Assert.Equal("layout-convert", reply.GetProperty("stage").GetString());
    }

    [Fact]
    public void Pivot_chart_draws_a_png_of_the_points()
    {
        var chart = JsonNode.Parse("""{"Type":"Bar","Title":"Satışlar","Points":[{"Series":"2025","Argument":"Ocak","Value":120.5},{"Series":"2026","Argument":"Ocak","Value":150}]}""");
        byte[] png = Content(Report, new JsonObject { ["action"] = "pivot-chart", ["chart"] = chart });
        // Bytes 16 to 19 of a PNG are the big-endian width from the IHDR chunk, so the chart must
        // be 1100 pixels wide.
        Assert.Equal("\u0089PNG", Encoding.Latin1.GetString(png, 0, 4));
        Assert.Equal(1100, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
        // Sent as a raw string; an unknown chart type with no points is refused with a Turkish
        // message.
        var reply = Failure(Report, """{"action":"pivot-chart","chart":{"Type":"Pasta","Points":[]}}""");
        Assert.Equal("Grafik verisi veya türü geçersiz.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void Convert_xls_and_workbook_xlsx_carry_the_cells_between_formats()
    {
        // A round trip: the xlsx rendered from the snapshot becomes xls, and that becomes xlsx
        // again.
        byte[] xls = Content(Report, new JsonObject { ["action"] = "convert-xls", ["workbook"] = Convert.ToBase64String(Render("xlsx")) });
        // For xls, Text decodes UTF-16 from both the even and the odd byte offset, so a string
        // found at either alignment counts.
        Assert.Contains("Ilgaz Gıda", Text(xls, "xls"));
        byte[] xlsx = Content(Report, new JsonObject { ["action"] = "workbook-xlsx", ["workbook"] = Convert.ToBase64String(xls) });
        Assert.Contains("Özgür Şahin Ltd.", Text(xlsx, "xlsx"));
        // The amount must come back as a raw numeric cell with a decimal point, not as formatted
        // text.
        Assert.Contains("<v>1234.5</v>", Text(xlsx, "xlsx"));
        // An HTML render is neither workbook kind and is refused.
        var reply = Failure(Report, new JsonObject { ["action"] = "workbook-xlsx", ["workbook"] = Convert.ToBase64String(Render("html")) }.ToJsonString());
        Assert.Equal("XLS veya XLSX çalışma tablosu seçin.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void Inspect_and_image_read_a_pdf()
    {
        // Two copies give a two-page PDF; the same base64 PDF travels in the layout field for both
        // inspect and image.
        string pdf = Convert.ToBase64String(Render("pdf", copies: 2));
        var inspect = JsonDocument.Parse(Content(Report, new JsonObject { ["format"] = "inspect", ["layout"] = pdf })).RootElement;
        Assert.Equal(2, inspect.GetProperty("Pages").GetInt32());
        Assert.Contains("Özgür Şahin Ltd.", inspect.GetProperty("Text").GetString());
        byte[] png = Content(Report, new JsonObject { ["format"] = "image", ["layout"] = pdf });
        // Bytes 20 to 23 of a PNG hold the big-endian height, so the page image must be 1400
        // pixels tall.
        Assert.Equal(1400, png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
    }

    [Fact]
    public void Self_test_passes()
    {
        var result = JsonDocument.Parse(Content(Report, new JsonObject { ["action"] = "self-test" })).RootElement;
        Assert.True(result.GetProperty("Success").GetBoolean());
        // Only the number of outputs is checked, not their contents.
        Assert.Equal(4, result.GetProperty("Outputs").EnumerateObject().Count());
    }

    [Fact]
    public void Report_runtime_rejects_an_empty_request_and_an_unknown_format()
    {
        var empty = Failure(Report, "");
        Assert.Equal("input", empty.GetProperty("stage").GetString());
        Assert.Equal("Rapor isteği geçersiz.", empty.GetProperty("error").GetString());
        var unknown = Failure(Report, new JsonObject { ["format"] = "docx", ["layout"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Data, "sales.repx"))), ["data"] = Snapshot() }.ToJsonString());
        // docx gets past request parsing and is refused only at the export stage.
        Assert.Equal("export", unknown.GetProperty("stage").GetString());
    }

    [Theory]
    [InlineData("pdf")]
    [InlineData("html")]
    [InlineData("xlsx")]
    [InlineData("xls")]
    public void Mail_runtime_renders_its_template_with_the_snapshot(string format)
    {
        // The mail runtime's template format returns a design with its fixed header text; that
        // design is then sent back as the layout.
        byte[] design = Content(Mail, new JsonObject { ["format"] = "template", ["data"] = Snapshot() });
        Assert.Contains("Allevik ERP · Mail Raporu", Encoding.UTF8.GetString(design));
        byte[] file = Content(Mail, new JsonObject { ["format"] = format, ["layout"] = Convert.ToBase64String(design), ["data"] = Snapshot() });
        Assert.StartsWith(Magic[format], Encoding.Latin1.GetString(file));
        Assert.Contains("Ilgaz", Text(file, format));
        // xls gets only the name check; xlsx must hold 1234.5 as a raw cell value, and pdf and
        // html the formatted 1.234,50.
        if (format != "xls") Assert.Contains(format == "xlsx" ? "<v>1234.5</v>" : "1.234,50", Text(file, format));
    }

    [Fact]
    public void Mail_runtime_rejects_an_empty_design_and_an_unknown_format()
    {
        // A request with no layout is reported as an empty design.
        Assert.Equal("Snap tasarımı boş.", Failure(Mail, new JsonObject { ["format"] = "pdf", ["data"] = Snapshot() }.ToJsonString()).GetProperty("error").GetString());
        byte[] design = Content(Mail, new JsonObject { ["format"] = "template", ["data"] = Snapshot() });
        var reply = Failure(Mail, new JsonObject { ["format"] = "docx", ["layout"] = Convert.ToBase64String(design), ["data"] = Snapshot() }.ToJsonString());
        Assert.Equal("Snap çıktı türü geçersiz.", reply.GetProperty("error").GetString());
        // A design that declares its own Sql data source is refused; only the start of the message
        // is compared.
        string embedded = Convert.ToBase64String(Encoding.UTF8.GetBytes("<SnapDocument><DataSource Kind=\"Sql\" Name=\"Erp\" /></SnapDocument>"));
        Assert.StartsWith("Snap tasarımı gömülü veritabanı", Failure(Mail, new JsonObject { ["format"] = "pdf", ["layout"] = embedded, ["data"] = Snapshot() }.ToJsonString()).GetProperty("error").GetString());
    }
}
