/*
 * Imports KolayBi invoices. KolayBiAccess builds the import context from the session department,
 * KolayBiSettings wraps the stored connection parameters, and KolayBiStore creates the importer
 * with the user's MobilTemsilciId. KolayBiList fetches invoices from the provider and re-checks
 * both the scope and that the parameters did not change during the remote call. It then plans each
 * invoice inside a serializable transaction that is always rolled back, so listing stores nothing
 * except the remembered create-customers choice. KolayBiRun checks the department and passes the
 * command to the importer with a re-authorizing callback.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string KolayBiProgram="98-014-14";
    /// <summary>
    /// Built the same way as ElektraAccess: program right via DemandIntegration, session department
    /// and customer scope, with no option check.
    /// </summary>
    private async System.Threading.Tasks.Task<IntegrationImportContext> KolayBiAccess(string permission,System.Threading.CancellationToken ct)
    {
        var actor=await DemandIntegration(KolayBiProgram,permission,ct);
        return new(formMenu.SirketNo,formMenu.AktifSirket.Id,actor.Id,actor.UserName,actor.DisplayName,formMenu.BolumNo,await identityService.CustomerScopeAsync(actor,formMenu.SirketNo,ct),KolayBiProgram);
    }
    private KolayBiParameters KolayBiSettings(Microsoft.Data.SqlClient.SqlConnection c,IntegrationImportContext context)=>new(c,context,databaseSettings.CommandTimeoutSeconds,dataProtection.CreateProtector("Allevik.Integrations.KolayBi.Settings.v1"));
    /// <summary>
    /// Reads the user's MobilTemsilciId from the system database; Single throws if the user row is
    /// missing or duplicated.
    /// </summary>
    private async System.Threading.Tasks.Task<KolayBiImportStore> KolayBiStore(Microsoft.Data.SqlClient.SqlConnection c,IntegrationImportContext context,System.Threading.CancellationToken ct)
    {
        try
        {
            using var system=formMenu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
            var rows=await SqlRowReader.Read(system,null,"SELECT MobilTemsilciId FROM dbo.Kullanicilar WHERE ID=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",context.UserId));
            var user=rows.Single();
            return new(c,context,databaseSettings.CommandTimeoutSeconds,dataProtection.CreateProtector("Allevik.Integrations.KolayBi.Import.v1"),OrderImportService.Int(user,"MobilTemsilciId"));
        }
        catch(Microsoft.Data.SqlClient.SqlException exception) when(exception.Number is 207 or 208)
        {
            // SQL Server errors 207 and 208 (invalid column name, invalid object name) are
            // reported as a request to run the database update instead of as a raw SQL error.
            throw new Allevik.Platform.Application.CardRuleException("Veritabanı güncelleme çalıştırınız.");
        }
    }

    internal async System.Threading.Tasks.Task<object> KolayBiContext(System.Threading.CancellationToken ct)
    {
        var context=await KolayBiAccess("Oku",ct);
        using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var user=await identityService.FindAsync(context.UserId,ct)??throw new ErpAccessDeniedException();
        var warehouses=await SqlRowReader.Read(c,null,"SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID",databaseSettings.CommandTimeoutSeconds,ct,("@company",context.Company));
        // The preferences give the remembered create-customers choice and whether preferences are
        // available at all.
        var preferences=await new WebPreferencesStore(formMenu,databaseSettings,configuration).Read(ct);
        // The default range runs from the first of the current month to today; e.g. on the 15th it
        // covers days 1 to 15.
        return new
        {
            create=preferences.Values.KolayBiCreateCustomers,available=preferences.Available,scope=context.Scope,
            edit=await identityService.CustomerPermission(user,"Ekle",ct,KolayBiProgram),parameterUpdate=await identityService.CustomerPermission(user,"Duzenle",ct,KolayBiProgram),
            parameters=KolayBiParameters.View(await KolayBiSettings(c,context).Read(ct),context.Scope),
            warehouses=warehouses.Where(r=>OrderImportService.Allowed(r,context.Access,false)).Select(r=>new{code=r["AmbarKodu"],name=r["Adi"]}),
            end=DateTime.Today.ToString("yyyy-MM-dd"),start=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1).ToString("yyyy-MM-dd")
        };
    }
    /// <summary>
    /// Saves connection parameters under Duzenle. The store's callback re-checks Duzenle and
    /// compares scopes before it writes.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> KolayBiSaveParameters(KolayBiParameterSave input,System.Threading.CancellationToken ct)
    {
        var context=await KolayBiAccess("Duzenle",ct);
        using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await KolayBiSettings(c,context).Save(input,ct,async token=>
        {
            var expected=context.Scope;var current=await KolayBiAccess("Duzenle",token);
            OperationAuthorityScope.Demand(expected,current.Scope);
        });
    }
    internal async System.Threading.Tasks.Task<object> KolayBiList(KolayBiListCommand input,System.Threading.CancellationToken ct)
    {
        var context=await KolayBiAccess("Oku",ct);
        // A scope mismatch means the form was opened for another user or company, so listing stops
        // before any remote call.
        if(input.Scope!=context.Scope)throw new Allevik.Platform.Application.CardRuleException("Şirket/kullanıcı değişti. Formu yeniden açın.");
        using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=KolayBiSettings(c,context);
        var oldParameters=await store.Read(ct);
        // The client uses the production endpoint constant with the stored service address,
        // channel and key.
        var client=new KolayBiClient(KolayBiClient.Production,OrderImportService.Text(oldParameters,"ServisAdresi"),OrderImportService.Text(oldParameters,"Kanal"),store.Key(oldParameters));
        var providerInvoices=await client.List(input.Start,input.End,ct,input.InvoiceType);
        // Authority is re-derived after the remote call, which may be long, and must still have
        // the same scope.
        var after=await KolayBiAccess("Oku",ct);
        OperationAuthorityScope.Demand(context.Scope,after.Scope);
        // The parameter version from before the call must equal a fresh read. For example, if a
        // new key is saved meanwhile, the listing fails instead of combining old invoices with new
        // settings.
        var before=CashCardStore.Version(oldParameters);
        var currentParameters=await store.Read(ct);
        if(before!=CashCardStore.Version(currentParameters))throw new Allevik.Platform.Application.CardRuleException("KolayBi bağlantı tanımı değişti. Yeniden listeleyin.");
        var importer=await KolayBiStore(c,context,ct);
        var rows=new List<object>();
        // Serializable isolation gives the planning queries a consistent view. The transaction is
        // rolled back after the loop, so no plan is kept.
        using var transaction=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct) as Microsoft.Data.SqlClient.SqlTransaction;
        // If planning an invoice throws ErpAccessDeniedException, the invoice is skipped without
        // an entry.
        foreach(var remote in providerInvoices)
        {
            try
            {
                // Each invoice is planned against the parameters read before the call, which have
                // just been shown equal to the current ones.
                var plan=await importer.Plan(remote,oldParameters,transaction,ct,false,input.CreateCustomers);
                // An invoice is preselected only when it is neither registered yet nor cancelled.
                rows.Add(new{invoice=remote,source=importer.Source(remote,oldParameters,input.CreateCustomers),registered=plan.Existing is not null,plan.Error,selected=plan.Existing is null&&!remote.Cancelled});
            }
            catch(ErpAccessDeniedException){}
        }
        await transaction.RollbackAsync(ct);
        // The create-customers choice is remembered only after the listing has succeeded.
        await new WebPreferencesStore(formMenu,databaseSettings,configuration).SaveKolayBiCreateCustomers(input.CreateCustomers,ct);
        return new{items=rows};
    }
    internal async System.Threading.Tasks.Task<object> KolayBiRun(KolayBiImportCommand input,bool execute,System.Threading.CancellationToken ct)
    {
        // A preview needs Oku; execution needs Ekle.
        var context=await KolayBiAccess(execute?"Ekle":"Oku",ct);
        // The department checked is the session one from the context.
        await IntegrationDepartment(context,context.Department,ct);
        using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var parameters=await KolayBiSettings(c,context).Read(ct);
        var company=await IntegrationCompany(ct);
        var importer=await KolayBiStore(c,context,ct);
        // The callback repeats Ekle, the department check and the scope comparison each time the
        // importer invokes it.
        return await importer.Run(input,parameters,company,execute,ct,async token=>
        {
            var fresh=await KolayBiAccess("Ekle",token);
            await IntegrationDepartment(fresh,fresh.Department,token);
            OperationAuthorityScope.Demand(context.Scope,fresh.Scope);
        });
    }
}
