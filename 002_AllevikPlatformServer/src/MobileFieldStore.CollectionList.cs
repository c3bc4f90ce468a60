/*
 * Reads and changes mobile collection slips and customer product bans in the ERP database for one
 * company, within the caller's customer access. Most operations open their own serializable
 * transaction on the shared connection, read the header row through CollectionRow or Ban under
 * lock hints, compare versions with CheckVersion before any write, log the change and commit; if
 * anything throws, the transaction is disposed in finally without a commit. Every query goes
 * through Rows, and customer visibility is added as inline SQL text built by CustomerScope.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Contracts;
using System.Data;
using System.Data.Common;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class MobileFieldStore {
    /// <summary>
    /// After the chained overload runs with company passed again as its sixth argument, the body
    /// assigns the fields again from these arguments, so branch comes from department. It then sets
    /// ApprovalType to 2.
    /// </summary>
    public MobileFieldStore(SqlConnection connection, string company, string department, int timeout, CustomerAccess access, Func<string, CancellationToken, Task<MobileReportDatabase>>? reportDatabase = null)
        : this(connection, company, department, timeout, access, company, reportDatabase) {
        this.connection = connection; this.company = company; branch = department; this.timeout = timeout; customerAccess = access; this.reportDatabase = reportDatabase;
        ApprovalType = 2;
    }
    /// <summary>
    /// Builds the flat rows of the collection slip report, one per payment line, reading every slip
    /// inside one serializable transaction so that balances and lines come from the same state.
    /// </summary>
    internal async Task<ReportDataSnapshot> CollectionReport(int[] ids, bool average, CancellationToken ct) {
        // Accepts 1 to 500 ids with no repeats, so [4, 4] fails because Distinct gives one id for
        // two entries.
        if (ids.Length is < 1 or > 500 || ids.Distinct().Count() != ids.Length) throw new ArgumentException("Bordro için 1–500 farklı tahsilat seçin.");
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try {
            var result = new List<Dictionary<string, object?>>();
            // Ids are read in ascending order, so the report order does not depend on the caller's
            // order. CollectionRow takes update and range locks here, since readOnly is left
            // false.
            foreach (var id in ids.Order()) {
                var first = await CollectionRow(id, transaction, ct);
                var customers = await Rows("SELECT c.* FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.Kodu=@code AND c.SirketKodu=@company AND " + CustomerScope("c"), transaction, ct, ("@code", first["CARIKOD"]), ("@company", company));
                // Single throws if the customer code matches no row in scope or matches more than
                // one.
                var customer = customers.Single();
                var reps = await Rows("SELECT TOP(1) AD FROM dbo.ST_TABLO_KULLANICI WHERE KODU=@code ORDER BY ID", transaction, ct, ("@code", first["STKOD"]));
                // The salesperson name is optional: with no match, stad becomes an empty string.
                var rep = reps.SingleOrDefault();
                var movements = await Rows("SELECT ID,Tarih,Vade,Borc,Alacak,GizliBelge FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company ORDER BY Tarih,ID", transaction, ct, ("@id", customer["CariId"]), ("@company", company));
                DateTime? due = null;
                // The average due date leaves out hidden documents (GizliBelge true) and is
                // computed against today, with every field AverageDue does not need set to zero or
                // empty.
                if (average) due = CustomerFinancialRules.AverageDue(movements.Where(m => m.GetValueOrDefault("GizliBelge") is not true).Select(m => new CustomerFinancialMovement(Integer(m, "ID"), m.GetValueOrDefault("Tarih") as DateTime?, m.GetValueOrDefault("Vade") as DateTime?, Number(m, "Borc"), Number(m, "Alacak"), 0m, 0m, 0m, 0m, 0, "", "", "", 0, "")).ToArray(), DateTime.Today);
                foreach (var line in await CollectionLines(id, transaction, ct)) {
                    // The 50,000 cap counts rows across all slips, and the whole report fails with
                    // 409 rather than returning a truncated list.
                    if (result.Count >= 50000) throw new CardRuleException("Bordro 50.000 kalemi aşıyor; kısmi çıktı verilmedi.", 409);
                    var type = Integer(line, "TURKOD");
                    var amount = Convert.ToDouble(line.GetValueOrDefault("TUTAR") ?? 0d);
                    // TURKOD 1 to 4 puts the amount into exactly one of nakit, visa, cek or senet,
                    // and any other code leaves all four at zero. OrtalamaVadeGun is the day
                    // difference from today, so a due date ten days ahead gives 10 and one five
                    // days past gives -5. The three balances split movements into all, hidden and
                    // non-hidden.
                    result.Add(new() { ["tarih"] = first.GetValueOrDefault("TARIH") ?? DateTime.Today, ["fisno"] = Text(first, "FISNO"), ["stkod"] = Text(first, "STKOD"), ["stad"] = rep is null ? "" : Text(rep, "AD"), ["carikod"] = Text(first, "CARIKOD"), ["cariad"] = Text(customer, "Adi"), ["aciklama"] = Text(first, "ACIKLAMA"), ["tur"] = Text(line, "TUR"), ["turkod"] = type.ToString(), ["vade"] = line.GetValueOrDefault("VADE") ?? DateTime.Today, ["tutar"] = amount, ["odemeyer"] = Text(line, "ODEMEYER"), ["banka"] = Text(line, "BANKA"), ["hesapno"] = Text(line, "HESAPNO"), ["serino"] = Text(line, "SERINO"), ["netsisfisno"] = Text(line, "NETSISFISNO"), ["nakit"] = type == 1 ? amount : 0, ["visa"] = type == 2 ? amount : 0, ["cek"] = type == 3 ? amount : 0, ["senet"] = type == 4 ? amount : 0, ["senedeistaciklama"] = Integer(line, "SENEDEIST") == 1 ? $"{Text(line, "SENETNO")} Numaralı Senede İstinaden Yapılmış Tahsilat." : "", ["makbuzno"] = Text(first, "MAKBUZNO"), ["BakiyeToplam"] = CollectionMain(movements), ["BakiyeGizli"] = CollectionMain(movements.Where(m => m.GetValueOrDefault("GizliBelge") is true)), ["BakiyeNormal"] = CollectionMain(movements.Where(m => m.GetValueOrDefault("GizliBelge") is not true)), ["OrtalamVade"] = due, ["OrtalamaVadeGun"] = due is null ? null : (decimal)(due.Value - DateTime.Today).TotalDays });
                }
            }
            await transaction.CommitAsync(ct);
            return new("DatasetRapor", "TabloTahsilatBodro", "XtraReportMobilTahsilatBodro", [new("TabloTahsilatBodro", CollectionReportColumns, result)]);
        } finally { transaction.Dispose(); }
    }
    /// <summary>
    /// Lists slips for a date range with per-type totals, commercial totals, count diagnostics and
    /// a transfer version for each row, all read in one serializable transaction.
    /// </summary>
    internal async Task<object?> Collections(MobileCollectionFilter filter, CancellationToken ct, bool includeUnassigned = false) {
        // At least one of Untransferred or Transferred must be set, because the query keeps only
        // rows that match a chosen transfer state.
        if (filter.From.Year < 1900 || filter.To.Year >= 9999 || filter.From > filter.To || (!filter.Untransferred && !filter.Transferred) || filter.Salesperson?.Length > 100) throw new ArgumentException("Tarih aralığını ve aktarım durumu seçimini kontrol edin.");
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try {
            // An empty salesperson matches every slip; otherwise it is used as a LIKE pattern.
            // Setting Cancelled includes slips whose DURUMU is not 1. Transfer state is decided
            // only by whether NETSISAKTARIM is null.
            var rows = await Rows($"SELECT f.ID,f.TARIH,f.FISNO,f.STKOD,c.CariId,c.Adi CariAdi,f.CARIKOD,f.TOPLAM,f.ACIKLAMA,f.MOBILKAYITZAMAN,f.AKTARIMZAMAN,f.DURUMU,f.NETSISFISNO,f.SUBEKODU,f.MAKBUZNO,f.GIZLIBELGE,f.PROJEKODU,f.NETSISAKTARIM FROM dbo.ST_TABLO_TAHSILATFIS f JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE {MobileCollectionCompany.Predicate("f", "@company", "dbo.")} AND {CustomerScope("c")} AND f.TARIH>=@from AND f.TARIH<=@to AND (@salesperson=N'' OR f.STKOD LIKE @salesperson) AND (@cancelled=1 OR f.DURUMU=1) AND ((@untransferred=1 AND f.NETSISAKTARIM IS NULL) OR (@transferred=1 AND f.NETSISAKTARIM IS NOT NULL)) ORDER BY f.TARIH,f.ID", transaction, ct, ("@company", company), ("@from", filter.From.Date), ("@to", filter.To.Date), ("@salesperson", filter.Salesperson ?? ""), ("@cancelled", filter.Cancelled), ("@untransferred", filter.Untransferred), ("@transferred", filter.Transferred));
            // Totals count only active slips (DURUMU=1) in the date range and ignore the
            // salesperson and transfer filters of the list.
            var totals = await Rows($"SELECT d.TURKOD,SUM(d.TUTAR) Total FROM dbo.ST_TABLO_TAHSILATDETAY d JOIN dbo.ST_TABLO_TAHSILATFIS f ON f.ID=d.FISID JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE {MobileCollectionCompany.Predicate("f", "@company", "dbo.")} AND f.DURUMU=1 AND f.TARIH>=@from AND f.TARIH<=@to AND {CustomerScope("c")} GROUP BY d.TURKOD", transaction, ct, ("@company", company), ("@from", filter.From.Date), ("@to", filter.To.Date));
            var until = ReportPrintRules.End(DateOnly.FromDateTime(filter.To));
            // Department names are inlined as quoted N'' literals with apostrophes doubled. With
            // no departments the list is IN(NULL), which matches nothing, so only headers with an
            // empty or null department pass.
            var headerScope = customerAccess.Unrestricted ? "1=1" : "(h.BolumKodu IS NULL OR h.BolumKodu=N'' OR h.BolumKodu IN(" + (customerAccess.Departments.Count == 0 ? "NULL" : string.Join(',', customerAccess.Departments.Select(s => "N'" + s.Replace("'", "''") + "'"))) + "))";
            // A movement header passes only if at least one linked customer movement is in scope
            // and none is out of scope.
            var movementScope = customerAccess.Unrestricted ? "1=1" : $"EXISTS(SELECT 1 FROM dbo.CariHareketleri ch JOIN dbo.Cariler c ON c.CariId=ch.CariId AND c.SirketKodu=ch.SirketKodu WHERE ch.SirketKodu=@company AND ch.HareketModul=2 AND ch.HareketBelgeId=h.ID AND {CustomerScope("c")}) AND NOT EXISTS(SELECT 1 FROM dbo.CariHareketleri ch JOIN dbo.Cariler c ON c.CariId=ch.CariId AND c.SirketKodu=ch.SirketKodu WHERE ch.SirketKodu=@company AND ch.HareketModul=2 AND ch.HareketBelgeId=h.ID AND NOT ({CustomerScope("c")}))";
            // Each half of the UNION ALL is an aggregate with no GROUP BY, so it returns one row
            // even when nothing matches, with a null Total in that case. Both halves run up to the
            // end date from ReportPrintRules.End, not up to filter.To.
            var commercial = await Rows(
                $"SELECT 1 TURKOD,SUM(h.Toplam) Total FROM dbo.KasaFisleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company AND h.Durumu=0 AND h.Tarih>=@from AND h.Tarih<=@until AND (h.Ozelkod LIKE N'Mobil%' OR h.Ozelkod LIKE N'PC%') AND {headerScope} AND {CustomerScope("c")} " +
                $"UNION ALL SELECT 2 TURKOD,SUM(h.Tutar) Total FROM dbo.CariHareketFisleri h WHERE h.SirketKodu=@company AND h.Durumu=0 AND h.Turu=70 AND h.Tarih>=@from AND h.Tarih<=@until AND (h.Ozelkod LIKE N'Mobil%' OR h.Ozelkod LIKE N'PC%') AND {headerScope} AND {movementScope}",
                transaction, ct, ("@company", company), ("@from", filter.From.Date), ("@until", until));
            // authorizedCount counts every visible slip of the company regardless of date, and
            // dateCount counts only those in the range.
            var diagnosticRow = await Rows("SELECT COUNT(*) authorizedCount,COUNT(CASE WHEN f.TARIH>=@from AND f.TARIH<=@to THEN 1 END) dateCount FROM dbo.ST_TABLO_TAHSILATFIS f JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE " + MobileCollectionCompany.Predicate("f", "@company", "dbo.") + " AND " + CustomerScope("c"), transaction, ct, ("@company", company), ("@from", filter.From.Date), ("@to", filter.To.Date));
            var diagnostics = diagnosticRow.Single();
            // The unassigned count looks at slips with no company code and is not limited by
            // company or customer scope.
            if (includeUnassigned) diagnostics["unassignedCount"] = (await Rows("SELECT COUNT(*) total FROM dbo.ST_TABLO_TAHSILATFIS WHERE NULLIF(SirketKodu,N'') IS NULL", transaction, ct)).Single()["total"];
            // Each listed row costs one extra version query.
            foreach (var row in rows) {
                var version = await CollectionVersion(Integer(row, "ID"), transaction, ct, true);
                row["transferVersion"] = version;
            }
            await transaction.CommitAsync(ct);
            return new { values = rows, totals, commercial, diagnostics };
        } finally { transaction.Dispose(); }
    }
    /// <summary>
    /// Lock hints depend on context: none without a transaction, HOLDLOCK for read-only calls, and
    /// UPDLOCK with HOLDLOCK before a write.
    /// </summary>
    internal async Task<Dictionary<string, object?>> CollectionRow(int id, SqlTransaction? t, CancellationToken ct, bool readOnly = false) {
        var rows = await Rows($"SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f {(t is null ? "" : readOnly ? "WITH(HOLDLOCK)" : "WITH(UPDLOCK,HOLDLOCK)")} JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE f.ID=@id AND {MobileCollectionCompany.Predicate("f", "@company", "dbo.")} AND {CustomerScope("c")}", t, ct, ("@id", id), ("@company", company));
        // A slip that is missing, belongs to another company or falls outside customer scope
        // raises the same access-denied error.
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    internal async Task<object?> Collection(int id, CancellationToken ct) {
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The detail lines have no scope filter of their own; the header read runs first and
        // throws before any line is read for a slip outside scope.
        try { var row = await CollectionRow(id, transaction, ct, true); var version = CardRecordValues.Version(row); var commercialVersion = await CollectionVersion(id, transaction, ct, true); var rows = await Rows("SELECT ID,TUR,TURKOD,VADE,TUTAR,ODEMEYER,BANKA,BANKAKOD,HESAPNO,SERINO,NETSISFISNO,NETSISAKTARIMZAMAN,SENEDEIST,SENETNO,VISAONAYKODU FROM dbo.ST_TABLO_TAHSILATDETAY WHERE FISID=@id ORDER BY ID", transaction, ct, ("@id", id)); var result = new { id, version, commercialVersion, lines = rows }; await transaction.CommitAsync(ct); return result; }
        finally { transaction.Dispose(); }
    }
    internal async Task CollectionStatus(MobileSave input, bool restore, int user, string name, CancellationToken ct) {
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Restore sets DURUMU to 1 and cancel sets it to 0, and asking for the state the slip
        // already has gives a 409. A missing DURUMU reads as -1, so both directions proceed. The
        // version check runs before the status check.
        try { var row = await CollectionRow(input.Id, transaction, ct); CheckVersion(row, input.Version); var status = Convert.ToInt32(row.GetValueOrDefault("DURUMU") ?? -1); if (restore && status == 1 || !restore && status == 0) throw new CardRuleException("Tahsilat zaten bu durumda. Yeniden listeleyin.", 409); await Rows("UPDATE dbo.ST_TABLO_TAHSILATFIS SET DURUMU=@status WHERE ID=@id", transaction, ct, ("@id", input.Id), ("@status", restore ? 1 : 0)); await Log(transaction, user, name, input.Id, restore ? "Mobil tahsilat iptalden geri alındı" : "Mobil tahsilat iptal edildi", false, ct); await transaction.CommitAsync(ct); }
        finally { transaction.Dispose(); }
    }
    internal Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? t, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// Lists bans without a transaction or lock, filtered only by company.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Bans(CancellationToken ct) => Rows("SELECT * FROM dbo.ST_TABLO_CARIURUNYASAK WHERE FIRMANR=@company ORDER BY ID", null, ct, ("@company", company));
    /// <summary>
    /// Takes update and range locks only when called inside a transaction. A ban of another company
    /// is reported as access denied.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Ban(int id, SqlTransaction? t, CancellationToken ct) { var rows = await Rows($"SELECT * FROM dbo.ST_TABLO_CARIURUNYASAK {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ID=@id AND FIRMANR=@company", t, ct, ("@id", id), ("@company", company)); return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); }
    internal async Task<int> SaveBan(MobileSave input, int user, string name, CancellationToken ct, bool delete = false) {
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // A positive Id loads and version-checks the existing ban first, and deleting without an
        // Id is rejected. On save the company, branch, editor text and current time always
        // overwrite what BanValues produced, and the values are checked against the table schema
        // before writing, treating Id 0 as an insert. The id returned by the write is the one that
        // is logged and returned.
        try { Dictionary<string, object?>? old = null; if (input.Id > 0) { old = await Ban(input.Id, transaction, ct); CheckVersion(old, input.Version); } else if (delete) throw new ArgumentException("Silinecek yasak seçin."); var id = input.Id; if (delete) await Rows("DELETE dbo.ST_TABLO_CARIURUNYASAK WHERE ID=@id", transaction, ct, ("@id", id)); else { var values = MobileFieldSales.BanValues(input, old); values["FIRMANR"] = company; values["DONEMNR"] = branch; values["DUZENLEYEN"] = $"{name} · Web App"; values["DUZENLEMEZAMANI"] = DateTime.Now; SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, "ST_TABLO_CARIURUNYASAK", timeout, ct), values, input.Id == 0); id = await SqlRecordWriter.Write(connection, transaction, "ST_TABLO_CARIURUNYASAK", "ID", input.Id, values, timeout, ct); } await Log(transaction, user, name, id, "Mobil cari ürün yasağı" + (delete ? " silindi" : " kaydedildi"), input.Id == 0, ct, delete); await transaction.CommitAsync(ct); return id; }
        finally { transaction.Dispose(); }
    }
    /// <summary>
    /// Optimistic concurrency: the version sent by the client must equal the one computed from the
    /// locked row, otherwise 409.
    /// </summary>
    internal static void CheckVersion(IReadOnlyDictionary<string, object?> row, string version) { if (CardRecordValues.Version(row) != version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.", 409); }
    internal Task Log(SqlTransaction t, int user, string name, int id, string text, bool added, CancellationToken ct, bool deleted = false) => ErpBusinessLog.Write(connection, t, timeout, company, user, name, 2, 1, id, text, added, ct, deleted);
    /// <summary>
    /// Returns "1=1" for unrestricted access. Otherwise a customer passes when its authority code
    /// and department are each empty, null or in the caller's lists, and its type is not hidden.
    /// For example, codes A and B with no departments give "(c.YetkiKodu IS NULL OR c.YetkiKodu=N''
    /// OR c.YetkiKodu IN(N'A',N'B')) AND (c.BolumKodu IS NULL OR c.BolumKodu=N'')". Codes and
    /// departments are quoted with apostrophes doubled; hidden types are joined as they are.
    /// </summary>
    internal string CustomerScope(string alias) { string q(string v) => "N'" + v.Replace("'", "''") + "'"; if (customerAccess.Unrestricted) return "1=1"; var c = string.Join(',', customerAccess.Codes.Select(q)); var d = string.Join(',', customerAccess.Departments.Select(q)); return $"({alias}.YetkiKodu IS NULL OR {alias}.YetkiKodu=N''" + (c.Length > 0 ? $" OR {alias}.YetkiKodu IN({c})" : "") + ") AND " + $"({alias}.BolumKodu IS NULL OR {alias}.BolumKodu=N''" + (d.Length > 0 ? $" OR {alias}.BolumKodu IN({d})" : "") + ")" + (customerAccess.HiddenTypes.Count > 0 ? $" AND ({alias}.Turu IS NULL OR {alias}.Turu NOT IN({string.Join(',', customerAccess.HiddenTypes)}))" : ""); }
}
