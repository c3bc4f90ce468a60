/*
 * Lists, refreshes, executes and edits VisionPlus documents. Authority comes from
 * VisionPlusAuthority. VisionPlusReauthorize checks both the Bank value and that the company's
 * VisionPlus profile still has the version captured at the start. VisionPlusRemote wraps every
 * remote exchange: it logs in, runs the given action, and turns mapping, network, XML and timeout
 * failures into rule errors. VisionPlusStore receives the company's e-document settings and the
 * profile version. Before the store writes, execution may fetch a saved native document again from
 * the remote side.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string VisionPlusProgram = "98-014-04";
    private System.Threading.Tasks.Task<IntegrationExportContext> VisionPlusAuthority(string operation, System.Threading.CancellationToken ct)
        => FinancialExportAccess(VisionPlusProgram, ct, operation);
    /// <summary>
    /// version is the profile version captured before the operation; any later change to the
    /// profile makes this check fail.
    /// </summary>
    private async System.Threading.Tasks.Task VisionPlusReauthorize(IntegrationExportContext actor, string operation, string version, System.Threading.CancellationToken ct)
    {
        var expected = actor.Bank;
        var current = await VisionPlusAuthority(operation, ct);
        OperationAuthorityScope.Demand(expected, current.Bank);
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var profile = await FourIntegrationCompany.Read(system, actor.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct);
        if (FourIntegrationCompany.Version(profile) != version) throw new Allevik.Platform.Application.CardRuleException("VisionPlus bağlantısı değişti. Yeniden listeleyin.");
    }
    /// <summary>
    /// Builds the store from the profile version and the company's e-invoice and e-archive
    /// settings, read from Sirketler; a missing company row is denied.
    /// </summary>
    private async System.Threading.Tasks.Task<VisionPlusStore> VisionPlus(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext actor, System.Threading.CancellationToken ct)
    {
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var profile = await FourIntegrationCompany.Read(system, actor.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT EfaturaKullanicisi,EarsivKullanicisi,EfaturaKismiIstisnaOtoYapilsin,EfaturaTamIstisnaOtoYapilsin FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", databaseSettings.CommandTimeoutSeconds, ct, ("@id", actor.CompanyId), ("@company", actor.Company));
        var settings = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return new VisionPlusStore(db, actor, settings, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.VisionPlus.Document.v2"), FourIntegrationCompany.Version(profile));
    }

    internal async System.Threading.Tasks.Task<object> VisionPlusContext(System.Threading.CancellationToken ct)
    {
        var actor = await VisionPlusAuthority("Oku", ct);
        // The default range is the last five days counted from Now, so it includes the time of
        // day.
        return new
        {
            scope = actor.Actor.Scope,
            fields = VisionPlusRawSchema.Fields.Select(f => new { name = f.Name, kind = f.Kind }),
            create = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Ekle", ct, VisionPlusProgram),
            start = OrderImportService.Now.AddDays(-5),
            end = OrderImportService.Now,
            modes = new[] {
                new { id = 0, name = "Satış Faturaları" },
                new { id = 1, name = "Satış İrsaliyeleri" },
                new { id = 2, name = "Alım İade İrsaliyeleri" }
            }
        };
    }

    internal async System.Threading.Tasks.Task<object> VisionPlusList(VisionPlusQuery input, System.Threading.CancellationToken ct, System.Net.Http.HttpClient? http = null)
    {
        var actor = await VisionPlusAuthority("Oku", ct);
        // A scope from another session is denied.
        if (input.Scope != actor.Actor.Scope) throw new ErpAccessDeniedException();
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var profile = await FourIntegrationCompany.Read(system, actor.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct);
        // The version is captured before the remote call so that profile changes during the call
        // are detected.
        var version = FourIntegrationCompany.Version(profile);
        var documents = await VisionPlusRemote(profile, http, client => client.List(input.Mode, input.Start, input.End, ct), ct);
        // Re-checked after the remote list, before ERP data is read.
        await VisionPlusReauthorize(actor, "Oku", version, ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await VisionPlus(db, actor, ct);
        var items = new List<object>();
        var errors = new List<string>();
        foreach (var document in documents)
        {
            // Without options, both option flags default to true. Only access-denied documents are
            // collected into errors; any other exception aborts the listing.
            try { items.Add(await store.Preview(document, input.Options ?? new VisionPlusOptions(true, true), ct)); }
            catch (ErpAccessDeniedException) { errors.Add(document.Number + " · ERP eşlemeleri erişim kapsamı dışında; listelenmedi."); }
        }
        // A final re-check after all previews.
        await VisionPlusReauthorize(actor, "Oku", version, ct);
        return new { items, errors, message = items.Count + " kayıt listelendi." };
    }

    internal async System.Threading.Tasks.Task<object> VisionPlusRun(VisionPlusExecute input, bool refresh, System.Threading.CancellationToken ct, System.Net.Http.HttpClient? http = null)
    {
        // Tickets are limited to 8,000,000 characters.
        if (input.Ticket is null || input.Ticket.Length > 8_000_000) throw new System.ArgumentException("VisionPlus belge seçimi geçersiz.");
        // Refresh needs only Oku; execution needs Ekle.
        var actor = await VisionPlusAuthority(refresh ? "Oku" : "Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var profile = await FourIntegrationCompany.Read(system, actor.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct);
        var version = FourIntegrationCompany.Version(profile);
        var store = await VisionPlus(db, actor, ct);
        if (refresh) return await store.Refresh(input, t => VisionPlusReauthorize(actor, "Oku", version, t), ct);
        (Allevik.Platform.Application.VisionPlusDocument Document, bool Return)? request = null;
        Allevik.Platform.Application.VisionPlusDocument? native = null;
        // NativeRequest returns the saved document with its return flag, or null. When it returns
        // a pair, the document is fetched again from VisionPlus and passed to Execute as native;
        // otherwise native stays null.
        if ((request = await store.NativeRequest(input, ct)) is { } saved)
        {
            native = await VisionPlusRemote(profile, http, client => client.Refresh(saved.Document, saved.Return, ct), ct);
            // Re-checked with Ekle after the remote fetch.
            await VisionPlusReauthorize(actor, "Ekle", version, ct);
        }
        return await store.Execute(input, t => VisionPlusReauthorize(actor, "Ekle", version, t), ct, native);
    }

    private async System.Threading.Tasks.Task<T> VisionPlusRemote<T>(System.Collections.Generic.Dictionary<string, object> profile, System.Net.Http.HttpClient? http, Func<VisionPlusClient, System.Threading.Tasks.Task<T>> action, System.Threading.CancellationToken ct)
    {
        // A supplied client belongs to the caller; otherwise one is created here and disposed.
        using var owned = http is null ? new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) } : null;
        // Rule errors pass through unchanged, and a VisionPlusMappingException becomes a 422 rule
        // error with the same message.
        try
        {
            var client = new VisionPlusClient(new IntegrationSoapClient(http ?? owned!), profile);
            // Every action runs after a fresh login on the same client.
            await client.Login(ct);
            return await action(client);
        }
        catch (Allevik.Platform.Application.CardRuleException) { throw; }
        catch (VisionPlusMappingException exception) { throw new Allevik.Platform.Application.CardRuleException(exception.Message, 422); }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or System.Xml.XmlException or System.OperationCanceledException)
        {
            // A cancellation of this request propagates. An OperationCanceledException without it,
            // such as an HttpClient timeout, falls through to the 502 below.
            if (ct.IsCancellationRequested) throw;
            throw new Allevik.Platform.Application.CardRuleException("VisionPlus bağlantısı veya servis yanıtı alınamadı. Bağlantı tanımını kontrol edin.", 502);
        }
    }

    internal async System.Threading.Tasks.Task<object> VisionPlusEditNumber(VisionPlusEdit input, System.Threading.CancellationToken ct)
    {
        var actor = await VisionPlusAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var profile = await FourIntegrationCompany.Read(system, actor.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct);
        var version = FourIntegrationCompany.Version(profile);
        var store = await VisionPlus(db, actor, ct);
        return await store.Edit(input, t => VisionPlusReauthorize(actor, "Ekle", version, t), ct);
    }
}
