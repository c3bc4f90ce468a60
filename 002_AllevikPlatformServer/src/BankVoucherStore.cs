/*
 * Loads, locks and checks bank voucher records for one company under the caller's access context:
 * the header row in dbo.BankaFisleri, its rows in dbo.BankaHareketleri and the linked
 * dbo.CariHareketleri rows. It also offers low-level write and delete helpers. Every query goes
 * through the shared transaction field, so entry points such as Open and ContractPlanTotal set
 * that field before reading and clear it in a finally block. Open reads and guards a voucher
 * inside one serializable transaction, hashes its full Graph into a version string, adds per-type
 * editor flags to the items and commits. GuardExisting chains the date, structure, ownership,
 * approval and reference checks that an existing voucher must pass.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class BankVoucherStore
{
    private readonly SqlConnection connection;
    private readonly BankVoucherContext context;
    /// <summary>
    /// Command timeout in seconds, handed to SqlRowReader, the schema reader, the writers and
    /// Execute.
    /// </summary>
    private readonly int timeout;
    /// <summary>
    /// Called at the very start of Open, before any transaction is begun.
    /// </summary>
    private readonly Action verifySource;
    private readonly BankInvoicePolicy? invoicePolicy;
    private readonly Action? verifyInvoiceSource;
    /// <summary>
    /// Null outside an active operation; Rows, Write and Execute all pass it, so commands issued
    /// while it is null run without a transaction.
    /// </summary>
    private SqlTransaction? transaction;
    /// <summary>
    /// Stays 0 unless set elsewhere; GuardExisting lets a header with EntegrasyonKaydi pass only
    /// when its ID equals this value.
    /// </summary>
    private int deletingStationReceiptId;
    private PosSettlement? posSettlement;

    public BankVoucherStore(
        SqlConnection connection,
        BankVoucherContext context,
        int timeout,
        Action verifySource,
        BankInvoicePolicy? invoicePolicy = null,
        Action? verifyInvoiceSource = null)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
        this.verifySource = verifySource;
        this.invoicePolicy = invoicePolicy;
        this.verifyInvoiceSource = verifyInvoiceSource;
    }

    private BankContext Bank => context.Bank;

    /// <summary>
    /// Returns each result row as a column-name dictionary; parameters are given as name/value
    /// tuples.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);

    /// <summary>
    /// I, N, B and S turn a missing key or null value into 0, 0m, false and "". B is true only for
    /// a boxed bool true.
    /// </summary>
    private static int I(Dictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    private static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0m);
    private static bool B(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is true;
    private static string S(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";

    /// <summary>
    /// Serializes the value to JSON, hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase
    /// hex characters, so any change to any serialized field changes the result.
    /// </summary>
    private static string Version(object value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    /// <summary>
    /// UPDLOCK,HOLDLOCK keep the header row locked until the transaction ends. A missing row, a
    /// foreign department or a hidden document the caller may not see all raise the same
    /// ErpAccessDeniedException.
    /// </summary>
    private async Task<Dictionary<string, object?>> Header(int id, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Bank.Company));
        var r = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Department(r["BolumKodu"]) || (B(r, "GizliBelge") && !context.CanHidden))
        {
            throw new ErpAccessDeniedException();
        }

        return r;
    }

    /// <summary>
    /// Each movement must carry the company, HareketModul 7 and this voucher's ID, or the read
    /// fails with 409. Account and Customer are then called with active=false, so access is checked
    /// but inactive cards are accepted for existing data.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Movements(int id, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE BankaFisId=@id ORDER BY ID", ct, ("@id", id));
        foreach (var r in rows)
        {
            if (S(r, "SirketKodu") != Bank.Company || I(r, "HareketModul") != 7 || I(r, "HareketBelgeId") != id)
            {
                throw new CardRuleException("Banka fişinin hareket ilişkileri uyuşmuyor.", 409);
            }

            await Account(I(r, "BankaId"), false, ct);
            if (I(r, "CariId") > 0)
            {
                await Customer(I(r, "CariId"), false, ct);
            }
        }

        return rows;
    }

    /// <summary>
    /// Collects CariHareketleri rows with module 7 whose HareketBelgeId is a movement ID, then
    /// appends DbsOrphanCustomers. DistinctBy keeps the first row per ID, so overlaps count once.
    /// Any row from another company fails the whole read.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Customers(List<Dictionary<string, object?>> movements, CancellationToken ct)
    {
        var result = new List<Dictionary<string, object?>>();
        foreach (var h in movements)
        {
            result.AddRange(await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=7 AND HareketBelgeId=@id ORDER BY ID", ct, ("@id", I(h, "ID"))));
        }

        result.AddRange(await DbsOrphanCustomers(movements, ct));
        result = result.DistinctBy(r => I(r, "ID")).ToList();
        if (result.Any(r => S(r, "SirketKodu") != Bank.Company))
        {
            throw new CardRuleException("Cari hareket başka şirket kapsamında.", 409);
        }

        return result;
    }

    /// <summary>
    /// Property names of the anonymous object become the JSON keys that Version hashes, so renaming
    /// or reordering them changes every version string.
    /// </summary>
    private async Task<object> Graph(int id, CancellationToken ct)
    {
        var header = await Header(id, ct);
        var items = await Movements(id, ct);
        var customers = await Customers(items, ct);
        var dbsGraph = await DbsGraph(header, items, ct);
        var paymentGraph = await PaymentGraph(header, items, ct);
        var posGraph = await PosGraph(header, ct);
        return new { header, items, customers, dbsGraph, paymentGraph, posGraph };
    }

    private async Task GuardDate(DateTime date, CancellationToken ct)
    {
        // 1753-01-01 is the lower bound of SQL Server datetime; years from 9999 upward are also
        // rejected.
        if (date < new DateTime(1753, 1, 1) || date.Year >= 9999)
        {
            throw new ArgumentException("Fiş tarihi geçersiz.");
        }

        // Any ModulKitleme row for the company with module 7 or -1 whose Baslangic..Bitis range
        // covers the date, both ends included, blocks the date.
        var lock0 = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(7,-1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", Bank.Company), ("@date", date));
        if (lock0.Count > 0)
        {
            throw new CardRuleException("İlgili tarih banka modülü için kilitli.", 409);
        }
    }

    private async Task<Dictionary<string, object?>> Account(int id, bool active, CancellationToken ct)
    {
        var rows = await Rows("SELECT ID,HesapKodu,HesapAdi,Aktif,DovizTuru,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Bank.Company));
        var r = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Code(r["YetkiKodu"]))
        {
            throw new ErpAccessDeniedException();
        }

        // Only an explicit false blocks; a null Aktif passes, and with active=false the check is
        // skipped.
        if (active && r["Aktif"] is bool and false)
        {
            throw new CardRuleException("Banka hesabı pasif.", 409);
        }

        return r;
    }

    private async Task<Dictionary<string, object?>> Customer(int id, bool active, CancellationToken ct)
    {
        var rows = await Rows("SELECT CariId,Kodu,Adi,Aktif,YetkiKodu,BolumKodu,Turu,PlasiyerId FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Bank.Company));
        var r = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Besides the authority code, customer types in HiddenTypes are denied unless access is
        // unrestricted.
        if (!context.Code(r["YetkiKodu"]) || (!Bank.Access.Unrestricted && Bank.Access.HiddenTypes.Contains((short)I(r, "Turu"))))
        {
            throw new ErpAccessDeniedException();
        }

        // New work also rejects Turu 90, not only an Aktif of false.
        if (active && ((r["Aktif"] is bool and false) || I(r, "Turu") == 90))
        {
            throw new CardRuleException("Pasif veya arşiv cariyle yeni işlem yapılamaz.", 409);
        }

        return r;
    }

    /// <summary>
    /// Every check throws on failure; the method returns normally only if the voucher may be
    /// changed.
    /// </summary>
    private async Task GuardExisting(Dictionary<string, object?> header, List<Dictionary<string, object?>> movements, CancellationToken ct)
    {
        BankVoucherRules.Demand(I(header, "Turu"));
        await GuardDate(Convert.ToDateTime(header["Tarih"]), ct);
        // For type 11 the voucher needs exactly one movement when Durumu is 0 and none otherwise,
        // with no customer, no GirisBankaId, no virman flag, zero Komisyon and a positive
        // IslemFisiMuhasebeHesapId. Example: Durumu 0 with two movements throws.
        if (I(header, "Turu") == 11 && (movements.Count != (I(header, "Durumu") == 0 ? 1 : 0) || movements.Any(h => I(h, "CariId") != 0 || I(h, "GirisBankaId") != 0
            || B(h, "VirmanSatirHareketi") || N(h, "Komisyon") != 0 || !(I(h, "IslemFisiMuhasebeHesapId") > 0))))
        {
            throw new CardRuleException("İşlem fişinin hareket yapısı uyuşmuyor.", 409);
        }

        if (B(header, "Muhasebelesti") || I(header, "MuhasebeFisId") > 0)
        {
            throw new CardRuleException("Muhasebeleşmiş fiş için önce ilgili muhasebe kaydı kaldırılmalıdır.", 409);
        }

        // The EntegrasyonKaydi exception applies only to the voucher whose ID matches
        // deletingStationReceiptId.
        if (B(header, "FaturaModulu") || I(header, "BagliBelgeFaturaId") > 0 || I(header, "SozlesmeOdemePlaniId") > 0
            || (B(header, "EntegrasyonKaydi") && deletingStationReceiptId != I(header, "ID")))
        {
            throw new CardRuleException("Fiş fatura, sözleşme veya banka entegrasyonuna bağlı; kaynak modülden işlem yapın.", 409);
        }

        foreach (var h in movements)
        {
            if (I(h, "KrediMasrafOdemeFaturasi") > 0 && I(header, "Turu") != 10)
            {
                throw new CardRuleException("Kredi masraf bağlantısı kaynak modüle ait.", 409);
            }

            bool dbsOwned = I(h, "DbsKayitId") > 0;
            // DbsKayitId links are valid only on types 51 and 52.
            if (dbsOwned && I(header, "Turu") is not 51 and not 52)
            {
                throw new CardRuleException("DBS bağlantısı bu fiş türüne ait değil.", 409);
            }

            await GuardDate(Convert.ToDateTime(h["Tarih"]), ct);
            // Approved movements need the admin or change-approved right; others get access
            // denied, not 409.
            if (B(h, "Onaylandi") && !context.Admin && !context.ChangeApproved)
            {
                throw new ErpAccessDeniedException();
            }

            string[] blocked = ["Kilitlendi", "EmaneteAlindi", "KurFarkiHareketineDonustu", "Muhasebelesti", "DisProgramaAktarim"];
            string[] linked = ["MuhasebeFisId", "KrediKartiHarcamaFisId", "SozlesmeId", "SozlesmeOdemePlaniId", "VisaPosId", "CanliHareketId", "PersonelFisId"];
            // Any true flag in blocked or any positive ID in linked makes the movement belong to
            // another module.
            if (blocked.Any(k => B(h, k)) || linked.Any(k => I(h, k) > 0))
            {
                throw new CardRuleException("Banka hareketi kilitli, onaylı bir bağlı işlem içeriyor veya kaynak modüle ait.", 409);
            }
        }

        await GuardPosExisting(header, movements, ct);
        await GuardPaymentExisting(header, movements, ct);
        if (I(header, "Turu") is 51 or 52)
        {
            await GuardDbsExisting(header, movements, ct);
        }

        var customers = await Customers(movements, ct);
        foreach (var h in movements)
        {
            var linked = customers.Where(r => I(r, "HareketBelgeId") == I(h, "ID")).ToArray();
            // Outside types 51 and 52, a movement needs exactly one customer row when the type is
            // 1–4 and Durumu is 0, and none otherwise. That row must match CariId, Tutar and
            // DovizTutar and mirror the sides. Example: a movement with Alacak 500 needs a
            // customer row with Borc 500. Types 51 and 52 only require matching CariId.
            if ((I(header, "Turu") is not 51 and not 52 && linked.Length != (I(header, "Turu") is >= 1 and <= 4 or 51 or 52 && I(header, "Durumu") == 0 ? 1 : 0)) || linked.Any(r =>
                I(r, "CariId") != I(h, "CariId") || (I(header, "Turu") is not 51 and not 52 && (N(r, "Tutar") != N(h, "Tutar") || N(r, "DovizTutar") != N(h, "DovizTutar")
                || N(r, "Borc") != N(h, "Alacak") || N(r, "Alacak") != N(h, "Borc")))))
            {
                throw new CardRuleException("Fişin cari hareket bağlantısı beklenen yapıda değil.", 409);
            }
        }

        foreach (var c in customers)
        {
            await Customer(I(c, "CariId"), false, ct);
            if (!context.Department(c["BolumKodu"]) || (B(c, "GizliBelge") && !context.CanHidden))
            {
                throw new ErpAccessDeniedException();
            }

            // A customer row is still untouched only when AcikTutar equals Tutar; any partial
            // closing blocks the change.
            if (B(c, "Muhasebelesti") || B(c, "Onaylandi") || N(c, "AcikTutar") != N(c, "Tutar"))
            {
                throw new CardRuleException("Cari hareket kapanmış, onaylanmış veya muhasebeleşmiş.", 409);
            }

            // The predicate is true only for dbo.CariOzelHesap, and only when the voucher type is
            // 51 or 52.
            await SqlRecordReferenceGuard.DemandNone(
                connection, transaction, timeout, "CariHareketleri", "ID", I(c, "ID"),
                ["CariHareketId", "KarsiIslemCariHareketId", "CariHareketBorcId", "CariHareketAlacakId"],
                (schema, table, column) => (I(header, "Turu") is 51 or 52) && schema == "dbo" && table == "CariOzelHesap", ct);
        }

        // The predicate is true for BankaHareketleri.BankaFisId, for VisaPosVirmanFisId on type 7,
        // for KrediKartHarcamaDetay.OdemeBankaFisId on type 13 and for
        // KrediOdemePlani.OdemeBankaHareketId on type 10.
        await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "BankaFisleri", "ID", I(header, "ID"),
            ["BankaFisId", "OdemeBankaFisId", "EslenenBankaFisId", "VisaPosVirmanFisId"],
            (s, t, c) => s == "dbo" && ((t == "BankaHareketleri" && (c == "BankaFisId" || (I(header, "Turu") == 7 && c == "VisaPosVirmanFisId")))
                || (I(header, "Turu") == 13 && t == "KrediKartHarcamaDetay" && c == "OdemeBankaFisId")
                || (I(header, "Turu") == 10 && t == "KrediOdemePlani" && c == "OdemeBankaHareketId")), ct);
        foreach (var h in movements)
        {
            // With an always-false predicate, every listed column pointing at the movement is
            // subject to DemandNone.
            await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "BankaHareketleri", "ID", I(h, "ID"),
                ["BankaHareketId", "OdemeBankaHareketId", "EslenenBankaHareketId"], (_, _, _) => false, ct);
        }
    }

    /// <summary>
    /// Borrows the caller's transaction, which must be on this connection, and clears the field
    /// afterwards without committing or rolling back; the caller owns the transaction.
    /// </summary>
    internal async Task<(decimal, int)> ContractPlanTotal(int plan, SqlTransaction tx, CancellationToken ct)
    {
        if (!ReferenceEquals(tx.Connection, connection) || plan <= 0)
        {
            throw new ArgumentException("Sözleşme banka ödeme bağlantısı geçersiz.");
        }

        transaction = tx;
        try
        {
            var rows = await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SozlesmeOdemePlaniId=@plan ORDER BY ID",
                ct, ("@plan", plan));
            foreach (var r in rows)
            {
                if (S(r, "SirketKodu") != Bank.Company)
                {
                    throw new ErpAccessDeniedException();
                }

                await Account(I(r, "BankaId"), false, ct);
                if (I(r, "CariId") > 0)
                {
                    await Customer(I(r, "CariId"), false, ct);
                }
            }

            // Returns the Tutar sum and the lowest movement ID, or (0, 0) when nothing is linked.
            // Example: IDs 12 and 15 with Tutar 100 and 250 give (350, 12).
            return (rows.Sum(r => N(r, "Tutar")), rows.Count == 0 ? 0 : I(rows[0], "ID"));
        }
        finally
        {
            transaction = null;
        }
    }

    /// <summary>
    /// With id 0 the type argument is used. With a positive id the header's Turu replaces it. A
    /// negative id skips the header but reaches Graph, whose Header call then throws
    /// ErpAccessDeniedException.
    /// </summary>
    internal async Task<object> Open(int id, int type, CancellationToken ct)
    {
        verifySource();
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            var header = id > 0 ? await Header(id, ct) : null;
            type = header == null ? type : I(header, "Turu");
            BankVoucherRules.Demand(type);
            if (type is 54 or 59)
            {
                throw new ArgumentException("Banka hizmet faturası ekranını kullanın.");
            }

            var items = id > 0 ? await Movements(id, ct) : [];
            if (header != null)
            {
                await GuardExisting(header, items, ct);
            }
            // A new voucher always gets the hash of "{}". The version is taken before the Web*
            // keys are added, and Graph reads its own rows, so these flags never affect it.
            string version = id == 0 ? Version(new object()) : Version(await Graph(id, ct));
            if (type == 10 && id > 0)
            {
                var paymentRows = await PaymentRows(type, id, ct);
                foreach (var item in items)
                {
                    // Every item gets the same value: true if any movement has
                    // KrediMasrafOdemeFaturasi; WebLoanPlanId is set only when exactly one payment
                    // row exists.
                    item["WebCreateExpenseInvoice"] = items.Any(h => I(h, "KrediMasrafOdemeFaturasi") > 0);
                    item["WebLoanPlanId"] = paymentRows.Count == 1 ? I(paymentRows[0], "Id") : 0;
                }
            }
            if (type == 13 && id > 0)
            {
                var paymentRows = await PaymentRows(type, id, ct);
                foreach (var item in items)
                {
                    item["WebAutoAllocate"] = paymentRows.Count > 0;
                }
            }
            if (type == 7 && id > 0)
            {
                var origins = await PosOrigins(id, ct);
                foreach (var item in items)
                {
                    // The origin ID is filled in only when exactly one POS origin is found;
                    // otherwise 0.
                    item["WebPosMovementId"] = origins.Count == 1 ? I(origins[0], "ID") : 0;
                }
            }
            await tx.CommitAsync(ct);
            return EditorResult(id, type, header, items, version);
        }
        finally
        {
            // Disposing the uncommitted transaction by using rolls it back when any guard throws.
            transaction = null;
        }

    }

    private async Task<int> Write(string table, int id, Dictionary<string, object?> values, CancellationToken ct, bool sourceReceipt = false)
    {
        // The schema is read inside the current transaction; id 0 tells Validate that the values
        // describe a new row.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, table, timeout, ct), values, id == 0);
        if (!sourceReceipt)
        {
            return await SqlRecordWriter.Write(connection, transaction, table, "ID", id, values, timeout, ct);
        }

        return await SqlRecordWriter.WriteSourceReceipt(connection, transaction, table, "ID", id, values, timeout, ct);
    }

    private async Task Execute(string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        foreach (var (name, value) in args)
        {
            // Null values become DBNull.Value so the parameter is sent as SQL NULL instead of
            // being omitted.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        await command.ExecuteNonQueryAsync(ct);
    }

    private async Task Remove(List<Dictionary<string, object?>> items, CancellationToken ct)
    {
        // Customer rows keyed by each movement ID are deleted in a first pass, before any movement
        // is deleted.
        foreach (var h in items)
        {
            await Execute("DELETE dbo.CariHareketleri WHERE HareketModul=7 AND HareketBelgeId=@id AND SirketKodu=@company", ct, ("@id", I(h, "ID")), ("@company", Bank.Company));
        }

        foreach (var h in items)
        {
            // The extra BankaFisId and company filters make a mismatched dictionary delete nothing
            // instead of another voucher's row.
            await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id AND BankaFisId=@voucher AND SirketKodu=@company", ct, ("@id", I(h, "ID")), ("@voucher", I(h, "BankaFisId")), ("@company", Bank.Company));
        }
    }
}
