/*
 * Emails PDF copies of newly added invoices and orders, either to the customer's account address
 * or to a configured management address, using the first row of the bulk-message parameters. Each
 * enabled combination selects the company's unsent documents in a time window, renders each one
 * with the preferred email layout and hands it to the mail transport. A journal run is opened
 * before rendering and moves to Sending, then to Accepted, Failed or Unknown. After acceptance,
 * Mark sets the document's sent flag and writes a business log entry in one transaction. A failed
 * document is logged and skipped, while cancellation ends the whole pass.
 */
namespace Allevik.Platform.Server;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Timers;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Hosting;
using Allevik.Platform.Application;

internal sealed class AutomaticDocumentMailService(FormMenu menu, ErpDatabaseSettings settings,
    IReportSnapshotSource snapshots, IReportRenderer renderer, IReportMailTransport transport,
    MailReportDispatcher journal, ILogger<AutomaticDocumentMailService> logger, TimeProvider? clock = null)
{
    /// <summary>
    /// Returns without work when the parameter table is empty. The optional enabled callback is
    /// polled before every document, and a false answer ends the pass at once.
    /// </summary>
    internal async Task Process(SqlConnection c, BankContext context, CancellationToken ct, Func<CancellationToken, Task<bool>>? enabled = null)
    {
        var rows = await SqlRowReader.Read(c, null, "SELECT TOP(1) * FROM dbo.TopluMesajParametreleri ORDER BY Id", settings.CommandTimeoutSeconds, ct);
        var parameters = rows.SingleOrDefault();
        if (parameters is null)
        {
            return;
        }
        // Both branches produce an Istanbul wall-clock DateTime. An injected clock's UTC time is
        // converted to the Turkey Standard Time zone.
        var now = clock is null ? MailScheduleRules.IstanbulNow() : TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")).DateTime;
        // The window runs from midnight today to MailZamanAsimiDk minutes before now, with 30
        // minutes when the key is absent. At 14:00 with 30 it covers 00:00–13:30. At 00:10 the end
        // falls on the previous day, so nothing is selected.
        var minutes = Convert.ToInt32(parameters.GetValueOrDefault("MailZamanAsimiDk") ?? 30);
        var until = now.AddMinutes(-minutes);

        // Passes run in this order: invoices to customer, invoices to management, orders to
        // customer, orders to management.
        foreach (var order in new[] { false, true })
        {
            foreach (var management in new[] { false, true })
            {
                var enabledName = order
                    ? management ? "TumEklenenSiparislerYonetimeMailGonderilsin" : "TumEklenenSiparislerMailGonderilsin"
                    : management ? "TumEklenenFaturalarYonetimeMailGonderilsin" : "TumEklenenFaturalarMailGonderilsin";
                // A null or false flag skips the combination. Order mail to management is also
                // skipped when the order target address is empty.
                if (parameters.GetValueOrDefault(enabledName) is not true
                    || order && management && Convert.ToString(parameters.GetValueOrDefault("SiparislerGonderilecekMail")) == "")
                {
                    continue;
                }
                var table = order ? "Siparisler" : "Belgeler";
                var idField = order ? "SiparisId" : "BelgeId";
                var mailField = management ? "MailGonderildiYonetim" : "MailGonderildi";
                // Table, key and flag names come only from the fixed choices above, so they are
                // interpolated while company and times stay parameters. ISNULL counts a missing
                // flag as unsent.
                var documents = await SqlRowReader.Read(c, null, $"""
                    SELECT {idField} Id,Turu,No,CariId FROM dbo.{table}
                    WHERE SirketKodu=@company AND EklemeZamani>=@from AND EklemeZamani<=@until AND ISNULL({mailField},0)=0
                    ORDER BY {idField}
                    """, settings.CommandTimeoutSeconds, ct,
                    ("@company", context.Company), ("@from", now.Date), ("@until", until));
                foreach (var doc in documents)
                {
                    if (enabled is not null && !await enabled(ct))
                    {
                        return;
                    }
                    var id = Convert.ToInt32(doc["Id"]);
                    var kind = order ? "orders" : "invoices";
                    var occurrence = management ? "management" : "customer";
                    long? run = null;
                    var sending = false;
                    var accepted = false;
                    try
                {
                    var type = Convert.ToInt32(doc["Turu"]);
                    var reportType = AutomaticDocumentMailRules.LayoutType(order, type);
                    var module = order ? 5 : 3;
                    var snapshotType = AutomaticDocumentMailRules.SnapshotType(order, type);
                    var filter = new ReportPrintFilter(module, snapshotType, 0, false, null, 1, null, null, null, id);
                    var data = await snapshots.Read(filter, ct);
                    // An empty or missing address skips the document before any journal run
                    // exists.
                    var to = management
                        ? Convert.ToString(parameters.GetValueOrDefault(order ? "SiparislerGonderilecekMail" : "FaturalarGonderilecekMail")) ?? ""
                        : "";
                    if (!management)
                    {
                        var customer = (await SqlRowReader.Read(c, null,
                            "SELECT Email FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
                            settings.CommandTimeoutSeconds, ct, ("@id", doc["CariId"]), ("@company", context.Company))).SingleOrDefault();
                        to = Convert.ToString(customer?.GetValueOrDefault("Email")) ?? "";
                    }
                    if (string.IsNullOrWhiteSpace(to))
                    {
                        continue;
                    }
                    var recipients = ReportMailTransport.Parse(to);
                    // Candidate layouts belong to this company or to no company. Those with
                    // EmailStandartDesing=1 come first, then the lowest ID.
                    var layouts = await SqlRowReader.Read(c, null,
                        "SELECT TOP(1) Report FROM dbo.ReportsLayout WHERE Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL) ORDER BY CASE WHEN EmailStandartDesing=1 THEN 0 ELSE 1 END,ID",
                        settings.CommandTimeoutSeconds, ct, ("@module", filter.Module), ("@type", reportType), ("@company", context.Company));
                    var definition = layouts.SingleOrDefault();
                    // A missing or empty layout throws before a run exists, so the failure is only
                    // logged.
                    if (definition?["Report"] is not byte[] { Length: > 0 } legacyBytes)
                    {
                        throw new CardRuleException("E-posta rapor tasarımı tanımlanmamış.");
                    }
                    // A null run means no new attempt is recorded. If an earlier attempt was
                    // accepted, the flag is set now so later passes stop selecting the document;
                    // otherwise the document stays pending.
                    run = await journal.Begin(context, kind, id, occurrence, ct,
                        Convert.ToString(doc["No"]), string.Join(';', recipients));
                    if (run is null)
                    {
                        if (await journal.Accepted(context, kind, id, occurrence, ct))
                        {
                            await Mark(c, table, idField, id, management, context, ct);
                        }
                        continue;
                    }
                    var content = await renderer.Render(
                        ReportLayoutService.ValidateLayout(await renderer.NormalizeLayout(legacyBytes, ct)),
                        data, "pdf", 1, ct);
                    var smtp = await ErpMailSettings.Read(menu, settings, ct);
                    var label = order ? "Sipariş" : "Fatura";
                    var subject = AutomaticDocumentMailRules.Subject(
                        order, management, type, menu.AktifSirket?.Name ?? "",
                        Convert.ToString(doc["No"]) ?? "");
                    // Subjects over 500 characters or containing CR or LF are rejected, which
                    // keeps line breaks out of the mail header.
                    if (subject.Length > 500 || subject.Any(ch => ch is '\r' or '\n'))
                    {
                        throw new ArgumentException("Belge mail konusu geçersiz.");
                    }
                    await journal.State(run.Value, "Sending", "Web App · Belge e-postası gönderiliyor.", ct);
                    // From here SMTP may have received the message, so later failures are recorded
                    // as Unknown rather than Failed.
                    sending = true;
                    using (MailAudit.Scope(new MailAuditContext(context.CompanyId, context.UserId,
                        $"{label} Bilgi Servisi", id, Convert.ToString(doc["No"]) ?? "")))
                    {
                        await transport.Send(smtp, recipients, subject,
                            "Belgeniz ekte sunulmuştur.", content, "pdf", ct);
                    }
                    // CancellationToken.None makes sure the Accepted state and the sent flag are
                    // written even while the pass is being cancelled.
                    await journal.State(run.Value, "Accepted", "Web App · SMTP kabul etti; alıcıya teslim bilgisi değildir.", CancellationToken.None);
                    accepted = true;
                    await Mark(c, table, idField, id, management, context, CancellationToken.None);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    if (run is not null && !accepted)
                    {
                        await journal.State(run.Value, sending ? "Unknown" : "Failed",
                            "Web App · İşlem kesildi. Gönderim geçmişini inceleyin.", CancellationToken.None);
                    }
                    throw;
                }
                catch (Exception exception)
                {
                    // Once accepted is set the journal stays Accepted, so a failure in Mark is
                    // only logged.
                    if (run is not null && !accepted)
                    {
                        await journal.State(run.Value, sending ? "Unknown" : "Failed",
                            sending
                                ? "Web App · SMTP sonucu belirsiz. Otomatik tekrar yapılmadı."
                                : "Web App · Belge raporu hazırlanamadı. Rapor tasarımı ve bağlantı tanımlarını kontrol edin.",
                            CancellationToken.None);
                    }
                    logger.LogWarning(
                        "Web App · Belge maili işlenemedi. CompanyId={CompanyId} UserId={UserId} Kind={Kind} RecordId={RecordId} ErrorType={ErrorType}",
                        context.CompanyId, context.UserId, kind, id, exception.GetType().Name);
                }
                }
            }
        }
    }

    /// <summary>
    /// Updates the flag and timestamp for one company row and writes the business log in the same
    /// transaction. Any row count other than one throws before commit, so neither change is kept.
    /// </summary>
    private async Task Mark(SqlConnection c, string table, string idField, int id, bool management, BankContext context, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        await using var q = new SqlCommand($"UPDATE dbo.{table} SET {(management ? "MailGonderildiYonetim=1,MailGonderimTarihiYonetim" : "MailGonderildi=1,MailGonderimTarihi")}=@now WHERE {idField}=@id AND SirketKodu=@company", c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", context.Company);
        q.Parameters.AddWithValue("@now", MailScheduleRules.IstanbulNow());
        var rows = await q.ExecuteNonQueryAsync(ct);
        if (rows != 1)
        {
            throw new CardRuleException("Mail belge işareti güncellenemedi.");
        }
        await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 98, 16, id, management ? "Belge yönetime e-posta ile gönderildi" : "Belge müşteriye e-posta ile gönderildi", false, ct);
        await tx.CommitAsync(ct);
    }
}
