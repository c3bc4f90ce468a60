/*
 * Serves the consignment price-difference screen (code "2-2-16") over HTTP: it lists setup
 * options, lists and calculates differences, records exemptions, previews interest on an open
 * balance and bills the difference as a sales invoice. Each operation first checks a permission
 * through access, then runs its database work through WithStore, which resolves the caller's
 * company and opens a company connection. Calculate and Bill work inside serializable
 * transactions. Bill recomputes the figures inside its transaction and compares a version token
 * with the one the client got from Calculate or InterestPreview. If they differ it rejects with
 * 409 instead of billing stale numbers.
 */
namespace Allevik.Platform.Server;

using System.Data;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

internal sealed class ConsignmentDifferenceService(FormMenu menu, AccountingAuditService authorization, CrmAccess access, ErpDatabaseSettings settings, InvoiceEditorService invoices)
{
    /// <summary>
    /// Screen code used for every permission check, for authorization.Access and as the source code
    /// of generated invoices.
    /// </summary>
    const string Code = "2-2-16";

    /// <summary>
    /// Reads the company row from the system database for the caller's company, then opens the
    /// company database. It hands the action both a store and the raw connection and context, so
    /// the action can run transactions and SQL on the same connection the store uses. Both
    /// connections are disposed only after the action's task completes.
    /// </summary>
    async Task<T> WithStore<T>(Func<ConsignmentDifferenceStore, SqlConnection, BankContext, Task<T>> action, CancellationToken ct)
    {
        var (context, writable) = await authorization.Access(Code, ct, true);
        using var erp = menu.SistemBaglantisiOlustur();
        await erp.OpenAsync(ct);
        var rows = await SqlRowReader.Read(erp, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", context.CompanyId));
        // Single throws if the company id matches no row or more than one.
        var company = rows.Single();
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await action(new(connection, context, settings.CommandTimeoutSeconds, writable, company), connection, context);
    }

    /// <summary>
    /// Returns empty project and service lists and an interest of 0 in demo mode, because both
    /// database blocks are skipped.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        await access.Demand(Code, "Oku", ct);
        var projects = new List<Dictionary<string, object?>>(); var services = new List<Dictionary<string, object?>>(); var interest = 0m;
        if (!authorization.Demo)
        {
            // Only the connection and context are used here; the store argument is ignored.
            await WithStore(async (_, connection, context) =>
            {
                projects = await SqlRowReader.Read(connection, null, "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company ORDER BY Kodu", settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
                using var command = connection.CreateCommand();
                // The fragment returned for alias "m" is appended to the WHERE clause below, so it
                // must be built on this same command before the text is set.
                var filter = MaterialService.Scope(command, context.Access, "m");
                // Turu=4 and Aktif=1 match the filter Bill uses when it locks the chosen service
                // card, so a service offered here can be billed.
                command.CommandText = "SELECT m.MalzemeId id,m.Kodu code,m.Adi name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu=4 AND m.Aktif=1 AND " + filter + " ORDER BY m.Kodu";
                command.Parameters.AddWithValue("@company", context.Company);
                await using var reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct)) services.Add(new() { ["id"] = reader.GetInt32(0), ["code"] = reader.GetString(1), ["name"] = reader.GetString(2) });
                return true;
            }, ct);
        }
        if (!authorization.Demo)
        {
            using var erp = menu.SistemBaglantisiOlustur(); await erp.OpenAsync(ct);
            var rows = await SqlRowReader.Read(erp, null, "SELECT AylikValorFaizOrani FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
            // A null monthly rate becomes 0. Below it is sent as an invariant-culture string, so
            // the decimal separator is always a dot.
            var row = rows.Single(); interest = Convert.ToDecimal(row.GetValueOrDefault("AylikValorFaizOrani") ?? 0);
        }
        // The canEdit and canAdd flags mirror the Duzenle and Ekle checks that Exemption and Bill
        // enforce on the server.
        return new { scope = access.Scope, demo = authorization.Demo, projects, services, interest = interest.ToString(CultureInfo.InvariantCulture), permissions = new { canEdit = await access.Allowed(Code, "Duzenle", ct), canAdd = await access.Allowed(Code, "Ekle", ct) } };
    }

    internal Task<object> List(ConsignmentQuery input, CancellationToken ct) => WithStore(async (store, connection, _) => await store.List(input, ct), ct);

    internal async Task<object> Calculate(ConsignmentCalculate input, CancellationToken ct)
    {
        await access.Write(Code, "Oku", input.Scope, ct);
        return await WithStore(async (store, connection, _) =>
        {
            // The serializable isolation keeps the rows read by the calculation stable until
            // commit, so the returned version matches what was stored.
            var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var tx = (SqlTransaction)transaction;
            try
            {
                var (rows, version) = await store.Calculate(input, tx, ct);
                await tx.CommitAsync(ct);
                // total sums KapananFarkTutari with nulls as 0; rows of 10.5 and 4.5 give "15.0".
                return (object)new { rows = AccountingAuditService.Wire(rows), version, total = rows.Sum(r => Convert.ToDecimal(r.GetValueOrDefault("KapananFarkTutari") ?? 0)).ToString(CultureInfo.InvariantCulture) };
            }
            finally { if (tx is not null) tx.Dispose(); }
        }, ct);
    }

    internal async Task<object> Exemption(ConsignmentExemption input, CancellationToken ct)
    {
        // Needs the Duzenle permission rather than Oku because it changes stored data.
        await access.Write(Code, "Duzenle", input.Scope, ct);
        await WithStore(async (store, connection, _) => { await store.Exemption(input, ct); return true; }, ct);
        return new { saved = true };
    }

    internal async Task<object> InterestPreview(ConsignmentBill input, CancellationToken ct)
    {
        await access.Write(Code, "Oku", input.Scope, ct);
        // The check runs before any connection is opened, so a missing date costs no database
        // work.
        if (input.BalanceDate is null) throw new ArgumentException("Bakiye tarihi seçiniz.");
        return await WithStore(async (store, connection, _) =>
        {
            // Read without a transaction; Bill repeats this read inside one and compares versions.
            var movements = await store.Movements(new(input.CustomerId, input.ProjectId), null, ct);
            var date = input.BalanceDate.Value;
            // Only movements with a DateTime Tarih on or before the balance date count, as debit
            // minus credit. Example: debit 1000 on 1 March and credit 400 on 10 March give 1000
            // for a 5 March balance date and 600 for 15 March.
            var balance = movements.Where(r => r["Tarih"] is DateTime d && DateOnly.FromDateTime(d) <= date).Sum(r => Convert.ToDecimal(r.GetValueOrDefault("Borc") ?? 0) - Convert.ToDecimal(r.GetValueOrDefault("Alacak") ?? 0));
            // The version covers all movements, not just the dated ones, so any new or changed
            // movement invalidates the preview.
            return (object)new { balance = balance.ToString(CultureInfo.InvariantCulture), amount = ConsignmentDifferenceRules.Interest(balance, input.InterestRate).ToString(CultureInfo.InvariantCulture), version = MerchStore.Version(movements) };
        }, ct);
    }

    internal async Task<object> Bill(ConsignmentBill input, CancellationToken ct)
    {
        await access.Write(Code, "Ekle", input.Scope, ct);
        // Rejects zero or negative amounts and a missing service before opening any connection.
        if (input.Amount <= 0 || input.ServiceId <= 0) throw new ArgumentException("Hizmet kartı ve pozitif fark tutarı giriniz.");
        return await WithStore(async (store, connection, context) =>
        {
            const int cmd = 1;
            var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var tx = (SqlTransaction)transaction;
            try
            {
                // Movements are read again inside the transaction so the version checks below
                // compare against locked, current data.
                var movements = await store.Movements(new(input.CustomerId, input.ProjectId), tx, ct);
                List<Dictionary<string, object?>> rows = new();
                // The due date defaults to today; the interest path replaces it with the balance
                // date.
                var due = DateTime.Today; string description;
                if (input.Interest)
                {
                    if (input.BalanceDate is null) throw new ArgumentException("Bakiye tarihi seçiniz.");
                    due = input.BalanceDate.Value.ToDateTime(TimeOnly.MinValue);
                    // due is midnight of the balance date, so d.Date <= due includes the same days
                    // as InterestPreview's DateOnly comparison.
                    var balance = movements.Where(r => r["Tarih"] is DateTime d && d.Date <= due).Sum(r => Convert.ToDecimal(r.GetValueOrDefault("Borc") ?? 0) - Convert.ToDecimal(r.GetValueOrDefault("Alacak") ?? 0));
                    if (MerchStore.Version(movements) != input.Version) throw new CardRuleException("Hareketler değişti. Listeyi yenileyin.", 409);
                    // The recomputed interest must equal the client's amount exactly, so the
                    // invoice always carries the figure the user previewed.
                    if (ConsignmentDifferenceRules.Interest(balance, input.InterestRate) != input.Amount) throw new CardRuleException("Borç bakiyesi veya faiz tutarı değişti. Yeniden hesaplayın.", 409);
                    description = $"Kalan Borç Faiz Fiyat Farkı - Bakiye Tarihi: {due:dd.MM.yyyy} | Borç: {balance:N2} | Oran: %{input.InterestRate:N2}";
                }
                else
                {
                    // Recalculates within this transaction using the current movement version,
                    // then compares its version with the one the client got from Calculate.
                    var calculation = await store.Calculate(new(input.Scope, input.CustomerId, input.ProjectId, input.CollectionId, MerchStore.Version(movements)), tx, ct);
                    if (calculation.Item2 != input.Version) throw new CardRuleException("Hesaplama girdileri değişti. Yeniden hesaplayın.", 409);
                    rows = calculation.Item1;
                    if (rows.Count == 0) throw new ArgumentException("Önce konsinye farkı hesaplaması yapınız.");
                    description = "Konsinye Fiyat Farkı";
                }
                // UPDLOCK and HOLDLOCK keep the service card locked until commit. A card from
                // another company, inactive or not Turu=4, yields no row and is treated as access
                // denied.
                var serviceRows = await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company AND Turu=4 AND Aktif=1", settings.CommandTimeoutSeconds, ct, ("@id", input.ServiceId), ("@company", context.Company));
                var service = serviceRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // One line of quantity 1 at the billed amount, using the card's unit, VAT rate and
                // name. A negative or zero project id is clamped to 0, and the description is
                // stored on the line.
                var line = new InvoiceLineInput(0, input.ServiceId, Convert.ToString(service.GetValueOrDefault("Brm1")) ?? string.Empty, 1m, input.Amount, Convert.ToDecimal(service.GetValueOrDefault("Kdv") ?? 0), new decimal[6], Convert.ToString(service.GetValueOrDefault("Adi")) ?? "", 1, cmd, new(Math.Max(0, input.ProjectId), 0, 0, "", 0, 0, description, "", "", "", "", "", "", "", 0, null, false, null));
                // Issued today with the chosen due date, passing the client's confirmations and
                // the screen code through to the invoice generator.
                var invoice = await invoices.GeneratedSales(connection, tx, input.CustomerId, 9, DateTime.Today, due, new[] { line }, description, "", false, input.Confirmations, ct, Code);
                // Stamps the project onto the new document only when a project was chosen.
                if (input.ProjectId > 0) await SqlRowReader.Read(connection, tx, "UPDATE dbo.Belgeler SET IlkProjeId=@project WHERE BelgeId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", invoice.id), ("@project", input.ProjectId), ("@company", context.Company));
                if (!input.Interest)
                {
                    // Marks the collection movement as having had its difference billed and links
                    // it to the new invoice, so it is tied to this invoice.
                    await SqlRowReader.Read(connection, tx, "UPDATE dbo.CariHareketleri SET KonsinyeFarkiDonuldu=1,KonsinyeFarkiDonulenFaturaId=@invoice WHERE ID=@id AND CariId=@customer AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@invoice", invoice.id), ("@id", input.CollectionId), ("@customer", input.CustomerId), ("@company", context.Company));
                    // Only rows tied to a document line with a positive closed difference are
                    // written back.
                    foreach (var row in rows.Where(r => Convert.ToInt32(r.GetValueOrDefault("BelgeDetayId") ?? 0) > 0 && Convert.ToDecimal(r.GetValueOrDefault("KapananFarkTutari") ?? 0) > 0))
                    {
                        // Unit price is the closed amount over the line quantity, with 0 quantity
                        // treated as 1; 150 over 3 gives 50.
                        var id = Convert.ToInt32(row["BelgeDetayId"]); var amount = Convert.ToDecimal(row["KapananFarkTutari"]); var qty = Convert.ToDecimal(row.GetValueOrDefault("Miktar") ?? 0); if (qty == 0) qty = 1; var price = amount / qty;
                        // Locks the original line; Single throws if it is not found in this
                        // company, which rolls the whole bill back.
                        var current = await SqlRowReader.Read(connection, tx, "SELECT BelgeId,MalzemeId FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company));
                        var previous = current.Single();
                        await SqlRowReader.Read(connection, tx, "UPDATE dbo.BelgeDetaylari SET YansiyanFiyatFarkiHizmetBedeliGelirleri=@amount,YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat=@price WHERE ID=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company), ("@amount", amount), ("@price", price));
                        var history = new Dictionary<string, object?> { ["BelgeDetayId"] = id, ["BelgeId"] = previous["BelgeId"], ["MalzemeId"] = previous["MalzemeId"], ["YansiyanHizmetFaturasiId"] = invoice.id, ["YansiyanFiyatFarkiHizmetBedeliGelirleri"] = amount, ["YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"] = price };
                        // Adds a history row linking the line, its document, material and the new
                        // invoice with the amount and price just written.
                        await SqlRecordWriter.Write(connection, tx, "BelgeDetayFarkHizmetYansitmaGelirleri", "Id", 0, history, settings.CommandTimeoutSeconds, ct);
                    }
                }
                // Logged inside the transaction, so the log entry is rolled back with the invoice
                // if anything fails before commit.
                await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 2, 16, invoice.id, "Konsinye fark faturası", true, ct);
                await tx.CommitAsync(ct); return (object)invoice;
            }
            finally { if (tx is not null) tx.Dispose(); }
        }, ct);
    }

    /// <summary>
    /// Every route wraps its call in AccountingAuditService.Result. The interest preview takes the
    /// same ConsignmentBill body as billing, so the client can send one payload to both.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/consignment-difference/options", async (ConsignmentDifferenceService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Options(ct)));
        app.MapGet("/api/consignment-difference", async ([AsParameters] ConsignmentQuery input, ConsignmentDifferenceService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.List(input, ct)));
        app.MapPost("/api/consignment-difference/calculate", async (ConsignmentCalculate input, ConsignmentDifferenceService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/consignment-difference/exemption", async (ConsignmentExemption input, ConsignmentDifferenceService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Exemption(input, ct)));
        app.MapPost("/api/consignment-difference/bill", async (ConsignmentBill input, ConsignmentDifferenceService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Bill(input, ct)));
        app.MapPost("/api/consignment-difference/interest", async (ConsignmentBill input, ConsignmentDifferenceService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.InterestPreview(input, ct)));
    }
}
