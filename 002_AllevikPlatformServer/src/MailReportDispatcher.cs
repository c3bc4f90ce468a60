/*
 * Builds report attachments from stored query and layout definitions and mails them, both for
 * scheduled tasks and for event tasks driven by a trigger query. Prepare loads the layout and runs
 * up to three data queries into a snapshot, and Render turns the result into bytes. SendTask wraps
 * rendering and SMTP delivery in a run record kept in the system database through Begin, State and
 * Accepted. Events walks the trigger rows, records each index in a tracking table under a
 * serializable lock, and calls SendTask for each unsent index. A duplicate-key failure in Begin
 * stops a second send of the same occurrence, and UpdateResult writes success back to the task
 * tables only after SMTP has accepted the message.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Hosting;
using Allevik.Platform.Application;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Allevik.Platform.Server;

internal sealed class MailReportDispatcher(ErpDatabaseSettings settings, IReportRenderer renderer, IReportMailTransport transport, IWebHostEnvironment environment)
{
    private readonly ErpDatabaseSettings settings = settings;
    private readonly IReportRenderer renderer = renderer;
    private readonly IReportMailTransport transport = transport;
    private readonly IWebHostEnvironment environment = environment;

    /// <summary>
    /// Kind 0 layouts use the renderer's MailSnap path and kind 1 uses Render; the kind comes from
    /// the stored query row, not from the caller.
    /// </summary>
    internal async Task<byte[]> Render(SqlConnection c, EmailEngineStore store, Dictionary<string, object?> task, IEnumerable<Dictionary<string, object?>> parameters,
        BankContext context, bool hidden, string format, string? index, CancellationToken ct)
    {
        var (layout, data, kind) = await Prepare(c, store, task, parameters, context, hidden, index, ct);
        return kind == 0
            ? await renderer.MailSnap(layout, data, format, ct)
            : await renderer.Render(layout, data, format, 1, ct);
    }
    /// <summary>
    /// Returns the prepared layout, the data snapshot and the kind. allowBlank lets an empty stored
    /// layout through: kind 1 then gets the built-in blank A4 design and kind 0 gets an empty
    /// array.
    /// </summary>
    internal async Task<(byte[] Layout, ReportDataSnapshot Data, int Kind)> Prepare(SqlConnection c, EmailEngineStore store, Dictionary<string, object?> task,
        IEnumerable<Dictionary<string, object?>> parameters, BankContext context, bool hidden, string? index, CancellationToken ct, bool allowBlank = false)
    {
        var (row, _, _, _) = await store.Read("queries", Convert.ToInt32(task["EmailSorguId"]), null, ct);
        // A missing ReportTuru becomes -1, and like any value other than 0 or 1 it is rejected
        // with 409.
        var kind = Convert.ToInt32(row["ReportTuru"] ?? -1);
        if (kind is not (0 or 1)) throw new CardRuleException("Rapor tasarım türü desteklenmiyor; mevcut değer korunmuştur.", 409);
        var data = row["ReporDesingLayout"] as byte[] ?? [];
        if (data.Length == 0 && !allowBlank) throw new CardRuleException("Rapor tasarımı boş.", 409);
        if (kind == 1)
        {
            // Used only when the stored layout is empty and allowBlank is set; it holds top
            // margin, detail and bottom margin bands.
            var blank = Encoding.UTF8.GetBytes("<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"WebReport\" DisplayName=\"Yeni Tasarım\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"50\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"50\"/></Bands>\r\n</XtraReportsLayoutSerializer>");
            // Every kind 1 layout, stored or blank, is normalized by the renderer and then checked
            // by ReportLayoutService.ValidateLayout.
            data = ReportLayoutService.ValidateLayout(await renderer.NormalizeLayout(data.Length == 0 ? blank : data, ct));
        }
        else data = data.Length == 0 ? [] : MailSnapLayout.Scoped(data);
        // Date parameters are resolved against today's date in Istanbul time, whatever the
        // server's time zone.
        var today = MailScheduleRules.IstanbulNow().Date;
        // The literal value INDX is replaced by the event index and throws when no index was
        // given, as happens for scheduled tasks; DateTime values are evaluated and written as
        // yyyy-MM-dd with the invariant culture; other values pass through unchanged.
        var controlParameters = FreeReportStore.Parameters(parameters)
            .Select(p => p with { Deger = p.Deger == "INDX" ? index ?? throw new ArgumentException("İndeks değeri gerekli.") : p.Type == "System.DateTime" ? ((DateTime)ExcelFunctionRules.Value(p.Type, p.Deger, today)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : p.Deger }).ToArray();
        var tables = new List<ReportDataTable>();
        // The three query slots always yield Table1, data2 and data3 in that order; an empty slot
        // adds an empty table, so the snapshot always holds all three.
        foreach (var (name, table) in new[] { ("Sorgu", "Table1"), ("Sorgu2", "data2"), ("Sorgu3", "data3") })
        {
            if (string.IsNullOrEmpty(Convert.ToString(row[name]))) { tables.Add(new(table, [], [])); continue; }
            var result = await ExcelFunctionQuery.Run(c, context.Company, context.Access, settings.CommandTimeoutSeconds, Convert.ToString(row[name])!, controlParameters, false, hidden, ct);
            var names = result.Columns.Select(col => col.Title).ToArray();
            // Titles are compared without case, which is stricter than the ordinal dictionary
            // built from them below; exact duplicates would otherwise make ToDictionary throw.
            if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) throw new ArgumentException("Rapor sütun adları benzersiz olmalıdır.");
            tables.Add(new(table, result.Columns.Select(col => new ReportDataColumn(col.Title, col.DataType ?? "string")).ToArray(), result.Rows.Select(data => names.Select((n, i) => KeyValuePair.Create(n, data[i])).ToDictionary(p => p.Key, p => p.Value)).ToArray()));
        }
        // A DataMember value of true binds the report to Table1; anything else leaves the data
        // member empty.
        return (data, new("NewDataSet", (row["DataMember"] is true ? "Table1" : ""), "XtraReportBosSerbestRapor", tables), kind);
    }
    /// <summary>
    /// True only if an earlier run of this occurrence reached the Accepted status; a missing row or
    /// any other status gives false.
    /// </summary>
    internal async Task<bool> Accepted(BankContext context, string kind, int id, string occurrence, CancellationToken ct)
    { using var c = new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        var status = (await SqlRowReader.Read(c, null, "SELECT Status FROM dbo.WebMailReportRun WHERE CompanyId=@company AND Kind=@kind AND TaskId=@id AND Occurrence=@occurrence", settings.CommandTimeoutSeconds, ct, ("@company", context.CompanyId), ("@kind", kind), ("@id", id), ("@occurrence", occurrence))).SingleOrDefault()?.GetValueOrDefault("Status");
        return status as string == "Accepted"; }
    /// <summary>
    /// Inserts the run row in Preparing state and returns its Id; a null number or recipient is
    /// stored as DBNull.
    /// </summary>
    internal async Task<long?> Begin(BankContext context, string kind, int id, string occurrence, CancellationToken ct, string? number = null, string? recipient = null)
    { using var c = new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        using var cmd = new SqlCommand("INSERT dbo.WebMailReportRun(CompanyId,UserId,Kind,TaskId,Occurrence,OperationNo,Recipient,Status,CreatedAt,Source) OUTPUT INSERTED.Id VALUES(@company,@user,@kind,@id,@occurrence,@no,@recipient,'Preparing',SYSUTCDATETIME(),N'Web App')", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        foreach (var p in new[] { ("@company", (object)context.CompanyId), ("@user", (object)context.UserId), ("@kind", kind), ("@id", id), ("@occurrence", occurrence), ("@no", (object?)number), ("@recipient", (object?)recipient) }) cmd.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
        // SQL Server errors 2601 and 2627 are duplicate-key errors; returning null tells SendTask
        // that this occurrence already has a run row.
        try { return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)); } catch (SqlException e) when (e.Number is 2601 or 2627) { return null; }
    }
    internal async Task State(long run, string state, string detail, CancellationToken ct)
    { using var c = new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        // FinishedAt is set only for the terminal states Accepted, Failed and Unknown; Preparing
        // and Sending clear it.
        using var cmd = new SqlCommand("UPDATE dbo.WebMailReportRun SET Status=@state,Detail=@detail,FinishedAt=CASE WHEN @state IN('Accepted','Failed','Unknown') THEN SYSUTCDATETIME() ELSE NULL END WHERE Id=@id", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@id", run); cmd.Parameters.AddWithValue("@state", state); cmd.Parameters.AddWithValue("@detail", detail);
        await cmd.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// eventRow null means a scheduled task; otherwise it is the tracking row from Events and
    /// supplies recipient, subject, body and the index passed to Render. timer, when given, is
    /// stamped on success.
    /// </summary>
    internal async Task SendTask(SqlConnection c, EmailEngineStore store, Dictionary<string, object?> task, IEnumerable<Dictionary<string, object?>> parameters,
        BankContext context, bool hidden, string occurrence, int? timer, CancellationToken ct, Dictionary<string, object?>? eventRow = null)
    {
        var kind = eventRow is null ? "tasks" : "events";
        var id = Convert.ToInt32(task["Id"]);
        var run = await Begin(context, kind, id, occurrence, ct);
        // A duplicate occurrence is never resent; if the earlier run was accepted, the same
        // success updates are written again, and in every case the method returns here.
        if (run is null) { if (await Accepted(context, kind, id, occurrence, ct)) await UpdateResult(c, kind, id, timer, eventRow is null ? null : Convert.ToInt32(eventRow["Id"]), true, ct); return; }
        // These flags choose the final status in the catch block: Failed before the Sending state,
        // Unknown after it because SMTP may already have taken the message, and no change after
        // acceptance.
        var sending = false; var accepted = false;
        try
        {
            var format = MailScheduleRules.Format(Convert.ToInt32(task["RaporCiktiTuru"] ?? -1));
            string Recipient() => eventRow is null ? S("MailAlici") : Convert.ToString(eventRow["AliciEmail"]) ?? "";
            string Subject() => eventRow is null ? S("MailKonu") : Convert.ToString(eventRow["EmailKonusu"]) ?? "";
            var recipient = Recipient();
            var subject = Subject();
            // The subject must be non-blank, at most 500 characters and free of CR and LF, so it
            // stays a single header line; a bad subject fails the run before rendering.
            if (string.IsNullOrWhiteSpace(subject) || subject.Length > 500 || subject.Any(ch => ch is '\r' or '\n')) throw new ArgumentException("Mail konusu boş veya geçersiz.");
            // CC and BCC always come from the task, even for events; blank values give empty lists
            // instead of being parsed.
            var recipients = ReportMailTransport.Parse(recipient); var cc = S("MailCC"); var bcc = S("MailBCC");
            var ccList = string.IsNullOrWhiteSpace(cc) ? Array.Empty<string>() : ReportMailTransport.Parse(cc);
            var bccList = string.IsNullOrWhiteSpace(bcc) ? Array.Empty<string>() : ReportMailTransport.Parse(bcc);
            var content = await Render(c, store, task, parameters, context, hidden, format, eventRow is null ? null : Convert.ToString(eventRow["EventIndex"]), ct);
            // When the membership configuration in the content root is active, shared SMTP
            // settings are used; otherwise the settings are read from the ERP database through c.
            var shared = MembershipConfiguration.Load(Path.Combine(environment.ContentRootPath, "membership.local.json"), false).Active ? await ErpMailSettings.Shared(settings, ct) : null;
            var smtp = shared is null ? await ErpMailSettings.Read(c, settings.CommandTimeoutSeconds, ct) : ErpMailSettings.FromRow(shared);
            // Sending is recorded before the transport call, so an error during delivery is
            // reported as Unknown rather than Failed.
            await State(run.Value, "Sending", "Web App · SMTP gönderimi sürüyor.", ct); sending = true;
            using (MailAudit.Scope(new(context.CompanyId, context.UserId, kind == "tasks" ? "Zamanlanmış Mail Raporu" : "Event Mail Raporu", id, S("GorevAdi"))))
            {
                // Task bodies are stored UTF-8 bytes with trailing NUL characters trimmed; event
                // bodies are the text compiled into the tracking row, with tags already replaced.
                var body = eventRow is null ? (task.GetValueOrDefault("MailYazisiHtml") as byte[] is { } bytes ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : "") : Convert.ToString(eventRow["DerlenmisOnYazi"]) ?? "";
                await transport.SendCopies(smtp, recipients, ccList, bccList, subject, body, content, format, ct);
            }
            // CancellationToken.None is used from here on, so cancellation cannot skip the
            // acceptance record or the task table updates once SMTP has taken the message.
            await State(run.Value, "Accepted", "Web App · SMTP kabul etti; alıcıya teslim bilgisi değildir.", CancellationToken.None); accepted = true;
            await UpdateResult(c, kind, id, timer, eventRow is null ? null : Convert.ToInt32(eventRow["Id"]), true, CancellationToken.None);
        }
        catch (Exception e)
        { if (!accepted) await State(run.Value, sending ? "Unknown" : "Failed", sending ? "Web App · SMTP sonucu belirsiz. Otomatik tekrar yapılmadı." : e is CardRuleException { Message: var message } && message.StartsWith("Bu görev eski Snap") ? message : "Web App · Rapor hazırlanamadı. Sorgu, tasarım, parametre, alıcı ve ERP SMTP tanımlarını kontrol edin.", CancellationToken.None); throw; }

        string S(string key) => Convert.ToString(task.GetValueOrDefault(key)) ?? "";
    }
    /// <summary>
    /// Writes success back in one transaction on c. The task or event row gets its last run time
    /// and log and leaves the open queue, the timer row gets its last success time when timer is
    /// set, and the tracking row is marked sent when index is set.
    /// </summary>
    private async Task UpdateResult(SqlConnection c, string kind, int id, int? timer, int? index, bool success, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // The timer and tracking updates also require their row to belong to the same engine Id.
        using var cmd = new SqlCommand("UPDATE dbo." + EmailEngineStore.Table(kind) + " SET SonCalismaZaman=@now,SonLog=N'Web App · SMTP kabul etti.',AcikKuyrukta=0 WHERE Id=@id;" + (!timer.HasValue ? "" : "UPDATE dbo.EmailEngineTimer SET SonBasariliZamani=@now WHERE Id=@timer AND EmailEngineId=@id;") + (!index.HasValue ? "" : "UPDATE dbo.EmailEngineEventIndexTakip SET Gonderildi=1,GonderimZamani=@now,SonLog=N'Web App · SMTP kabul etti.' WHERE Id=@index AND EmailEngineEventId=@id;"), c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
        // @now is Istanbul local time, unlike the UTC times in the run table.
        cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@timer", (object?)timer ?? DBNull.Value); cmd.Parameters.AddWithValue("@index", (object?)index ?? DBNull.Value); cmd.Parameters.AddWithValue("@now", MailScheduleRules.IstanbulNow());
        await cmd.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Runs the trigger query and, for each row, records or reuses a tracking row and sends it if
    /// it is unsent. enabled is checked before every row and ends the loop quietly when it returns
    /// false; an exception from any row ends the whole pass.
    /// </summary>
    internal async Task Events(SqlConnection c, EmailEngineStore store, Dictionary<string, object?> task, BankContext context, bool hidden, CancellationToken ct,
        Func<CancellationToken, Task<bool>>? enabled = null)
    {
        // Only Turu 0 is mailed; a missing value becomes -1 and is rejected too.
        if (Convert.ToInt32(task["Turu"] ?? -1) != 0) throw new CardRuleException("Bu olay görevi SMS türündedir; e-posta rapor gönderimine çevrilmez.", 409);
        static string S(Dictionary<string, object?> task, string key) => Convert.ToString(task.GetValueOrDefault(key)) ?? "";
        // Tag throws when the row lacks the field, so a wrong field name stops the pass; values
        // are converted with the invariant culture.
        static string Tag(Dictionary<string, object?> row, string field) => row.TryGetValue(field, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : throw new ArgumentException("Olay sorgusu alanı bulunamadı: " + field);
        var trigger = await ExcelFunctionQuery.Run(c, context.Company, context.Access, settings.CommandTimeoutSeconds, S(task, "TetiklemeSorgusu"), [], false, hidden, ct);
        var names = trigger.Columns.Select(col => col.Title).ToArray();
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) throw new ArgumentException("Olay sorgusu sütunları benzersiz olmalıdır.");
        var id = Convert.ToInt32(task["Id"]);
        // The event task's parameters are read once and reused for every row's report.
        var (_, parameters, _, _) = await store.Read("events", id, null, ct);
        foreach (var data in trigger.Rows)
        {
            if (enabled is not null && await enabled(ct) is false) return;
            // Row keys ignore case, so configured field names need not match the query's column
            // case.
            var row = names.Select((name, i) => KeyValuePair.Create(name, data[i])).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // With no second field configured, index2 is the empty string, which matches
            // ISNULL(EventIndex2,N'') in the lookup.
            var index = Tag(row, S(task, "TetiklemeIndexField")); var second = S(task, "TetiklemeIndexField2"); var index2 = second.Length == 0 ? "" : Tag(row, second);
            if (string.IsNullOrWhiteSpace(index)) throw new ArgumentException("Olay indeksi boş.");
            var recipient = task["MailAliciDegisken"] is true ? Tag(row, S(task, "MailAliciField")) : S(task, "MailAlici");
            var subject = task["MailKonuDegisken"] is true ? Tag(row, S(task, "MailKonuField")) : S(task, "MailKonu");
            var body = S(task, "MailOnYazisi");
            // Placeholders #[Tag1]# to #[Tag5]# are replaced only for Tag columns present in the
            // trigger row; others stay in the text.
            for (var i = 1; i <= 5; i++) if (row.ContainsKey("Tag" + i)) body = body.Replace("#[Tag" + i + "]#", Tag(row, "Tag" + i));
            Dictionary<string, object?>? existing;
            // Serializable isolation with UPDLOCK and HOLDLOCK stops two passes from both finding
            // no tracking row and inserting the same index twice.
            await using (var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct))
            {
                existing = (await SqlRowReader.Read(c, tx, "SELECT TOP(1) * FROM dbo.EmailEngineEventIndexTakip WITH(UPDLOCK,HOLDLOCK) WHERE EmailEngineEventId=@id AND EventIndex=@index AND ISNULL(EventIndex2,N'')=@second ORDER BY Id", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@index", index), ("@second", index2))).SingleOrDefault();
                // An index already marked sent is skipped; an unsent existing row is sent with its
                // stored recipient, subject and body, not the values just computed.
                if (existing is not null && existing["Gonderildi"] is true) { await tx.CommitAsync(ct); continue; }
                if (existing is null)
                {
                    var values = new Dictionary<string, object?> { ["EmailEngineEventId"] = id, ["EventIndex"] = index, ["EventIndex2"] = index2, ["Gonderildi"] = false, ["AliciEmail"] = recipient, ["EmailKonusu"] = subject, ["DerlenmisOnYazi"] = body };
                    for (var j = 1; j <= 5; j++) values["Aciklama" + j] = row.ContainsKey("Tag" + j) ? Tag(row, "Tag" + j) : "";
                    // The values are checked against the table schema inside the transaction
                    // before the insert.
                    SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, tx, "EmailEngineEventIndexTakip", settings.CommandTimeoutSeconds, ct), values, true);
                    var newId = await SqlRecordWriter.Write(c, tx, "EmailEngineEventIndexTakip", "Id", 0, values, settings.CommandTimeoutSeconds, ct); values["Id"] = newId; existing = values;
                }
                await tx.CommitAsync(ct);
            }
            // The occurrence joins the tracking Id with a SHA-256 of the length-prefixed indexes,
            // so ab,c and a,bc hash differently: 2:ab1:c versus 1:a2:bc.
            var occurrence = "event:" + existing["Id"] + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(index.Length + ":" + index + index2.Length + ":" + index2)));
            // existing becomes eventRow, carrying the Id, EventIndex and mail fields that SendTask
            // reads.
            await SendTask(c, store, task, parameters, context, hidden, occurrence, null, ct, existing);
        }
    }
}
