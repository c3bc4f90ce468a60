/*
 * Sends ERP invoice rows of one category to the Koska service, or lists records Koska already
 * holds. KoskaRun holds the store lock for the whole run, reads the company's Koska connection
 * record and logs in. It then re-checks authority, and that the connection record is unchanged, at
 * several points before calling the remote side. When sending, it builds the batch, rebuilds it
 * after login and requires both to serialize identically, then writes START, the outcome or an
 * uncertain result to the audit trail under one attempt id. When listing, it narrows remote
 * records to the caller's permitted invoices and the company's customer number.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string KoskaProgram = "98-014-07";

    /// <summary>
    /// Every Koska call, whether listing or sending, runs under the Oku permission via
    /// FinancialExportAccess.
    /// </summary>
    private System.Threading.Tasks.Task<IntegrationExportContext> DemandKoska(System.Threading.CancellationToken ct)
        => FinancialExportAccess(KoskaProgram, ct);

    /// <summary>
    /// Scope string in the form "user:companyId:company"; e.g. user 5 in company row 2 with code 01
    /// gives "5:2:01". Clients must send it back to KoskaRun.
    /// </summary>
    private static string KoskaScope(IntegrationExportContext c)
        => $"{c.UserId}:{c.CompanyId}:{c.Company}";

    /// <summary>
    /// Rebuilds the export context and passes the original and fresh Bank values to
    /// OperationAuthorityScope.Demand.
    /// </summary>
    private async System.Threading.Tasks.Task ReauthorizeKoska(IntegrationExportContext expected, System.Threading.CancellationToken ct)
    {
        var actor = await DemandKoska(ct);
        OperationAuthorityScope.Demand(expected.Bank, actor.Bank);
    }

    internal async System.Threading.Tasks.Task<object> KoskaContext(WebPreferencesStore preferences, System.Threading.CancellationToken ct)
    {
        var context = await DemandKoska(ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var categories = await SqlRowReader.Read(db, null, "SELECT Kategorikodu id,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Kategorikodu", databaseSettings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Metadata supplies the provider user name, the customer number and whether a password is
        // stored; the password itself is not returned.
        var profile = await KoskaCompany.Metadata(system, context.Bank, databaseSettings.CommandTimeoutSeconds, ct);
        // create is always true, and the range defaults to the first of the current month through
        // today.
        return new
        {
            scope = KoskaScope(context), categories,
            category = (await preferences.Read(ct)).Values.KoskaCategory,
            provider = profile.UserName, erpUser = context.UserName, account = profile.CustomerNo,
            credentialSet = profile.PasswordSet, create = true, start = new DateTime(OrderImportService.Today.Year, OrderImportService.Today.Month, 1).ToString("yyyy-MM-dd"), end = OrderImportService.Today.ToString("yyyy-MM-dd"),
            fields = Allevik.Platform.Application.KoskaInvoice.Fields
        };
    }

    internal async System.Threading.Tasks.Task<object> KoskaRun(KoskaCommand input, bool send, WebPreferencesStore preferences, System.Threading.CancellationToken ct)
    {
        var context = await DemandKoska(ct);
        // A scope from another session is denied before any validation.
        if (input.Scope != KoskaScope(context)) throw new ErpAccessDeniedException();
        // Start must be set and not before 1753, the lower bound of SQL Server datetime. End is
        // checked only when sending, where it must be set and not before Start; listing uses Start
        // alone.
        if (input.Start == default || input.Start.Year < 1753 || send && (input.End == default || input.End.Date < input.Start.Date)) throw new System.ArgumentException("Koska tarih aralığını kontrol edin.");
        // Sending needs a category of at most 100 characters.
        if (send && string.IsNullOrWhiteSpace(input.Category)) throw new System.ArgumentException("Kategori seçilmemiş.");
        if (send && input.Category?.Length > 100) throw new System.ArgumentException("Kategori kodu geçersiz.");

        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new KoskaStore(db, context.Bank, databaseSettings.CommandTimeoutSeconds, context.AllowHidden);
        // Every exit after this point goes through the finally block, which releases the lock.
        await store.Lock(ct);
        try
        {
            using var system = formMenu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // The connection record is read once here and compared with later reads to detect
            // changes.
            var connection = await KoskaCompany.Read(system, context.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct, true);
            // The category must exist in the selected company; this is checked before the category
            // is remembered.
            if (send && (await SqlRowReader.Read(db, null, "SELECT Kategorikodu FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company AND Kategorikodu=@category", databaseSettings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@category", input.Category))).Count == 0) throw new System.ArgumentException("Seçili şirkette kategori bulunamadı.");
            if (send) await preferences.SaveKoskaCategory(input.Category, ct);

            // Listing uses an empty row set and an empty batch, so both modes can share the
            // variables below.
            var rows = send ? await store.Rows(input.Start, input.End, input.Category, ct) : [];
            // MapRows splits rows into invoices and errors; rows with errors are not sent but are
            // reported.
            var batch = send ? Allevik.Platform.Application.KoskaInvoice.MapRows(rows, connection.CustomerNo, connection.CompanyTitle) : new Allevik.Platform.Application.KoskaBatch([], []);
            var invoices = batch.Rows;

            // Redirects are disabled, and each call may take up to three minutes.
            using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(3) };
            var client = new KoskaClient(http, connection);
            await client.Login(ct);
            // Login may take time, so authority and the connection record are checked again right
            // after it.
            await ReauthorizeKoska(context, ct);
            var outboundConnection = await KoskaCompany.Read(system, context.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct, true);
            if (connection != outboundConnection) throw new Allevik.Platform.Application.CardRuleException("Koska şirket bağlantısı değişti. Ekranı yenileyin.");
            if (send)
            {
                // The rows are read again after login and mapped the same way. Any difference in
                // the serialized batch means ERP data changed, and the send is refused.
                var fresh = await store.Rows(input.Start, input.End, input.Category, ct);
                var exact = Allevik.Platform.Application.KoskaInvoice.MapRows(fresh, connection.CustomerNo, connection.CompanyTitle);
                if (System.Text.Json.JsonSerializer.Serialize(exact) != System.Text.Json.JsonSerializer.Serialize(batch)) throw new Allevik.Platform.Application.CardRuleException("ERP fatura satırları işlem hazırlanırken değişti. Yeniden gönderin.");
            }
            if (!send)
            {
                // Listing asks Koska for records from Start and re-checks authority after the
                // remote call.
                var items = await client.List(input.Start, ct);
                await ReauthorizeKoska(context, ct);
                if (!context.Access.Unrestricted)
                {
                    // For restricted users, every row visible to the caller, with no date or
                    // category filter, supplies the permitted (ID, BelgeNo) pairs.
                    var scopeRows = await store.Rows(null, null, null, ct);
                    var permitted = scopeRows.Select(r => (Convert.ToInt32(r["ID"]), Convert.ToString(r["BelgeNo"])!)).ToHashSet();
                    // A remote record is kept only if its RowNum is an int and (RowNum, InvoiceNo)
                    // is one of those pairs; e.g. (17,"A-5") is kept only when ERP row 17 has
                    // document number A-5.
                    items = items.Where(r => r.GetValueOrDefault("RowNum") is int row && permitted.Contains((row, Convert.ToString(r.GetValueOrDefault("InvoiceNo")))! )).ToList();
                }
                // Records with an empty CustomerNo or with the company's own number are kept;
                // records of other accounts are dropped.
                items = items.Where(r => string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("CustomerNo"))) || Convert.ToString(r.GetValueOrDefault("CustomerNo"))==connection.CustomerNo).ToList();
                return new { items, message = $"{items.Count} Koska kaydı getirildi." };
            }
            // A 32-character hex id ties together all audit entries of this send.
            var attempt = Guid.NewGuid().ToString("N");
            await store.Audit(attempt, "START", ct);
            // dispatched is set just before Save is called. It separates failures known to have
            // sent nothing from failures whose outcome is unknown.
            var dispatched = false;
            KoskaResult result;
            try
            {
                await ReauthorizeKoska(context, ct);
                // The connection record is read one last time, just before dispatch.
                var beforeDispatch = await KoskaCompany.Read(system, context.Bank, databaseSettings.CommandTimeoutSeconds, dataProtection, ct, true);
                if (connection != beforeDispatch) throw new Allevik.Platform.Application.CardRuleException("Koska bağlantısı gönderimden önce değişti. Yeniden deneyin.");
                dispatched = true;
                result = await client.Save(invoices, ct);
            }
            catch (Exception)
            {
                // The failure is audited as UNKNOWN after dispatch or as ABORTED before it.
                // CancellationToken.None lets a cancelled request still be recorded, and SQL
                // errors from this write are swallowed so they do not hide the original failure.
                try { await store.Audit(attempt, dispatched ? "UNKNOWN" : "ABORTED", System.Threading.CancellationToken.None); } catch (Microsoft.Data.SqlClient.SqlException) { }
                // Before dispatch, the original exception propagates unchanged.
                if (!dispatched) throw;
                // After dispatch the outcome cannot be known, so a 502 tells the user to check
                // with the list action; nothing is retried.
                throw new Allevik.Platform.Application.CardRuleException("Koska gönderiminin sonucu belirsiz. Kayıtları Getir ile kontrol edebilirsiniz; otomatik tekrar yapılmadı.", 502);
            }
            var auditWarning = "";
            // The final outcome is audited. If that write fails, the response carries a warning
            // instead of failing, since Koska has already answered.
            try { await store.Audit(attempt, result.Success ? "SUCCESS" : "REJECTED", System.Threading.CancellationToken.None); }
            catch (Microsoft.Data.SqlClient.SqlException) { auditWarning = "Kesin Koska yanıtı alındı ancak sonuç işlem günlüğüne yazılamadı. Kayıtları Getir ile kontrol edebilirsiniz."; }
            // The message prefix depends on success and on skipped rows; e.g. a successful send of
            // 8 invoices with 2 mapping errors reports partial completion, 8 rows sent and 2
            // skipped.
            return new { success = result.Success, rows = invoices.Count, partial = batch.Errors.Count > 0, errors = batch.Errors, auditWarning, message = (result.Success ? batch.Errors.Count>0?"Koska aktarımı kısmen tamamlandı. ":"Koska aktarımı tamamlandı. " : "Koska aktarımı reddedildi. ") + result.Message + " · " + invoices.Count + " satır servise iletildi; " + batch.Errors.Count + " satır atlandı." };
        }
        finally { await store.Unlock(); }
    }
}
