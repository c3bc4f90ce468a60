/*
 * Builds the print data for one weighbridge ticket. Print takes the mode's columns and checks the
 * id, refuses when the database is not configured or demo mode is forced, reads the user's access
 * on the program, and reads that one ticket within the access scope. It then works out the net
 * weight in memory and returns a one-row table shaped by the mode's columns.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The weighbridge ticket print (module 19, type 7): one weighing as a ticket, or its freight slip,
/// within the user's rights on the weighbridge program.
/// </summary>
internal sealed class WeighbridgeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    internal const string Program = "19-2-5";

    /// <summary>
    /// Print calls this first, so an unknown mode fails before any access check or database work.
    /// </summary>
    internal static ReportDataColumn[] Columns(string mode) => mode switch
    {
        "tickets" => [new("No", "string"), new("Tarih", "dateTime"), new("CariAdi", "string"), new("Plaka", "string"), new("Sofor", "string"), new("MalzemeAdi", "string"),
            new("BirinciTartim", "decimal"), new("IkinciTartim", "decimal"), new("Net", "decimal")],
        "freight" => [new("No", "string"), new("Tarih", "dateTime"), new("Plaka", "string"), new("Sofor", "string"), new("NakliyeFirmasi", "string"), new("Net", "decimal"),
            new("NakliyeUcreti", "decimal")],
        _ => throw new ArgumentException("Kantar baskı modu geçersiz.")
    };

    /// <summary>The net weight is the difference of the two weighings, whichever came first.</summary>
    internal static decimal Net(decimal first, decimal second) => Math.Abs(first - second);

    internal async Task<ReportDataSnapshot> Print(string mode, int id, CancellationToken ct)
    {
        var columns = Columns(mode);
        if (id <= 0) throw new ArgumentException("Kantar fişi baskısında tek fiş seçin; ek filtre kullanılamaz.");
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        var (_, access) = await identities.ReadAccessAsync(menu, Program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The scope clause is built from the user's access and placed into the SQL text below; the
        // three XML lists it can refer to are set up ahead of the SELECT.
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("KantarFisleri", "k", ct);
        // A missing ticket and one outside the user's scope both end in access denied. ISNULL
        // turns an absent weighing or freight fee into 0.
        var row = (await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT k.No,k.Tarih,a.Adi CariAdi,k.Plaka,k.Sofor,m.Adi MalzemeAdi,ISNULL(k.BirinciTartim,0) BirinciTartim,ISNULL(k.IkinciTartim,0) IkinciTartim,k.NakliyeFirmasi,ISNULL(k.NakliyeUcreti,0) NakliyeUcreti
FROM dbo.KantarFisleri k LEFT JOIN dbo.Cariler a ON a.CariId=k.CariId AND a.SirketKodu=k.SirketKodu LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=k.MalzemeId AND m.SirketKodu=k.SirketKodu
WHERE k.Id=@id AND {where}
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", id), ("@codes", SqlXmlList.Serialize(access.Codes)),
            ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes)))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // With weighings 12500 and 4200, in either order, Net is 8300.
        row["Net"] = Net(Convert.ToDecimal(row["BirinciTartim"]), Convert.ToDecimal(row["IkinciTartim"]));
        // Only the mode's columns are kept, so freight drops the account and material names. A
        // column the row lacks becomes null.
        var print = columns.ToDictionary(column => column.Name, column => row.GetValueOrDefault(column.Name));
        return new("NewDataSet", "Table1", "XtraReportBosSerbestRapor", [new ReportDataTable("Table1", columns, [print])]);
    }
}
