/*
 * Lists Medica documents and transfers them through MedicaStore. Every entry point takes an export
 * context from MedicaAuthority and re-checks it through MedicaReauthorize, which compares the Bank
 * value of the original context with a fresh one. Listing re-checks after the remote call and
 * again after the previews. Execute, refresh and edit run in the store with that re-check as their
 * callback.
 */
namespace Allevik.Platform.Server;

using System.Text.Json;

internal sealed partial class IntegrationService
{
    private const string MedicaProgram = "98-014-08";
    /// <summary>
    /// The operation is passed as the permission; FinancialExportAccess adds the hidden-document
    /// flag and the option versions.
    /// </summary>
    private System.Threading.Tasks.Task<IntegrationExportContext> MedicaAuthority(string operation, System.Threading.CancellationToken ct)
        => FinancialExportAccess(MedicaProgram, ct, operation);

    private async System.Threading.Tasks.Task MedicaReauthorize(IntegrationExportContext actor, string operation, System.Threading.CancellationToken ct)
    {
        var expected = actor.Bank;
        var current = await MedicaAuthority(operation, ct);
        OperationAuthorityScope.Demand(expected, current.Bank);
    }

    private MedicaStore Medica(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext actor)
        => new(db, actor, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Medica.v1"));

    internal async System.Threading.Tasks.Task<object> MedicaContext(System.Threading.CancellationToken ct)
    {
        var actor = await MedicaAuthority("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var lists = new Dictionary<string, object[]>();
        // Three fixed tuples of (table, key column, code column, name column) produce the bank,
        // cash and POS lists.
        foreach (var (table, key, code, name) in new[] { ("BankaHesaplari", "ID", "HesapKodu", "HesapAdi"), ("KasaKartlari", "ID", "KasaKodu", "Adi"), ("VisaPoslar", "PosId", "Kodu", "Adi") })
        {
            // Table and key names come only from the tuples above, never from input.
            var rows = await SqlRowReader.Read(db, null, $"SELECT * FROM dbo.[{table}] WHERE SirketKodu=@company ORDER BY [{key}]", databaseSettings.CommandTimeoutSeconds, ct, ("@company", actor.Company));
            // Rows hidden from the caller are dropped by IntegrationExportScope.Visible; id and
            // currency are read as numbers and cast to int.
            lists[table] = rows.Where(row => IntegrationExportScope.Visible(row, actor.Access, actor.AllowHidden)).Select(row => (object)new { id = (int)IntegrationRecordValues.N(row, key), code = IntegrationRecordValues.S(row, code), name = IntegrationRecordValues.S(row, name), currency = (int)IntegrationRecordValues.N(row, "DovizTuru") }).ToArray();
        }
        await MedicaReauthorize(actor, "Oku", ct);
        // Modes 0 and 1 are offered, and the range defaults to the last three days.
        return new { create = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Ekle", ct, MedicaProgram), hidden = actor.AllowHidden, banks = lists["BankaHesaplari"], cash = lists["KasaKartlari"], pos = lists["VisaPoslar"], end = OrderImportService.Today, start = OrderImportService.Today.AddDays(-3), modes = new[] { new { id = 0, name = "Tedavi" }, new { id = 1, name = "Tahsilat" } } };
    }

    internal async System.Threading.Tasks.Task<object> MedicaListDocuments(MedicaList input, System.Threading.CancellationToken ct, System.Net.Http.HttpClient? client = null)
    {
        var actor = await MedicaAuthority("Oku", ct);
        // Mode must be 0 or 1, and Start may not lie after End.
        if (input.Options is null || input.Mode is < 0 or > 1 || input.Start.Date > input.End.Date) throw new System.ArgumentException("Medica aktarım seçenekleri geçersiz.");
        // Hidden documents may be requested only by users allowed to see them.
        if (input.Options.Hidden && !actor.AllowHidden) throw new ErpAccessDeniedException();
        // Mode 1 requires a chosen POS and a positive id for every bank and cash entry; e.g. a
        // single bank id of 0 fails.
        if (input.Mode == 1 && (input.Options.Pos <= 0 || input.Options.Banks.Any(id => id <= 0) || input.Options.Cash.Any(id => id <= 0))) throw new System.ArgumentException("Lütfen tüm Kasa, Pos ve Banka alanlarını seçiniz.");
        // A supplied client belongs to the caller and is not disposed here. Otherwise one is
        // created with redirects off and a three-minute timeout, and disposed at the end.
        using var owned = client is null ? new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(3) } : null;
        var documents = await new MedicaClient(client ?? owned!).List(input.Token, input.Mode, input.Start, input.End, ct);
        // Authority is re-checked after the remote call, before ERP data is touched.
        await MedicaReauthorize(actor, "Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Medica(db, actor);
        var items = new List<object>();
        var errors = new List<string>();
        foreach (var document in documents)
        {
            // Failures do not stop the loop. Both access-denied and rule failures are reported in
            // errors together with the document reference.
            try { items.Add(await store.Preview(document, input.Options, ct)); }
            catch (ErpAccessDeniedException) { errors.Add(document.Reference + " · ERP eşlemeleri erişim kapsamı dışında; kayıt listelenmedi."); }
            catch (Allevik.Platform.Application.CardRuleException exception) { errors.Add(document.Reference + " · " + exception.Message); }
        }
        // A final re-check after the previews.
        await MedicaReauthorize(actor, "Oku", ct);
        return new { items, errors, message = items.Count + " Medica kaydı listelendi." };
    }

    internal async System.Threading.Tasks.Task<object> MedicaRun(MedicaExecute input, bool refresh, System.Threading.CancellationToken ct)
    {
        var actor = await MedicaAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Medica(db, actor);
        // Refresh and execute both need Ekle and use the same callback.
        return refresh
            ? await store.Refresh(input, t => MedicaReauthorize(actor, "Ekle", t), ct)
            : await store.Execute(input, t => MedicaReauthorize(actor, "Ekle", t), ct);
    }

    internal async System.Threading.Tasks.Task<object> MedicaEditNumber(MedicaEdit input, System.Threading.CancellationToken ct)
    {
        var actor = await MedicaAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await Medica(db, actor).Edit(input, t => MedicaReauthorize(actor, "Ekle", t), ct);
    }
}
