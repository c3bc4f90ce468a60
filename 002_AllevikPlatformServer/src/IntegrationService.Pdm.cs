/*
 * Imports PDM XML documents. PdmAccess builds a PdmImportContext after the program right check,
 * and PdmContext and PdmMaterials supply warehouses and materials filtered by scope. PdmRead
 * parses XML into a preview without writing, and PdmRun runs PdmImportStore with a callback that
 * repeats the Ekle check and compares scope.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string PdmProgram = "5-5-7";
    /// <summary>
    /// Uses the session department and customer scope. Unlike the other integration contexts, it
    /// receives no program code and reads no user options.
    /// </summary>
    private async System.Threading.Tasks.Task<PdmImportContext> PdmAccess(string permission, System.Threading.CancellationToken ct)
    {
        var user = await DemandIntegration(PdmProgram, permission, ct);
        return new PdmImportContext(formMenu.SirketNo, formMenu.AktifSirket.Id, user.Id, user.UserName, user.DisplayName, formMenu.BolumNo, await identityService.CustomerScopeAsync(user, formMenu.SirketNo, ct));
    }
    internal async System.Threading.Tasks.Task<object> PdmContext(System.Threading.CancellationToken ct)
    {
        var context = await PdmAccess("Oku", ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var warehouses = await SqlRowReader.Read(c, null, "SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID", databaseSettings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        // eInvoice is on, while qassis and date are fixed at false for PDM.
        return new
        {
            scope = context.Scope,
            create = await identityService.CustomerPermission(user, "Ekle", ct, PdmProgram),
            warehouses = warehouses.Where(r => OrderImportService.Allowed(r, context.Access, false)).Select(r => new { id = r["ID"], code = r["AmbarKodu"], name = r["Adi"] }),
            eInvoice = true, qassis = false, date = false
        };
    }

    internal async System.Threading.Tasks.Task<object> PdmMaterials(string? search, System.Threading.CancellationToken ct)
    {
        if (search?.Length > 100) throw new System.ArgumentException("Arama en fazla 100 karakter olabilir.");
        var context = await PdmAccess("Oku", ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var command = new Microsoft.Data.SqlClient.SqlCommand { Connection = c, CommandTimeout = databaseSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", context.Company);
        command.Parameters.AddWithValue("@search", search ?? "");
        var scope = MaterialService.Scope(command, context.Access, "m");
        // Only active materials of Turu 0, 2 or 3 qualify, a narrower set than Elektra's Turu
        // below 5; matching and the 100-row limit work as in ElektraMaterials.
        command.CommandText = $"SELECT TOP(100) m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Columns("m")} FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN(0,2,3) AND {scope} AND (@search='' OR CHARINDEX(@search,ISNULL(m.Kodu,'')+' '+ISNULL(m.Adi,''))>0) ORDER BY m.Kodu,m.MalzemeId";
        return new { items = await MaterialService.Read(command, ct) };
    }

    /// <summary>
    /// A preview needs Oku and execution needs Ekle; no department check runs for PDM.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> PdmRun(PdmImportCommand input, bool execute, System.Threading.CancellationToken ct)
    {
        var context = await PdmAccess(execute ? "Ekle" : "Oku", ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new PdmImportStore(c, context, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Integrations.Pdm.v1")).Run(input, execute, ct, async token =>
        {
            var fresh = await PdmAccess("Ekle", token);
            // The scope captured at the start must still match whenever the store invokes the
            // callback.
            OperationAuthorityScope.Demand(context.Scope, fresh.Scope);
        });
    }

    internal async System.Threading.Tasks.Task<object> PdmRead(PdmReadCommand input, System.Threading.CancellationToken ct)
    {
        await PdmAccess("Oku", ct);
        // PdmImportRules.Parse receives the current time along with the XML. The parsed date and
        // the rows shaped by PdmImportStore.View are returned, and nothing is stored.
        var document = Allevik.Platform.Application.PdmImportRules.Parse(input.Xml, OrderImportService.Now);
        return new { date = document.Date, rows = PdmImportStore.View(document) };
    }
}
