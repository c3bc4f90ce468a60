/*
 * Handles service contracts (a header row, its material lines and its dated periods) against SQL
 * Server for one company and one user's access scope. Writes run in a serializable transaction.
 * Graph first loads the contract and takes update locks on it, then the caller compares the
 * result's Version with the version the client sent. Only then does the code change rows, write a
 * business-log entry and commit. Every query goes through Rows, which always binds @company to the
 * context's company. Reads take no transaction and no locks; they add customer, material, invoice
 * and technician columns to the rows before returning them.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The connection, context and command timeout are shared by every query, so calls on one instance
/// run on a single connection.
/// </summary>
internal sealed class ServiceContractStore(SqlConnection connection, BankContext context, int timeout)
{
    private SqlConnection _connection = connection;
    private BankContext _context = context;
    private int _timeout = timeout;

    /// <summary>
    /// Runs one contract command picked by input.Action: delete, generate, state, or the period
    /// actions delete-period, complete and reopen. Any other action reaches the inner switch and is
    /// rejected there.
    /// </summary>
    internal async Task Command(ServiceContractCommand input, CancellationToken ct)
    {
        // Serializable isolation, plus the UPDLOCK,HOLDLOCK hints Graph adds inside a transaction,
        // keeps the loaded rows locked until commit, so the version check below still holds when
        // the writes happen.
        using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await Graph(input.Id, tx, ct);
        // Version is computed over the header, lines and periods together, so a change to any of
        // them since the client loaded the card gives a 409.
        if (graph.Version != input.Version)
            throw new CardRuleException("Sözleşme veya bağlı kayıtlar değişti. Yeniden açın.", 409);
        var header = graph.Header;
        // Set only by delete-period, so the log step below can tell that case apart from the
        // others.
        Dictionary<string, object?>? deletedPeriod = null;
        if (input.Action == "delete")
        {
            // Only contracts whose DurumKodu is 0 can be deleted; the material lines, periods and
            // header are then removed in that order.
            if (I(header, "DurumKodu") != 0) throw new ArgumentException("Onaylı veya kapanmış hizmet sözleşmeleri silinemez.");
            await Rows(tx, "DELETE dbo.HizmetSozlesmeMalzemeler WHERE SozlesmeId=@id AND SirketKodu=@company; DELETE dbo.HizmetSozlesmePeryot WHERE SozlesmeId=@id; DELETE dbo.HizmetSozlesmeleri WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.Id));
        }
        else if (input.Action == "generate")
        {
            // Computes the period dates between the contract's start and end from its period type
            // and value, passing input.SpecialDate (or today when absent) as the final argument.
            var dates = ServiceContractRules.Periods(Convert.ToDateTime(header["SozlesmeBaslangic"]), Convert.ToDateTime(header["SozlesmeBitisi"]), I(header, "SozlesmePeriyoduTipi"), I(header, "SozlesmePeriyodDegeri"), input.SpecialDate ?? DateTime.Today);
            var schema = await SqlRecordSchema.Read(_connection, tx, "HizmetSozlesmePeryot", _timeout, ct);
            // Skips dates that already have a period with an equal Tarih, so running generate
            // again adds no duplicates: with periods on Jan 1 and Feb 1 and computed dates Jan 1,
            // Feb 1 and Mar 1, only Mar 1 is inserted.
            foreach (var date in dates.Where(d => !graph.Periods.Any(p => p["Tarih"] is DateTime x && x == d)))
            {
                // A new period starts incomplete and uninvoiced, with amount 0 and FaturaId 0, and
                // copies the header's period-type code and text.
                var row = new Dictionary<string, object?> { { "SozlesmeId", input.Id }, { "CariId", header["CariId"] }, { "Aciklama", "" }, { "Tamamlandi", false }, { "Faturalandi", false }, { "PeryotAdi", header["SozlesmePeriyoduTipiYazi"] }, { "PeryotTuru", header["SozlesmePeriyoduTipiYazi"] }, { "PeryotTuruKodu", header["SozlesmePeriyoduTipi"] }, { "Tarih", date }, { "Not1", "" }, { "Tutar", 0m }, { "FaturaId", 0 } };
                SqlRecordSchema.Validate(schema, row, true);
                await SqlRecordWriter.Write(_connection, tx, "HizmetSozlesmePeryot", "Id", 0, row, _timeout, ct);
            }
        }
        else if (input.Action == "state")
        {
            // Only states 0 to 3 are accepted; ChangeState runs before the header update so its
            // checks and cleanup share the same transaction.
            if (input.State is < 0 or > 3) throw new ArgumentException("Sözleşme durumu geçersiz.");
            await ChangeState(input.Id, input.State.Value, graph.Periods, tx, ct);
            // State 0 and 3 have fixed labels; states 1 and 2 take their text from
            // ServiceContractRules.States.
            await Rows(tx, "UPDATE dbo.HizmetSozlesmeleri SET DurumKodu=@state,Durumu=@name WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@state", input.State), ("@name", input.State == 0 ? "Yeni Bekliyor" : input.State == 3 ? "Kapandı." : ServiceContractRules.States[input.State!.Value]));
        }
        else
        {
            // The period must belong to the contract loaded by Graph; a PeriodId from another
            // contract counts as an access denial, not a missing record.
            var period = graph.Periods.SingleOrDefault(p => I(p, "Id") == input.PeriodId) ?? throw new ErpAccessDeniedException();
            switch (input.Action)
            {
                case "delete-period":
                    // Periods that are invoiced or completed cannot be deleted; the row is kept in
                    // memory because the log entry below needs its date, name and amount.
                    if (period["Faturalandi"] is true || period["Tamamlandi"] is true) throw new ArgumentException("Faturalanmış veya tamamlanmış peryot silinemez.");
                    deletedPeriod = period;
                    await Rows(tx, "DELETE dbo.HizmetSozlesmePeryot WHERE Id=@period AND SozlesmeId=@id", ct, ("@period", input.PeriodId), ("@id", input.Id));
                    break;
                case "complete":
                    // The ISNULL(Tamamlandi,0)=0 condition leaves periods that are already
                    // complete unchanged, so repeating the command does not move their
                    // TamamlamaTarihi.
                    await Rows(tx, "UPDATE dbo.HizmetSozlesmePeryot SET Tamamlandi=1,TamamlamaTarihi=@date WHERE Id=@period AND SozlesmeId=@id AND ISNULL(Tamamlandi,0)=0", ct, ("@date", DateTime.Now), ("@period", input.PeriodId), ("@id", input.Id));
                    break;
                case "reopen":
                    // Clears only the completed flag; TamamlamaTarihi keeps its earlier value.
                    await Rows(tx, "UPDATE dbo.HizmetSozlesmePeryot SET Tamamlandi=0 WHERE Id=@period AND SozlesmeId=@id", ct, ("@date", DateTime.Now), ("@period", input.PeriodId), ("@id", input.Id));
                    break;
                default:
                    throw new ArgumentException("Sözleşme komutu geçersiz.");
            }
        }
        // A deleted period is logged under its own Id, with its own date, name and amount. Every
        // other action is logged against the contract, with an amount taken from the lines loaded
        // before the command: lines of 2×50 and 1×30 give 130.
        if (deletedPeriod is not null)
        {
            var customer = await Customer(I(header, "CariId"), tx, ct);
            await ErpBusinessLog.Write(_connection, tx, _timeout, _context.Company, _context.UserId, _context.UserName, 26, 2, I(deletedPeriod, "Id"), "Sözleşme peryodu silindi", false, ct, true,
                null, ErpBusinessLog.Document(deletedPeriod.GetValueOrDefault("Tarih"), header.GetValueOrDefault("FisNo"), deletedPeriod.GetValueOrDefault("PeryotAdi"), Convert.ToDecimal(deletedPeriod.GetValueOrDefault("Tutar") ?? 0m), ErpBusinessLog.RecordName(customer.GetValueOrDefault("Kodu"), customer.GetValueOrDefault("Adi")), null, null, deletedPeriod.GetValueOrDefault("Aciklama"), "Tutar (TL)"));
        }
        else await Log(tx, input.Id, "Sözleşme · " + input.Action, false, input.Action == "delete", header, ct, graph.Lines.Sum(l => Convert.ToDecimal(l.GetValueOrDefault("Miktar") ?? 0) * Convert.ToDecimal(l.GetValueOrDefault("Fiyat") ?? 0)));
        // Nothing is kept unless this commit runs; an exception first disposes the transaction
        // without committing it.
        await tx.CommitAsync(ct);
    }
private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(_connection, tx, sql, _timeout, ct, [("@company", _context.Company), .. args]);
    private static int I(IReadOnlyDictionary<string, object?> row, string key) => MerchStore.Int(row, key);
    private static string S(IReadOnlyDictionary<string, object?> row, string key) => MerchStore.Text(row, key);

    /// <summary>
    /// Loads the customer and checks it against the user's CRM scope. A missing customer and an
    /// out-of-scope one both throw the same access-denied exception, so callers cannot tell them
    /// apart. The row is locked only when a transaction is given.
    /// </summary>
    private async Task<Dictionary<string, object?>> Customer(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var row = (await Rows(tx, "SELECT * FROM dbo.Cariler " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company AND CariId=@id", ct, ("@id", id))).SingleOrDefault();
        if (row is null || !CrmCustomerScope.Allows(row, _context.Access)) throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// Lists every contract (periods false) or every period with its contract and invoice number
    /// (periods true), joined to the owning customer and ordered by contract Id or by period date
    /// then Id.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(bool periods, CancellationToken ct)
    {
        var select = periods ? "p.Id,p.SozlesmeId,p.Tarih,p.Tamamlandi,p.TamamlamaTarihi,p.FaturaId,p.Faturalandi,p.Tutar,p.PeryotAdi,p.Konu,p.PersonelId,p.Aciklama BakimAciklama,p.Not1 BakimNotu,s.Id SozlesmeKayitId,s.FisNo,s.Tur,s.TurYazi,s.DurumKodu,s.Durumu,s.Onay,s.Not1,s.Not2,s.Not3,s.SozlesmeBaslangic,s.SozlesmeBitisi,s.SozlesmePeriyoduTipiYazi,s.Aciklama,b.No FaturaNo" : "s.*";
        var from = periods ? "dbo.HizmetSozlesmePeryot p JOIN dbo.HizmetSozlesmeleri s ON s.Id=p.SozlesmeId LEFT JOIN dbo.Belgeler b ON b.BelgeId=p.FaturaId AND b.SirketKodu=s.SirketKodu" : "dbo.HizmetSozlesmeleri s";
        // The scope check runs in memory on each joined row while the customer's YetkiKodu,
        // BolumKodu and Turu columns are still on it; the next step removes those columns from the
        // result.
        var rows = (await Rows(null, $"SELECT {select},c.Kodu CariKodu,c.Adi CariAdi,c.Adres,c.Email,c.Tel1 Tel,c.Il,c.Ilce,c.YetkiKodu,c.BolumKodu,c.Turu FROM {from} JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company ORDER BY {(periods ? "p.Tarih,p.Id" : "s.Id")}", ct)).Where(r => CrmCustomerScope.Allows(r, _context.Access)).ToList();
        foreach (var row in rows)
        {
            foreach (var key in new[] { "YetkiKodu", "BolumKodu", "Turu" }) row.Remove(key);
            // Adds a lower-case id key holding the same value as Id.
            row["id"] = row["Id"];
        }
        // For the contract list only, one extra query per contract adds period counts and invoice
        // totals, so the number of queries grows with the number of contracts.
        if (!periods) foreach (var r in rows)
            {
                var p = await Rows(null, "SELECT p.Faturalandi,b.Net,b.Tarih FaturaTarihi FROM dbo.HizmetSozlesmePeryot p LEFT JOIN dbo.Belgeler b ON b.BelgeId=p.FaturaId AND b.SirketKodu=@company WHERE p.SozlesmeId=@id", ct, ("@id", I(r, "Id")));
                r["PeryotSayisi"] = p.Count;
                r["FaturalananPeryotSayisi"] = p.Count(x => x["Faturalandi"] is true);
                // Periods without a linked invoice come back from the LEFT JOIN with a null Net
                // and are left out of the sum; a contract with no invoices totals 0.
                r["ToplamFaturaTutari"] = p.Where(x => x["Net"] is not null).Sum(x => Convert.ToDecimal(x["Net"]));
                // Max over nullable dates ignores nulls, so SonFaturaTarihi is null when no period
                // has an invoice.
                r["SonFaturaTarihi"] = p.Select(x => x["FaturaTarihi"] as DateTime?).Max();
            }
        return rows;
    }

    /// <summary>
    /// Loads the header within the company, checks its customer's scope, then loads lines and
    /// periods ordered by Id. The returned Version is computed from all of these rows and is the
    /// value that Command, Save and SaveMaintenance compare with the client's.
    /// </summary>
    internal async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Periods, string Version)> Graph(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var locked = tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var header = (await Rows(tx, $"SELECT * FROM dbo.HizmetSozlesmeleri {locked} WHERE SirketKodu=@company AND Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await Customer(I(header, "CariId"), tx, ct);
        var lines = await Rows(tx, "SELECT * FROM dbo.HizmetSozlesmeMalzemeler " + locked + " WHERE SozlesmeId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", id));
        var periods = await Rows(tx, "SELECT * FROM dbo.HizmetSozlesmePeryot " + locked + " WHERE SozlesmeId=@id ORDER BY Id", ct, ("@id", id));
        // The header goes first, then the lines, then the periods; the version is computed from
        // rows in that order.
        return (header, lines, periods, MerchStore.Version([header, .. lines, .. periods]));
    }

    /// <summary>
    /// Reads the numbering options for the same 26, 2 pair that Save passes when it consumes a
    /// number.
    /// </summary>
    internal Task<ErpNumberOption[]> Numbers(CancellationToken ct) => ErpNumbering.Read(_connection, null, new(_context.Company, _context.UserId, "", 26, 2), ct);

    /// <summary>
    /// Builds the card a client edits; its version is the value the client must send back to Save
    /// or Command.
    /// </summary>
    internal async Task<object> Card(int id, CancellationToken ct)
    {
        // Id 0 returns an empty new card whose version is MerchStore.Version() with no rows, the
        // same value Save compares for a new contract.
        if (id == 0) return new { header = new Dictionary<string, object?>(), lines = Array.Empty<object>(), periods = Array.Empty<object>(), version = MerchStore.Version(), numbers = await Numbers(ct) };
        var graph = await Graph(id, null, ct);
        using var parameters = new SqlCommand();
        // MaterialService.Scope adds its parameters to a throwaway SqlCommand and returns a SQL
        // condition on alias m; the parameters are copied into Rows tuples, and XML ones are
        // wrapped in SqlXmlList.Parameter.
        var scope = MaterialService.Scope(parameters, _context.Access, "m");
        var args = parameters.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.SqlDbType == SqlDbType.Xml ? new SqlXmlList.Parameter((string)p.Value) : p.Value)).ToArray();
        var materials = await Rows(null, $"SELECT l.Id,m.Kodu,m.Adi,m.Brm1,m.Kategorikodu FROM dbo.HizmetSozlesmeMalzemeler l JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeId AND m.SirketKodu=@company WHERE l.SirketKodu=@company AND l.SozlesmeId=@id AND {scope}", ct, [("@id", id), .. args]);
        foreach (var line in graph.Lines)
        {
            // Lines whose material falls outside the user's scope have no match and keep only
            // their stored Kodu and Adi, without unit or category.
            var material = materials.SingleOrDefault(r => I(r, "Id") == I(line, "Id"));
            if (material is not null)
            {
                line["Kodu"] = material["Kodu"];
                line["Adi"] = material["Adi"];
                line["MalzemeBrm"] = material.GetValueOrDefault("Brm1") ?? "";
                line["MalzemeKategori"] = material.GetValueOrDefault("Kategorikodu");
            }
        }
        var people = await Rows(null, "SELECT p.Id,b.No FaturaNo,t.Adi Teknisyen FROM dbo.HizmetSozlesmePeryot p JOIN dbo.HizmetSozlesmeleri s ON s.Id=p.SozlesmeId AND s.SirketKodu=@company LEFT JOIN dbo.Belgeler b ON b.BelgeId=p.FaturaId AND b.SirketKodu=@company LEFT JOIN dbo.Personel t ON t.PersonelId=p.PersonelId AND t.SirketKodu=@company WHERE p.SozlesmeId=@id", ct, ("@id", id));
        foreach (var period in graph.Periods)
        {
            // Single expects each loaded period to appear exactly once in the invoice and
            // technician query.
            var match = people.Single(r => I(r, "Id") == I(period, "Id"));
            period["FaturaNo"] = match.GetValueOrDefault("FaturaNo");
            period["Teknisyen"] = match.GetValueOrDefault("Teknisyen");
        }
        return new
        {
            header = AccountingAuditService.Wire(graph.Header),
            lines = AccountingAuditService.Wire(graph.Lines),
            periods = AccountingAuditService.Wire(graph.Periods),
            graph.Version,
            numbers = await Numbers(ct)
        };
    }


    /// <summary>
    /// A move to state 0 or 2 is refused while any period is invoiced. A move to state 2 also
    /// deletes the contract's customer movements, once each linked row's company and customer pass
    /// the checks. States 1 and 3 need no extra work here.
    /// </summary>
    private async Task ChangeState(int id, int state, List<Dictionary<string, object?>> periods, SqlTransaction tx, CancellationToken ct)
    {
        if (state is 0 or 2 && periods.Any(p => p["Faturalandi"] is true)) throw new ArgumentException("Faturalanmış hareketler var. Önce faturalamayı iptal edin.");
        if (state == 2)
        {
            var links = await Rows(tx, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeId=@id", ct, ("@id", id));
            // Rows from another company fail the whole request before anything is deleted.
            if (links.Any(r => S(r, "SirketKodu") != _context.Company)) throw new ErpAccessDeniedException();
            foreach (var link in links) await Customer(I(link, "CariId"), tx, ct);
            await Rows(tx, "DELETE dbo.CariHareketleri WHERE SozlesmeId=@id AND SirketKodu=@company", ct, ("@id", id));
        }
    }

    /// <summary>
    /// Creates (Id 0) or updates a contract and its material lines in one serializable transaction,
    /// returning the contract's Id.
    /// </summary>
    internal async Task<int> Save(ServiceContractSave input, CancellationToken ct)
    {
        ServiceContractRules.Validate(input);
        using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // For a new contract old stays default; the code below reads old only when input.Id is
        // above 0.
        var old = input.Id > 0 ? await Graph(input.Id, tx, ct) : default;
        if ((input.Id > 0 ? old.Version : MerchStore.Version()) != input.Version) throw new CardRuleException("Sözleşme veya bağlı kayıtlar değişti. Yeniden açın.", 409);
        await Customer(input.CustomerId, tx, ct);
        // A changed state follows the same rules as the state command.
        if (input.Id > 0 && I(old.Header, "DurumKodu") != input.State) await ChangeState(input.Id, input.State, old.Periods, tx, ct);
        // On update the stored header is copied, so columns this method does not set keep their
        // values; Id is removed so the writer does not get it as a column value.
        var values = input.Id > 0 ? new Dictionary<string, object?>(old.Header) : [];
        values.Remove("Id");
        foreach (var (key, value) in new (string, object?)[] { ("SirketKodu", _context.Company), ("FisNo", input.Number), ("CariId", input.CustomerId), ("Tarih", input.From), ("SozlesmeBaslangic", input.From), ("SozlesmeBitisi", input.To), ("Aciklama", input.Description), ("Tur", input.Type), ("DurumKodu", input.State), ("SozlesmePeriyoduTipi", input.PeriodType), ("SozlesmePeriyodDegeri", input.PeriodValue) }) values[key] = value;
        // Each code is turned into its label text. An out-of-range code is accepted only on update
        // and only when it equals the stored code, which keeps the label copied from the old
        // header. For example, a stored Tur of 7 with five Types passes unchanged, but a new
        // contract with Tur 7 is rejected.
        foreach (var (key, value, allowed) in new (string, int, string[])[] { ("TurYazi", input.Type, ServiceContractRules.Types), ("Durumu", input.State, ServiceContractRules.States), ("SozlesmePeriyoduTipiYazi", input.PeriodType, ServiceContractRules.PeriodTypes) })
            if (value >= 0 && value < allowed.Length) values[key] = allowed[value];
            else if (input.Id == 0 || I(old.Header, key == "TurYazi" ? "Tur" : key == "Durumu" ? "DurumKodu" : "SozlesmePeriyoduTipi") != value) throw new ArgumentException("Desteklenen bir sözleşme seçeneği seçiniz.");
        // The number is consumed inside the same transaction, so a failure later in the save rolls
        // back the number as well.
        await ErpNumbering.Consume(_connection, tx, new(_context.Company, _context.UserId, "", 26, 2), input.NumberingMode, input.NumberTemplateId, input.Number, ct);
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection, tx, "HizmetSozlesmeleri", _timeout, ct), values, input.Id == 0);
        var id = await SqlRecordWriter.Write(_connection, tx, "HizmetSozlesmeleri", "Id", input.Id, values, _timeout, ct);
        foreach (var line in input.Lines)
        {
            // A line with an Id must already belong to this contract, so a save cannot rewrite
            // lines of other contracts.
            if (line.Id > 0 && (input.Id == 0 || !old.Lines.Any(r => I(r, "Id") == line.Id))) throw new ErpAccessDeniedException();
            var material = (await Rows(tx, "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id", ct, ("@id", line.MaterialId))).SingleOrDefault();
            // Unless access is unrestricted, the material's YetkiKodu, if not empty, must be among
            // the user's codes, and its BolumKodu must be among the user's departments.
            if (material is null || (!_context.Access.Unrestricted && (S(material, "YetkiKodu") != "" && !_context.Access.Codes.Contains(S(material, "YetkiKodu")) || !_context.Access.Departments.Contains(S(material, "BolumKodu"))))) throw new ErpAccessDeniedException();
            var row = new Dictionary<string, object?> { { "SirketKodu", _context.Company }, { "SozlesmeId", id }, { "MalzemeId", line.MaterialId }, { "Kodu", material["Kodu"] }, { "Adi", material["Adi"] }, { "Miktar", line.Quantity }, { "Fiyat", line.Price } };
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection, tx, "HizmetSozlesmeMalzemeler", _timeout, ct), row, line.Id == 0);
            await SqlRecordWriter.Write(_connection, tx, "HizmetSozlesmeMalzemeler", "Id", line.Id, row, _timeout, ct);
        }
        // Stored lines whose Id is not among the submitted lines are deleted; new lines have Id 0
        // and match no stored line.
        if (input.Id > 0) foreach (var old2 in old.Lines.Where(r => !input.Lines.Any(l => l.Id == I(r, "Id"))))
                await Rows(tx, "DELETE dbo.HizmetSozlesmeMalzemeler WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(old2, "Id")));
        // No amount is passed, so Log sums the lines just written within this transaction.
        await Log(tx, id, "Sözleşme", input.Id == 0, false, values, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Writes the contract's business-log entry with its customer's code and name; when no amount
    /// is given, it sums Miktar*Fiyat over the stored lines, and the ?? 0m fallback covers a null
    /// total.
    /// </summary>
    private async Task Log(SqlTransaction tx, int id, string title, bool added, bool deleted, Dictionary<string, object?> header, CancellationToken ct, decimal? amount = null)
    {
        var customer = await Customer(I(header, "CariId"), tx, ct);
        amount ??= Convert.ToDecimal((await Rows(tx, "SELECT SUM(Miktar*Fiyat) Tutar FROM dbo.HizmetSozlesmeMalzemeler WHERE SozlesmeId=@id AND SirketKodu=@company", ct, ("@id", id))).Single().GetValueOrDefault("Tutar") ?? 0m);
        await ErpBusinessLog.Write(_connection, tx, _timeout, _context.Company, _context.UserId, _context.UserName, 26, 2, id, title, added, ct, deleted,
            null, ErpBusinessLog.Document(header.GetValueOrDefault("Tarih"), header.GetValueOrDefault("FisNo"), header.GetValueOrDefault("TurYazi"), amount.Value, ErpBusinessLog.RecordName(customer.GetValueOrDefault("Kodu"), customer.GetValueOrDefault("Adi")), null, null, header.GetValueOrDefault("Aciklama"), "Kalem Toplamı (TL)"));
    }

    /// <summary>
    /// Returns at most 100 personnel of the company. An empty search matches everyone; otherwise it
    /// matches a substring of Kodu or Adi.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> MaintenancePersonnel(string? search, CancellationToken ct) => Rows(null, "SELECT TOP(100) PersonelId id,Kodu code,Adi name FROM dbo.Personel WHERE SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,ISNULL(Kodu,N''))>0 OR CHARINDEX(@search,ISNULL(Adi,N''))>0) ORDER BY Kodu,PersonelId", ct, ("@search", search ?? ""));

    /// <summary>
    /// The period must belong to the contract; person is null when the period's PersonelId matches
    /// no personnel row. The version returned is the one SaveMaintenance checks.
    /// </summary>
    internal async Task<object> MaintenanceCard(int id, int periodId, CancellationToken ct)
    {
        var graph = await Graph(id, null, ct);
        var period = graph.Periods.SingleOrDefault(p => I(p, "Id") == periodId) ?? throw new ErpAccessDeniedException();
        return new { period = AccountingAuditService.Wire(period), person = (await Rows(null, "SELECT PersonelId id,Kodu code,Adi name FROM dbo.Personel WHERE SirketKodu=@company AND PersonelId=@person", ct, ("@person", I(period, "PersonelId")))).SingleOrDefault(), graph.Version, workOrderNumber = S(graph.Header, "FisNo") };
    }

    internal async Task SaveMaintenance(ServiceContractMaintenance input, CancellationToken ct)
    {
        ServiceContractRules.Validate(input);
        using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await Graph(input.Id, tx, ct);
        if (graph.Version != input.Version) throw new CardRuleException("Sözleşme veya bakım kaydı değişti. Yeniden açın.", 409);
        var period = graph.Periods.SingleOrDefault(p => I(p, "Id") == input.PeriodId) ?? throw new ErpAccessDeniedException();
        // The chosen personnel must exist in the company; the row is locked until commit.
        if ((await Rows(tx, "SELECT PersonelId FROM dbo.Personel WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PersonelId=@person", ct, ("@person", input.PersonnelId))).Count != 1) throw new ErpAccessDeniedException();
        // When completed, the date is the input date, else the stored date, else now; when not
        // completed, the stored date is kept. For example, completing with no input date on a
        // period already dated Mar 3 keeps Mar 3.
        var at = input.Completed ? input.CompletedAt ?? (period.GetValueOrDefault("TamamlamaTarihi") as DateTime?) ?? DateTime.Now : period.GetValueOrDefault("TamamlamaTarihi");
        var values = new Dictionary<string, object?> { { "Konu", input.Subject ?? string.Empty }, { "Aciklama", input.Description ?? string.Empty }, { "PersonelId", input.PersonnelId }, { "Tamamlandi", input.Completed }, { "TamamlamaTarihi", at } };
        // Validated as an update (false), since only existing periods are edited here.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection, tx, "HizmetSozlesmePeryot", _timeout, ct), values, false);
        await SqlRecordWriter.Write(_connection, tx, "HizmetSozlesmePeryot", "Id", input.PeriodId, values, _timeout, ct);
        // Logged under the period Id, with the contract number and a summary giving the period Id
        // and its completion state.
        await ErpBusinessLog.Write(_connection, tx, _timeout, _context.Company, _context.UserId, _context.UserName, 26, 2, input.PeriodId, "Sözleşme peryodu bakım kaydı", false, ct, false,
            null, ErpBusinessLog.Card(S(graph.Header, "FisNo"), input.Subject, $"Peryot ID: {input.PeriodId} · Tamamlandı: {(input.Completed ? "Evet" : "Hayır")}"));
        await tx.CommitAsync(ct);
    }
}
