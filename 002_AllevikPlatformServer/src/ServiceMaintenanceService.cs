/*
 * Prints one technical service form after checking the request and the user's rights. Validate
 * rejects anything but a single form of module 29 with no extra filters. Program picks the program
 * whose customer access is read, and Read then queries that form under the access predicate.
 * PrintAccess and Print both run the whole of Read and each returns one half of its result.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The technical service forms (module 29: type 101 general, 102 electrical), one form each, within
/// the user's customer rights under the form's program.
/// </summary>
internal sealed class ServiceMaintenanceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>
    /// The one table's columns, named and ordered as the SELECT in Read aliases them.
    /// </summary>
    internal static readonly ReportDataColumn[] Columns = [new("FormNo", "string"), new("Tarih", "dateTime"), new("CariAdi", "string"), new("Cihaz", "string"),
        new("Ariza", "string"), new("YapilanIslem", "string"), new("Tutar", "decimal")];

    /// <summary>
    /// Read calls Validate first, so only 101 and 102 reach this from there; any other type throws.
    /// </summary>
    internal static string Program(int type) => type switch
    {
        101 => "11-2-1",
        102 => "11-2-2",
        _ => throw new ArgumentException("Teknik servis formu türü geçersiz.")
    };

    internal static void Validate(ReportPrintFilter input)
    {
        // Every extra filter must be empty or default: a customer id, any cash, material, project
        // or department list, or a visibility other than "all" makes the request invalid.
        if (input.Module != 29 || input.Type is not (101 or 102) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all")
            throw new ArgumentException("Teknik servis baskısında tek form seçin; ek filtre kullanılamaz.");
    }

    private async Task<(CustomerAccess Access, ReportDataSnapshot Snapshot)> Read(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        var program = Program(input.Type);
        var (_, access) = await identities.ReadAccessAsync(menu, program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The scope predicate built here is spliced into the WHERE below, and the three access
        // lists are serialized and materialized ahead of the SELECT. @type is the form type less
        // 100, so 101 reads Turu 1 and 102 reads Turu 2.
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("ServisFormlari", "f", ct);
        // A missing form, one of the other type and one out of scope are refused alike.
        var rows = await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT f.No FormNo,f.Tarih,k.Adi CariAdi,f.Cihaz,f.Ariza,f.YapilanIslem,f.Tutar
FROM dbo.ServisFormlari f LEFT JOIN dbo.Cariler k ON k.CariId=f.CariId AND k.SirketKodu=f.SirketKodu
WHERE f.Id=@id AND f.Turu=@type AND {where}
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", input.DocumentId), ("@type", input.Type - 100),
            ("@codes", SqlXmlList.Serialize(access.Codes)), ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes)));
        // Anything but exactly one row, zero included, ends as an access error rather than an
        // empty print.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        return (access, new("ServiceMaintenance", "Form", "XtraReportServiceMaintenanceWeb", [new ReportDataTable("Form", Columns, rows)]));
    }

    internal async Task<CustomerAccess> PrintAccess(ReportPrintFilter input, CancellationToken ct) => (await Read(input, ct)).Access;

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct) => (await Read(input, ct)).Snapshot;
}
