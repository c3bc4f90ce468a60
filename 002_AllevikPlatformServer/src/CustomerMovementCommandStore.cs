/*
 * Runs customer-movement commands against SQL Server. Each public method wraps its work in a
 * serializable transaction through Atomic, which stores the transaction in the tx field so that
 * every query helper enlists in it. Reads start from Movement, which returns the movement row only
 * when it passes the company and access filter built by Scope. Graph extends that row with its
 * payments, its invoice or dekont lines, and the installment plans. Open hashes that graph into a
 * version string, and Apply and Maintenance recompute the hash and refuse to write if the client's
 * scope or version no longer matches.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// One instance holds a single connection and a single tx slot. Calls on an instance must therefore
/// run one at a time, because a second Atomic would overwrite tx while the first is still using it.
/// </summary>
internal sealed class CustomerMovementCommandStore(SqlConnection connection, CustomerMovementCommandContext context, int timeout, Action verify)
{
    /// <summary>
    /// Set only inside Atomic and cleared in its finally block. Every command built here passes
    /// this field, so reads, writes and log entries all join the current transaction. Outside
    /// Atomic it is null.
    /// </summary>
    private SqlTransaction? tx;

    /// <summary>
    /// A missing key or a null value becomes 0, so callers treat 0 as "no id". For example, a null
    /// HareketBelgeId gives 0 and fails the "&gt; 0" checks in Graph and Apply.
    /// </summary>
    private static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    private static decimal N(Dictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0);
    /// <summary>
    /// A missing key or a null value gives an empty string. Values are formatted with the invariant
    /// culture.
    /// </summary>
    private static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Only a boxed bool true counts as true. Null, a missing key or any non-bool value such as an
    /// int 1 gives false.
    /// </summary>
    private static bool B(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is bool x && x;
    /// <summary>
    /// Serializes the value to UTF-8 JSON and returns its SHA-256 as 64 upper-case hex characters.
    /// A change in any serialized field changes the result, which is what the optimistic checks in
    /// Apply and Maintenance compare.
    /// </summary>
    private static string Version(object? value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Converts decimals to invariant strings, keeping their scale, so the client receives exact
    /// text instead of a JSON number. For example, 1234.50m is sent as "1234.50". All other values
    /// pass through unchanged.
    /// </summary>
    private static object? Wire(Dictionary<string, object?> r) => r.ToDictionary(p => p.Key, p => p.Value is decimal n ? n.ToString(CultureInfo.InvariantCulture) : p.Value);
    /// <summary>
    /// Delegates to SqlRowReader with the current tx, so the read joins whatever transaction Atomic
    /// has open.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);

    /// <summary>
    /// Serializable isolation keeps the range locks taken by the queries until commit. tx is
    /// assigned before action runs so that every helper enlists. The commit honours ct, but the
    /// rollback uses CancellationToken.None so that a cancelled request still rolls back. The
    /// finally block clears tx so later commands do not reference a disposed transaction.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> action, CancellationToken ct)
    {
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            tx = transaction;
            var value = await action();
            await transaction.CommitAsync(ct);
            return value;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
        finally
        {
            tx = null;
        }
    }

    /// <summary>
    /// Null arguments are sent as DBNull.Value, because an AddWithValue parameter holding a plain
    /// null is treated by SQL Server as missing.
    /// </summary>
    private async Task Execute(string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        using var q = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
        foreach (var (name, value) in args) q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Adds its parameters to q and returns a WHERE fragment. The caller's query must alias the
    /// movement table as h and the customer card as c. Both rows must belong to the caller's
    /// company. For restricted users, the fragment also limits departments, limits authorization
    /// codes and card departments, and excludes hidden card types.
    /// </summary>
    private string Scope(SqlCommand q)
    {
        q.Parameters.AddWithValue("@company", context.Bank.Company);
        var a = context.Bank.Access;
        var sql = "h.SirketKodu=@company AND c.SirketKodu=@company" + CustomerFinancialReader.DepartmentScope(q, a.Unrestricted ? null : a.Departments);
        if (!a.Unrestricted)
        {
            // Card rows whose code or department is null or empty always pass. Otherwise the value
            // must be in the user's list.
            sql += In("c.YetkiKodu", a.Codes, "code") + In("c.BolumKodu", a.Departments, "cardDepartment");
            // Each hidden type gets its own parameter, @type0, @type1 and so on, and is excluded
            // with <>.
            foreach (var (v, i) in a.HiddenTypes.Select((v, i) => (v, i)))
            {
                q.Parameters.AddWithValue("@type" + i, v);
                sql += " AND c.Turu<>@type" + i;
            }
        }
        return sql;

        string In(string field, IReadOnlyList<string> values, string prefix)
        {
            // More than 500 values denies access instead of building a long IN list. ToArray
            // forces the lazy Select to run, so the parameters exist before the text is returned.
            // For example, codes A and B give " AND (c.YetkiKodu IS NULL OR c.YetkiKodu=N'' OR
            // c.YetkiKodu IN (@code0,@code1))". An empty list keeps only the null and empty match.
            if (values.Count > 500) throw new ErpAccessDeniedException();
            var names = values.Select((v, i) =>
            {
                var name = "@" + prefix + i;
                q.Parameters.AddWithValue(name, v);
                return name;
            }).ToArray();
            return $" AND ({field} IS NULL OR {field}=N''" + (names.Length == 0 ? "" : " OR " + field + " IN (" + string.Join(',', names) + ")") + ")";
        }
    }

    /// <summary>
    /// Rejects ids of 0 or below. It takes an update lock on the movement row, so concurrent
    /// writers wait until this transaction ends. A missing id and an id outside the caller's scope
    /// both raise ErpAccessDeniedException, so the two cases cannot be told apart. The card's code
    /// and name are added as WebCariKodu and WebCariAdi, and DB nulls become null values.
    /// </summary>
    private async Task<Dictionary<string, object?>> Movement(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Bir cari hareket seçin.");
        using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        var scope = Scope(q);
        q.Parameters.AddWithValue("@id", id);
        q.CommandText = "SELECT h.*,c.Kodu WebCariKodu,c.Adi WebCariAdi FROM dbo.CariHareketleri h WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Cariler c WITH(HOLDLOCK) ON c.CariId=h.CariId WHERE h.ID=@id AND " + scope;
        using var reader = await q.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
        var row = new Dictionary<string, object?>();
        for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        return row;
    }

    /// <summary>
    /// Loads every record whose state a command depends on, all under locks held to commit. This
    /// means the version hash computed from this graph cannot go stale before the transaction ends.
    /// </summary>
    private async Task<GraphState> Graph(int id, CancellationToken ct)
    {
        var m = await Movement(id, ct);
        var payments = await Rows("SELECT * FROM dbo.OdemeHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CariHareketId=@id ORDER BY ID", ct, ("@id", id));
        // Every payment must belong to the same company and customer as the movement; otherwise
        // the call fails with a 409.
        if (payments.Any(p => S(p, "SirketKodu") != context.Bank.Company || I(p, "CariId") != I(m, "CariId")))
            throw new CardRuleException("Ödeme hareketi şirket/cari bağlantısı uyuşmuyor.", 409);
        Dictionary<string, object?>? invoice = null;
        List<Dictionary<string, object?>> dekont = [];
        // The invoice is read only for invoice movements. It must exist in the company and belong
        // to the same customer.
        if (I(m, "HareketModul") == (int)MovementModule.Invoice)
        {
            var rows = await Rows("SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", I(m, "HareketBelgeId")), ("@company", context.Bank.Company));
            invoice = rows.SingleOrDefault() ?? throw new CardRuleException("Kaynak fatura bulunamadı.", 409);
            if (I(invoice, "CariId") != I(m, "CariId")) throw new CardRuleException("Kaynak fatura cari bağlantısı uyuşmuyor.", 409);
        }
        // Dekont lines are read only when both the module and the type are Dekont and a document
        // id is set. The header must exist in the company. Only lines for the same customer with
        // KalemTuru 0 are kept.
        if (I(m, "HareketModul") == (int)MovementModule.Dekont && I(m, "Turu") == (int)MovementModule.Dekont && I(m, "HareketBelgeId") > 0)
        {
            var rows = await Rows("SELECT Id FROM dbo.DekontFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(m, "HareketBelgeId")), ("@company", context.Bank.Company));
            var d = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            dekont = await Rows("SELECT * FROM dbo.DekontHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE DekontId=@id AND CariId=@customer AND KalemTuru=0 ORDER BY Id", ct, ("@id", I(d, "Id")), ("@customer", I(m, "CariId")));
        }
        // Loads the company's installment payment types. They are part of the graph, so a change
        // to any plan also changes the version.
        var plans = await Rows("SELECT * FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND Taksitli=1 ORDER BY ID", ct, ("@company", context.Bank.Company));
        return new(m, payments, invoice, dekont, plans);
    }

    /// <summary>
    /// Adds the modifier and time stamps to the caller's dictionary, so Apply sees those keys
    /// afterwards and filters them out of the log. The table schema is read inside the transaction
    /// and checked before the row is written by its ID.
    /// </summary>
    private async Task Write(Dictionary<string, object?> h, Dictionary<string, object?> values, CancellationToken ct)
    {
        values["DegistirenKullanici"] = WebAppAudit.UserLabel(context.Bank.UserName);
        values["DegistirmeTarihi"] = DateTime.Now;
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "CariHareketleri", timeout, ct), values, false);
        await SqlRecordWriter.Write(connection, tx, "CariHareketleri", "ID", I(h, "ID"), values, timeout, ct);
    }

    /// <summary>
    /// Formats values for the audit text. Null and bool values become fixed Turkish words. Dates
    /// use the tr-TR pattern day.month.year hours:minutes:seconds. Any other value passes through
    /// unchanged.
    /// </summary>
    private static object AuditValue(object? value) => value switch
    {
        null => "Boş",
        bool x => x ? "Evet" : "Hayır",
        DateTime x => x.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.GetCultureInfo("tr-TR")),
        _ => value
    };

    /// <summary>
    /// Writes an information-level entry under the CustomerMovement module through tx. If a later
    /// step throws, the entry rolls back with the data changes.
    /// </summary>
    private Task Log(int id, string message, string details, CancellationToken ct) => ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, (int)LogLevel.Information, (int)MovementModule.CustomerMovement, id, message, false, details: details, ct: ct);

    /// <summary>
    /// Returns the movement and its payments in wire form, the version hash of the whole graph, the
    /// currencies and the projected plans, plus the caller's maintenance and edit flags. The client
    /// must send the returned scope and version back to Apply.
    /// </summary>
    public Task<object> Open(int id, CancellationToken ct) => Atomic<object>(async () =>
    {
        var g = await Graph(id, ct);
        var currencies = await Rows("SELECT DovizTuru id,Aciklama name,[MerkezBankasıKodu] code FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        var plans = g.Plans.Select(p => new { id = I(p, "ID"), name = S(p, "Aciklama"), count = I(p, "TaksitSayisi"), type = I(p, "TaksitAraligiTuru"), amount = I(p, "TaksitAraligiDeger") });
        return new { id, scope = context.Scope, version = Version(g), movement = Wire(g.Movement), payments = g.Payments.Select(Wire), currencies, plans, maintenance = context.Admin, write = context.Edit };
    }, ct);

    /// <summary>
    /// verify runs before any read and again just before commit. If either call throws, Atomic
    /// rolls back everything, including the log entry.
    /// </summary>
    public Task<object> Apply(CustomerMovementCommand input, CancellationToken ct) => Atomic<object>(async () =>
    {
        verify();
        if (!input.Confirmed) throw new ArgumentException("İşlemi onaylayın.");
        var g = await Graph(input.Id, ct);
        // A mismatch in scope or hash means the screen is stale. The client must reopen the
        // screen, because nothing is written.
        if (input.Scope != context.Scope || input.Version != Version(g)) throw new CardRuleException("Kayıt veya bağlı hareketler değişti. Ekranı yeniden açın.", 409);
        var (m, _, _, dekont, _) = g;
        var values = new Dictionary<string, object?>();
        switch (input.Action)
        {
            // The action name encodes both choices. The prefix selects the control or approval
            // field, and the "-undo" suffix clears it. For example, "approve-undo" gives
            // Onaylandi=false, Onaylayan="" and OnayTarihi=null.
            case "control" or "control-undo" or "approve" or "approve-undo":
                CustomerMovementCommands.DemandState(input.Action, context.Admin, B(m, "KontrolEdildi"), B(m, "Onaylandi"));
                var checking = input.Action.StartsWith("control", StringComparison.Ordinal); var on = !input.Action.EndsWith("-undo", StringComparison.Ordinal);
                values[checking ? "KontrolEdildi" : "Onaylandi"] = on;
                values[checking ? "KontrolEden" : "Onaylayan"] = on ? WebAppAudit.UserLabel(context.Bank.UserName) : "";
                values[checking ? "KontrolTarihi" : "OnayTarihi"] = on ? DateTime.Now : null;
                break;
            case "report-currency":
            {
            // The local amount comes from the movement's own foreign amount and rate, and
            // DemandReport checks the input against it. The currency must then exist exactly once.
            var currencyLocal = CustomerMovementCommands.TransactionLocal(N(m, "DovizTutar"), N(m, "DovizKuru"));
            CustomerMovementCommands.DemandReport(input.CurrencyId, input.Rate, input.Amount, currencyLocal);
            var currency = await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", input.CurrencyId));
            if (currency.Count != 1) throw new ArgumentException("Raporlama döviz türü bulunamadı.");
            values["RaporlamaDovizTuru"] = (short)input.CurrencyId; values["RaporlamaDovizKuru"] = input.Rate; values["RaporlamaDovizTutar"] = input.Amount;
            break;
            }
            // Admin only. This zeroes the foreign rate and foreign amount. For dekont-origin
            // movements it also marks both the movement and one dekont line as converted and
            // rewrites their descriptions.
            case "exchange-convert":
                if (!context.Admin) throw new ErpAccessDeniedException();
                values["DovizKuru"] = decimal.Zero; values["DovizTutar"] = decimal.Zero;
                if (I(m, "HareketModul") == (int)MovementModule.Dekont && I(m, "Turu") == (int)MovementModule.Dekont && I(m, "HareketBelgeId") > 0)
                {
                    values["KurFarkinaDonustu"] = true; values["Aciklama"] = CustomerMovementCommands.ConversionDescription(S(m, "Aciklama"));
                    // Picks a line as follows. A single line is taken as is. Otherwise it takes
                    // the first line whose Tutar is within 0.01 of the movement's absolute Tutar,
                    // and failing that the first line. With no lines, nothing is written. For
                    // example, with a movement of -150.00 and lines of 100 and 150.004, the second
                    // line is chosen.
                    var d = dekont.Count == 1 ? dekont[0] : dekont.FirstOrDefault(d => Math.Abs(N(d, "Tutar") - Math.Abs(N(m, "Tutar"))) < .01m) ?? dekont.FirstOrDefault();
                    if (d != null) await SqlRecordWriter.Write(connection, tx, "DekontHareketleri", "Id", I(d, "Id"), new Dictionary<string, object?> { ["KurFarkinaDonustu"] = true, ["Aciklama"] = CustomerMovementCommands.ConversionDescription(S(d, "Aciklama")) }, timeout, ct);
                }
                break;
            case "installments" or "installments-cancel":
                if (!context.Edit) throw new ErpAccessDeniedException();
                await Installments(g, input, ct);
                break;
            default: throw new ArgumentException("Geçersiz cari hareket komutu.");
        }
        if (values.Count > 0) await Write(m, values, ct);
        // Lists each changed field with a label and its before and after values, leaving out the
        // two stamp keys. For installment actions, the change text is empty.
        await Log(input.Id, BusinessAuditText.MovementAction(input.Action), ErpBusinessLog.Fields(("Cari", ErpBusinessLog.RecordName(m.GetValueOrDefault("WebCariKodu"), m.GetValueOrDefault("WebCariAdi"))), ("Belge No", m.GetValueOrDefault("BelgeNo")), ("Tarih", m.GetValueOrDefault("Tarih")), ("Tutar (TL)", m.GetValueOrDefault("Tutar")), ("Değişiklik", string.Join("; ", values.Where(p => p.Key is not ("DegistirenKullanici" or "DegistirmeTarihi")).Select(p => ErpBusinessLog.Fields(("Alan", p.Key switch { "KontrolEdildi" => "Kontrol durumu", "Onaylandi" => "Onay durumu", "KontrolEden" => "Kontrol eden", "Onaylayan" => "Onaylayan", "KontrolTarihi" => "Kontrol zamanı", "OnayTarihi" => "Onay zamanı", "RaporlamaDovizTuru" => "Raporlama dövizi", "RaporlamaDovizKuru" => "Raporlama kuru", "RaporlamaDovizTutar" => "Raporlama tutarı", "DovizKuru" => "Döviz kuru", "DovizTutar" => "Döviz tutarı", "KurFarkinaDonustu" => "Kur farkına dönüştürüldü", "Aciklama" => "Açıklama", _ => p.Key }), ("Önce", AuditValue(m.GetValueOrDefault(p.Key))), ("Sonra", AuditValue(p.Value))))))), ct);
        verify();
        return new { id = input.Id, customer = I(m, "CariId"), code = S(m, "WebCariKodu") };
    }, ct);

    /// <summary>
    /// Replaces the invoice's payment rows. "installments" removes every existing payment and
    /// inserts the plan's lines. "installments-cancel" removes only the rows flagged Taksit and
    /// inserts nothing. The invoice's Taksitlendirildi flag is then set to match the action.
    /// </summary>
    private async Task Installments(GraphState g, CustomerMovementCommand input, CancellationToken ct)
    {
        var (m, _, _, _, _) = g;
        if (I(m, "HareketModul") != (int)MovementModule.Invoice || g.Invoice == null) throw new ArgumentException("Sadece faturalar taksitlendirilebilir.");
        var old = g.Payments.Where(p => input.Action == "installments" || B(p, "Taksit")).ToArray();
        // If any removed row is partly closed or linked to a counter transaction, the whole action
        // fails with a 409 before anything is deleted.
        if (old.Any(p => N(p, "KapananTutar") > 0 || N(p, "KapananDovizTutar") > 0 || I(p, "KarsiIslemCariHareketId") > 0 || I(p, "KarsiIslemId") > 0)) throw new CardRuleException("Eski taksitlere ödemeler var. Önce ödemeleri iptal edin.", 409);
        IReadOnlyList<CustomerMovementInstallment> lines = [];
        if (input.Action == "installments")
        {
            var plan = g.Plans.SingleOrDefault(p => I(p, "ID") == input.PlanId) ?? throw new ArgumentException("Şirkete ait taksitli ödeme planını seçin.");
            // Generating lines needs the movement's date, local and foreign amounts, and a
            // positive currency. A missing value fails with a 409.
            if (m.GetValueOrDefault("Tarih") is not DateTime date || m.GetValueOrDefault("Tutar") == null || m.GetValueOrDefault("DovizTutar") == null || I(m, "DovizTuru") <= 0) throw new CardRuleException("Kaynak hareketin tarih, tutar veya döviz alanı eksik.", 409);
            lines = CustomerMovementCommands.Installments(date, N(m, "Tutar"), N(m, "DovizTutar"), I(plan, "TaksitSayisi"), I(plan, "TaksitAraligiTuru"), I(plan, "TaksitAraligiDeger"));
        }
        foreach (var p in old)
        {
            // Each old row passes a reference check on the listed columns before it is deleted,
            // and the delete is also limited to the company.
            await SqlRecordReferenceGuard.DemandNone(connection, tx, timeout, "OdemeHareketleri", "ID", I(p, "ID"), ["OdemeHareketId", "OdemeHareketleriId"], (_, _, _) => false, ct);
            await Execute("DELETE dbo.OdemeHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(p, "ID")), ("@company", context.Bank.Company));
        }
        // The schema is read once and reused for every inserted line.
        var schema = await SqlRecordSchema.Read(connection, tx, "OdemeHareketleri", timeout, ct);
        foreach (var t in lines)
        {
            var values = new Dictionary<string, object?> { ["BelgeId"] = I(m, "HareketBelgeId"), ["CariHareketId"] = input.Id, ["CariId"] = I(m, "CariId"), ["DovizTuru"] = I(m, "DovizTuru"), ["DovizTutari"] = SqlRecordSchema.ComputedDecimal(schema, "DovizTutari", t.ForeignAmount), ["IslemTarihi"] = m["Tarih"], ["KarsiIslemCariHareketId"] = 0, ["KarsiIslemId"] = 0, ["ModulNo"] = (int)MovementModule.Invoice, ["OdemeId"] = input.PlanId, ["SirketKodu"] = context.Bank.Company, ["Taksit"] = true, ["TaksitNo"] = t.Number, ["TaksitPayPayda"] = t.Fraction, ["Tutar"] = SqlRecordSchema.ComputedDecimal(schema, "Tutar", t.Amount), ["Vade"] = t.Due, ["KapananDovizTutar"] = decimal.Zero, ["KapananTutar"] = decimal.Zero };
            SqlRecordSchema.Validate(schema, values, true);
            await SqlRecordWriter.Write(connection, tx, "OdemeHareketleri", "ID", 0, values, timeout, ct);
        }
        await SqlRecordWriter.Write(connection, tx, "Belgeler", "BelgeId", I(m, "HareketBelgeId"), new Dictionary<string, object?> { ["Taksitlendirildi"] = input.Action == "installments" }, timeout, ct);
    }

    /// <summary>
    /// Only credit movements (Alacak &gt; 0) are printed. Movement runs first, so ids outside the
    /// caller's scope are rejected before the reader is called.
    /// </summary>
    public Task<ReportDataTable> Receipt(int id, CancellationToken ct) => Atomic(async () =>
    {
        var m = await Movement(id, ct); if (N(m, "Alacak") <= 0) throw new ArgumentException("Tahsilat makbuzu yalnızca alacak işlemlerinde yazdırılır.");
        return await CustomerReceiptReader.Read(connection, tx, context.Bank.Company, id, timeout, ct);
    }, ct);

    /// <summary>
    /// Nothing is written here. "report-from-rate" derives the amount, "report-from-amount" derives
    /// the rate, and "report-values" echoes both. total is rate times amount, and every figure is
    /// returned as an invariant string.
    /// </summary>
    public Task<object> Calculate(CustomerMovementCommand input, CancellationToken ct) => Atomic<object>(async () =>
    {
        var m = await Movement(input.Id, ct);
        var local = CustomerMovementCommands.TransactionLocal(N(m, "DovizTutar"), N(m, "DovizKuru"));
        var rate = input.Rate; var amount = input.Amount;
        if (input.Action == "report-from-rate") amount = CustomerMovementCommands.ReportAmount(local, rate, amount);
        else if (input.Action == "report-from-amount") rate = CustomerMovementCommands.ReportRate(local, amount, rate);
        else if (input.Action != "report-values") throw new ArgumentException("Geçersiz hesaplama.");
        return new { rate = Number(rate), amount = Number(amount), local = Number(local), total = Number(rate * amount) };
    }, ct);

    /// <summary>
    /// Resolves the header behind a movement through a module-to-table map and returns its numbers,
    /// type and accounting voucher. An unmapped module or a missing header leaves documentExists
    /// false and the other fields at 0 or empty.
    /// </summary>
    public Task<object> Related(int id, bool skipCardInvoiceAccounting, CancellationToken ct, bool salesReturnsInPurchases = false, bool purchaseReturnsInSales = false) => Atomic<object>(async () =>
    {
        var h = await Movement(id, ct);
        var module = I(h, "HareketModul"); var document = I(h, "HareketBelgeId");
        int accounting = 0, bankVoucher = 0, cashId = 0, documentType = 0; var documentExists = false;
        string number = "", documentNumber = "";
        // For bank movements, the linked bank row supplies a voucher id. When module is 7, that id
        // replaces the document id as the key for the header lookup.
        if (module == (int)MovementModule.Bank)
        {
            var bank = (await Rows("SELECT BankaFisId FROM dbo.BankaHareketleri WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", document), ("@company", context.Bank.Company))).SingleOrDefault();
            bankVoucher = bank == null ? 0 : I(bank, "BankaFisId");
        }
        var table = module switch
        {
            2 => "CariHareketFisleri",
            3 => "Belgeler",
            4 => "KasaFisleri",
            6 => "CekSenetBordrolari",
            7 => "BankaFisleri",
            8 => "KrediKartHarcama",
            10 => "DemirbasBelgeleri",
            38 => "DekontFisleri",
            _ => null
        };
        if (table != null)
        {
            // Each table's key column is chosen by module. BelgeId is used for modules 3 and 10,
            // HarcamaId for 8, Id for 38, and ID for the rest.
            var key = module is 3 or 10 ? "BelgeId" : module == 8 ? "HarcamaId" : module == 38 ? "Id" : "ID";
            var rows = await Rows($"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company", ct, ("@id", module == 7 ? bankVoucher : document), ("@company", context.Bank.Company));
            if (rows.SingleOrDefault() is { } r)
            {
                documentExists = true; documentType = module == 8 ? 11 : I(r, "Turu"); accounting = I(r, "MuhasebeFisId"); number = S(r, "No"); documentNumber = S(r, "BelgeNo");
                if (module == 4) cashId = I(r, "KasaId");
            }
        }
        // Finds the accounting voucher for a card expense. Unless skipCardInvoiceAccounting is
        // set, the first invoice paid with this expense wins. Otherwise it uses the expense's own
        // voucher, which is replaced by the dekont's voucher when a module-38 bank row links to
        // the expense. That bank row is chosen by its exact ID first, then by the card reference.
        if (module == 8)
        {
            var document2 = skipCardInvoiceAccounting ? null : (await Rows("SELECT TOP(1) MuhasebeFisId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE PesinKartHarcamaId=@id AND SirketKodu=@company ORDER BY BelgeId", ct, ("@id", document), ("@company", context.Bank.Company))).SingleOrDefault();
            if (document2 != null) accounting = I(document2, "MuhasebeFisId");
            else
            {
                var expense = (await Rows("SELECT * FROM dbo.KrediKartHarcama WITH(HOLDLOCK) WHERE HarcamaId=@id AND SirketKodu=@company", ct, ("@id", document), ("@company", context.Bank.Company))).SingleOrDefault();
                if (expense != null)
                {
                    accounting = I(expense, "MuhasebeFisId");
                    var bank = (await Rows("SELECT TOP(1) HareketBelgeId FROM dbo.BankaHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=38 AND (ID=@bank OR KrediKartiHarcamaFisId=@card) ORDER BY CASE WHEN ID=@bank THEN 0 ELSE 1 END,ID", ct, ("@company", context.Bank.Company), ("@bank", I(expense, "BankaHareketId")), ("@card", document))).SingleOrDefault();
                    if (bank != null) { var d = (await Rows("SELECT MuhasebeFisId FROM dbo.DekontFisleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(bank, "HareketBelgeId")), ("@company", context.Bank.Company))).SingleOrDefault(); if (d != null) accounting = I(d, "MuhasebeFisId"); }
                }
            }
        }
        // Non-invoice movements give null. Return goes to "sales" unless salesReturnsInPurchases
        // is set. PurchaseReturn goes to "purchases" unless purchaseReturnsInSales is set. Retail,
        // ProducerReceipt and PriceDifference go to "sales", and every other type goes to
        // "purchases".
        string? child = module != (int)MovementModule.Invoice ? null : documentType == (int)InvoiceType.Return ? salesReturnsInPurchases ? "purchases" : "sales" : documentType == (int)InvoiceType.PurchaseReturn ? purchaseReturnsInSales ? "sales" : "purchases" : documentType is (int)InvoiceType.Retail or (int)InvoiceType.ProducerReceipt or (int)InvoiceType.PriceDifference ? "sales" : "purchases";
        return new { id, module, document, documentExists, number, documentNumber, primaryType = I(h, "Turu"), documentType, child, customer = I(h, "CariId"), accounting, bankVoucher, cash = cashId, write = context.Edit };
    }, ct);

    public Task<object> Rate(int id, int currency, CancellationToken ct) => Atomic<object>(async () =>
    {
        var m = await Movement(id, ct); if (m.GetValueOrDefault("Tarih") is not DateTime date) throw new ArgumentException("Hareketin tarihi bulunmuyor.");
        var rate = await ErpCurrencyRateReader.Read(connection, tx, context.Bank.Company, currency, date, false, 10, timeout, ct);
        // A non-positive rate falls back to 1. The result is rounded to four decimals away from
        // zero, so 1.23455 becomes 1.2346.
        var value = rate.Value > 0 ? rate.Value : 1m; value = Math.Round(value, 4, MidpointRounding.AwayFromZero);
        return new { rate = value.ToString(CultureInfo.InvariantCulture), rateDate = rate.Date, transactionDate = date };
    }, ct);

    /// <summary>
    /// A customer of 0 means every customer in scope, and negative values are rejected. It selects
    /// in-scope movements with any of the three reporting fields null, locked for update and
    /// ordered by ID so the hash stays stable.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> MissingReport(int customer, CancellationToken ct)
    {
        if (customer < 0) throw new ArgumentException("Geçersiz cari kapsamı.");
        using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        var scope = Scope(q); q.Parameters.AddWithValue("@customer", customer);
        q.CommandText = "SELECT h.* FROM dbo.CariHareketleri h WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Cariler c WITH(HOLDLOCK) ON c.CariId=h.CariId WHERE " + scope + " AND (@customer=0 OR h.CariId=@customer) AND (h.RaporlamaDovizTuru IS NULL OR h.RaporlamaDovizKuru IS NULL OR h.RaporlamaDovizTutar IS NULL) ORDER BY h.ID";
        using var r = await q.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Admin only. With apply false, it returns the hash and row count without writing, as a
    /// preview. With apply true, it re-reads the rows and writes only if the scope and hash match
    /// that preview. Each null reporting field is then filled from its counterpart, and present
    /// values are kept. For example, a null RaporlamaDovizKuru with a DovizKuru of 32.5 becomes
    /// 32.5.
    /// </summary>
    public Task<object> Maintenance(int customer, string scope, string version, bool apply, CancellationToken ct) => Atomic<object>(async () =>
    {
        if (!context.Admin) throw new ErpAccessDeniedException();
        var rows = await MissingReport(customer, ct);
        // The customer is part of the hash, so a preview taken for one customer cannot approve an
        // update for another.
        var current = Version(new { customer, rows });
        if (!apply) return new { scope = context.Scope, version = current, count = rows.Count, customer };
        verify();
        if (scope != context.Scope || version != current) throw new CardRuleException("Bakım kapsamındaki kayıtlar değişti. Önizlemeyi yeniden açın.", 409);
        foreach (var r in rows) await Write(r, new Dictionary<string, object?> { ["RaporlamaDovizTuru"] = r.GetValueOrDefault("RaporlamaDovizTuru") ?? r.GetValueOrDefault("DovizTuru"), ["RaporlamaDovizKuru"] = r.GetValueOrDefault("RaporlamaDovizKuru") ?? r.GetValueOrDefault("DovizKuru"), ["RaporlamaDovizTutar"] = r.GetValueOrDefault("RaporlamaDovizTutar") ?? r.GetValueOrDefault("DovizTutar") }, ct);
        await Log(0, "Eksik raporlama döviz alanları tamamlandı", ErpBusinessLog.Fields(("Cari ID", customer > 0 ? customer : null), ("Kapsam", customer > 0 ? "Seçili cari" : "Yetkili tüm cariler"), ("Güncellenen Hareket Sayısı", rows.Count)), ct);
        verify();
        return new { updated = rows.Count, customer };
    }, ct);

    /// <summary>
    /// Uses the invariant culture and keeps the scale, so 2.50m becomes "2.50".
    /// </summary>
    internal static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Version serializes all five public properties, so the movement, payments, invoice, dekont
    /// lines and plans all feed the hash. Apply and Installments use its positional deconstruction.
    /// </summary>
    private sealed record GraphState(Dictionary<string, object?> Movement, List<Dictionary<string, object?>> Payments, Dictionary<string, object?>? Invoice, List<Dictionary<string, object?>> Dekont, List<Dictionary<string, object?>> Plans);
}
