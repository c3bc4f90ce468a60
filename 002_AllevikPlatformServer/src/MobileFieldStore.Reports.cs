/*
 * Serves one company's mobile report and route data. It copies a query with its report into a
 * separate Matbu record set, stamps report runs, and reads, saves and deletes reports along with
 * their parameter and grant rows. It also lists route rows and route-eligible customers. Each
 * write opens a Serializable transaction on the shared connection, re-reads the current rows with
 * locks, checks them against the version the client sent, then writes, logs and commits.
 * RouteCustomers expands customers into central and branch rows and stores the expanded count in
 * RouteEligibleCount.
 */
using System.Data;
using System.Data.Common;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
namespace Allevik.Platform.Server;

internal sealed partial class MobileFieldStore
{
    // Snap raporları özgün tasarımı korunarak ayrı Matbu kayıtlarına çoğaltılır.
    internal async Task<object> ConvertSnap(MobileReportExecution source, byte[] layout, int user, string name, CancellationToken ct)
    {
        // Serializable isolation plus the UPDLOCK/HOLDLOCK hint in ReportRow keep the checked rows
        // from changing before the copy commits.
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // The query is always checked against the version the client read, and the report is
            // checked too when one is attached, so no copy is built from stale data.
            CheckVersion(await QueryAggregate(source.QueryId, t, ct), source.QueryVersion);
            if (source.ReportId > 0) CheckVersion(await ReportAggregate(source.ReportId, t, ct), source.ReportVersion);
            // Only ReportTuru 0 is accepted; any other value throws after the version checks and
            // before anything is written.
            if (Integer(source.Query, "ReportTuru") != 0) throw new ArgumentException("Yalnız Snap raporu ayrı Matbu kopyasına dönüştürülür.");
            // The returned id is the new query, and the report copy and its child rows below are
            // attached to it.
            var id = await CopyQueryGraph(t, source.QueryId, user, name, ct, layout);
            var reportId = 0;
            if (source.ReportId > 0)
            {
                var row = await ReportRow(source.ReportId, t, ct);
                // Copying the row leaves the fetched dictionary untouched, and removing Id lets
                // Write with key 0 insert a new row, the same key SaveReport uses for new reports.
                var values = new Dictionary<string, object?>(row);
                values.Remove("Id");
                // The suffix is appended and the name is passed through Short with 150.
                values["RaporAdi"] = Short(Text(values, "RaporAdi") + " · Matbu Web", 150);
                // The last-run fields are cleared so the copy starts as never executed.
                values["SorguId"] = id; values["Tanimlayan"] = name + " · Web App"; values["TanimlamaZamani"] = DateTime.Now; values["SonCalismaZaman"] = null; values["SonLog"] = null;
                reportId = await SqlRecordWriter.Write(connection, t, "MobilRaporlar", "Id", 0, values, timeout, ct);
                // Both child tables are copied the same way, each keyed to its report by
                // MobilRaporId.
                foreach (var (table, fk) in new[] { ("MobilRaporParametre", "MobilRaporId"), ("MobilRaporYetkileri", "MobilRaporId") })
                {
                    var rows = await Rows($"SELECT * FROM dbo.[{table}] WHERE [{fk}]=@id ORDER BY Id", t, ct, ("@id", source.ReportId));
                    // Each child is re-pointed at the new report, and rows carrying
                    // MobilRaporSorguId are also re-pointed at the new query.
                    foreach (var child in rows) { child.Remove("Id"); child[fk] = reportId; if (child.ContainsKey("MobilRaporSorguId")) child["MobilRaporSorguId"] = id; await SqlRecordWriter.Write(connection, t, table, "Id", 0, child, timeout, ct); }
                }
            }
            await Log(t, user, name, id, "Snap kaynağı korunarak ayrı Matbu web kopyası oluşturuldu", true, ct);
            await t.CommitAsync(ct);
            // reportId stays 0 when the source had no report.
            return new { queryId = id, reportId, message = "Ayrı Matbu kopyası oluşturuldu. Sorgu, parametreler ve yetkiler kopyalandı; özgün Snap tasarımı korunuyor. Alan tablosu yerleşimi web tasarımcısında düzenlenebilir. Snap motorunda çalışmayan özel fonksiyonlar kopyada pasif korunur." };
        }
        finally { await t.DisposeAsync(); }
    }

    /// <summary>
    /// Stamps the last-run time and log text on a report row after a version check of both the
    /// query and the report.
    /// </summary>
    internal async Task ReportExecuted(MobileReportExecution execution, int user, string name, CancellationToken ct)
    {
        // Runs without a report return before any transaction is opened.
        if (execution.ReportId is 0) return;
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            CheckVersion(await QueryAggregate(execution.QueryId, t, ct), execution.QueryVersion);
            CheckVersion(await ReportAggregate(execution.ReportId, t, ct), execution.ReportVersion);
            // The company filter restricts the update to this company's row.
            await Rows("UPDATE dbo.MobilRaporlar SET SonCalismaZaman=@now,SonLog=@log WHERE Id=@id AND SirketKodu=@company", t, ct,
                ("@now", DateTime.Now), ("@log", name + " · Web App · Rapor çalıştırıldı"), ("@id", execution.ReportId), ("@company", company));
            await Log(t, user, name, execution.ReportId, "Mobil rapor çalıştırıldı", false, ct);
            await t.CommitAsync(ct);
        }
        finally { await t.DisposeAsync(); }
    }

    internal static string HtmlText(byte[] bytes)
    {
        var encoding = bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe ? System.Text.Encoding.Unicode
            : bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff ? System.Text.Encoding.BigEndianUnicode : System.Text.Encoding.UTF8;
        return encoding.GetString(bytes).TrimStart('\uFEFF').TrimEnd('\0');
    }

    /// <summary>
    /// Lists this company's reports ordered by Id, without the stored HTML body.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Reports(CancellationToken ct) => Rows(
        "SELECT Id,RaporAdi,RaporAciklamasi,Tanimlayan,TanimlamaZamani,SonCalismaZaman,SonLog,CariRapor,SorguId,HazırlanmaGerekli FROM dbo.MobilRaporlar WHERE SirketKodu=@company ORDER BY Id", null, ct, ("@company", company));
    /// <summary>
    /// Queries are ordered by name, with Id as the tiebreaker.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Queries(CancellationToken ct) => Rows(
        "SELECT Id,SorguAdi,Aciklama,ReportTuru,DataMember FROM dbo.MobilRaporSorgu WHERE SirketKodu=@company ORDER BY SorguAdi,Id", null, ct, ("@company", company));
    /// <summary>
    /// Inside a transaction the row is locked until that transaction ends; without one it is a
    /// plain read. A missing row or another company's row throws ErpAccessDeniedException instead
    /// of returning null.
    /// </summary>
    internal async Task<Dictionary<string,object?>> ReportRow(int id, SqlTransaction? t, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.MobilRaporlar " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@company", t, ct, ("@id", id), ("@company", company));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Builds the snapshot used for version checks. The report row's fields are combined with one
    /// entry per child, keyed "param:&lt;Id&gt;" or "grant:&lt;Id&gt;" (parameter 7 becomes
    /// "param:7"), so adding, removing or changing a child alters the dictionary.
    /// </summary>
    internal async Task<Dictionary<string,object?>> ReportAggregate(int id, SqlTransaction? t, CancellationToken ct)
    {
        var row = await ReportRow(id, t, ct);
        // The child queries carry no company filter; the company is enforced by ReportRow throwing
        // first.
        var parameters = await Rows("SELECT * FROM dbo.MobilRaporParametre WHERE MobilRaporId=@id ORDER BY Id", t, ct, ("@id", id));
        var grants = await Rows("SELECT * FROM dbo.MobilRaporYetkileri WHERE MobilRaporId=@id ORDER BY Id", t, ct, ("@id", id));
        var result = new Dictionary<string,object?>(row);
        foreach (var parameter in parameters) result["param:" + parameter["Id"]] = CardRecordValues.Version(parameter);
        foreach (var grant in grants) result["grant:" + grant["Id"]] = CardRecordValues.Version(grant);
        return result;
    }
    internal async Task<object> Report(int id, CancellationToken ct)
    {
        // Reading inside one Serializable transaction makes the returned version and fields come
        // from the same locked state.
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var row = await ReportRow(id, t, ct);
            var aggregate = await ReportAggregate(id, t, ct);
            var parameters = await Rows("SELECT Name,Caption,Type,Deger Value FROM dbo.MobilRaporParametre WHERE MobilRaporId=@id ORDER BY Id", t, ct, ("@id", id));
            var grants = await Rows("SELECT g.PlasiyerKodu Code,g.YetkisiVar Allowed FROM dbo.MobilRaporYetkileri g WHERE g.MobilRaporId=@id ORDER BY g.Id", t, ct, ("@id", id));
            // The version is taken from the aggregate, the same value SaveReport compares
            // input.Version against. html is empty when YazisiHtml is missing or is not a byte
            // array.
            var result = new { id, version = CardRecordValues.Version(aggregate), name = row["RaporAdi"], description = row["RaporAciklamasi"], queryId = row["SorguId"], html = row.GetValueOrDefault("YazisiHtml") is byte[] bytes ? HtmlText(bytes) : "", prepare = row["HazırlanmaGerekli"], customerReport = row["CariRapor"], parameters, grants };
            await t.CommitAsync(ct);
            return result;
        }
        finally { await t.DisposeAsync(); }
    }

    /// <summary>
    /// Saves a report, or deletes it when delete is true, replacing all of its parameter and grant
    /// rows in one transaction.
    /// </summary>
    internal async Task<int> SaveReport(MobileReportSave input, int user, string name, CancellationToken ct, bool delete = false)
    {
        // Null arrays are rejected even when deleting.
        if (input.Parameters is null || input.Grants is null) throw new ArgumentException("Mobil rapor parametre/yetki alanları eksik.");
        // Limits are 500 parameters, 10000 grants and 2,000,000 HTML characters; a null Html
        // passes because the lifted comparison is false.
        if (input.Parameters.Length > 500 || input.Grants.Length > 10000 || input.Html?.Length > 2_000_000) throw new ArgumentException("Mobil rapor veri boyutu geçersiz.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var id = input.Id;
            Dictionary<string, object?>? original = null;
            // An existing report is locked and version-checked before any change; a delete without
            // an id throws.
            if (id > 0) { original = await ReportAggregate(id, t, ct); CheckVersion(original, input.Version); }
            else if (delete) throw new ArgumentException("Silinecek raporu seçin.");
            if (!delete)
            {
                // The chosen query must exist for this company, and HOLDLOCK keeps it in place
                // until commit.
                if (input.QueryId <= 0 || (await Rows("SELECT Id FROM dbo.MobilRaporSorgu WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", t, ct, ("@id", input.QueryId), ("@company", company))).Count != 1) throw new ArgumentException("Rapor verisi seçilmemiş veya bu şirkete ait değil.");
                var values = new Dictionary<string,object?>{["RaporAdi"]=input.Name,["RaporAciklamasi"]=input.Description,["SorguId"]=input.QueryId,["YazisiHtml"]=System.Text.Encoding.UTF8.GetBytes(input.Html ?? ""),["HazırlanmaGerekli"]=input.Prepare,["CariRapor"]=input.CustomerReport,["SirketKodu"]=company};
                // When the stored HTML decodes to the same text, the original bytes are written
                // back, so an unchanged UTF-16 body is not re-encoded as UTF-8.
                if (original?.GetValueOrDefault("YazisiHtml") is byte[] originalHtml && HtmlText(originalHtml) == (input.Html ?? "")) values["YazisiHtml"] = originalHtml;
                // The creator and creation time are set only on insert.
                if (id == 0) { values["Tanimlayan"] = name + " · Web App"; values["TanimlamaZamani"] = DateTime.Now; }
                // Validation reads the table schema and treats the values as an insert when id is
                // 0.
                SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, "MobilRaporlar", timeout, ct), values, id == 0);
                id = await SqlRecordWriter.Write(connection, t, "MobilRaporlar", "Id", id, values, timeout, ct);
            }
            // Existing grant codes are read before the delete below, so codes already granted skip
            // the user lookup later.
            var previousGrants = input.Id > 0 ? await Rows("SELECT PlasiyerKodu FROM dbo.MobilRaporYetkileri WHERE MobilRaporId=@id", t, ct, ("@id", id)) : [];
            // Children are replaced wholesale; on delete they are removed before the parent row.
            await Rows("DELETE dbo.MobilRaporParametre WHERE MobilRaporId=@id; DELETE dbo.MobilRaporYetkileri WHERE MobilRaporId=@id;", t, ct, ("@id", id));
            if (delete) await Rows("DELETE dbo.MobilRaporlar WHERE Id=@id AND SirketKodu=@company", t, ct, ("@id", id), ("@company", company));
            else
            {
                // Parameters with a null or empty name are dropped without error.
                foreach (var p in input.Parameters.Where(p => !string.IsNullOrEmpty(p.Name)))
                {
                    var values = new Dictionary<string,object?>{["MobilRaporId"]=id,["MobilRaporSorguId"]=input.QueryId,["Name"]=p.Name,["Caption"]=p.Caption,["Type"]=p.Type,["Deger"]=p.Value};
                    // The parameter table's schema is re-read for every parameter.
                    SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, "MobilRaporParametre", timeout, ct), values, true);
                    await SqlRecordWriter.Write(connection, t, "MobilRaporParametre", "Id", 0, values, timeout, ct);
                }
                foreach (var grant in input.Grants)
                {
                    // A newly granted code must exist in ST_TABLO_KULLANICI; otherwise the throw
                    // skips the commit and the transaction ends without saving.
                    if (!previousGrants.Any(g => Equals(g["PlasiyerKodu"], grant.Code)) && (await Rows("SELECT TOP(1) ID FROM dbo.ST_TABLO_KULLANICI WHERE KODU=@code", t, ct, ("@code", grant.Code))).Count == 0)
                        throw new ArgumentException("Mobil kullanıcı yetki kaydı bulunamadı.");
                    await SqlRecordWriter.Write(connection, t, "MobilRaporYetkileri", "Id", 0, new Dictionary<string,object?>{["MobilRaporId"]=id,["PlasiyerKodu"]=grant.Code,["YetkisiVar"]=grant.Allowed}, timeout, ct);
                }
            }
            // The flag input.Id == 0 marks a new report for the log.
            await Log(t, user, name, id, delete ? "Mobil rapor silindi" : "Mobil rapor kaydedildi", input.Id == 0, ct, delete);
            await t.CommitAsync(ct);
            return id;
        }
        finally { await t.DisposeAsync(); }
    }

    /// <summary>
    /// Set by RouteCustomers to the full expanded count. With 250 rows and an empty search it reads
    /// 250 while the returned list is empty.
    /// </summary>
    internal int RouteEligibleCount { get; private set; }

    // Aktif cari/şube filtresine rağmen tabletin zaten beklediği rotalar listede kalır.
    internal Task<List<Dictionary<string,object?>>> Routes(string salesperson, SqlTransaction? t, CancellationToken ct) => Rows(
        $"""
        SELECT r.*,c.CariId,c.Adi,COALESCE(s.Adres,c.Adres) Adres,COALESCE(s.Ilce,c.Ilce) Ilce,c.Il,p.Kodu CariPlasiyerKodu,CASE WHEN ISNULL(r.CariSubeKodu,N'')=N'' THEN N'Merkez' ELSE N'Şube' END Tur,CASE WHEN ISNULL(r.CariSubeKodu,N'')=N'' THEN N'Merkez Ana Kayıt' ELSE COALESCE(s.Adi,r.CariSubeKodu) END SevkAdresi,(SELECT SUM(h.Borc-h.Alacak) FROM dbo.CariHareketleri h WHERE h.CariId=c.CariId AND h.SirketKodu=@company) Bakiye,CAST(CASE WHEN r.ACIKBAKIYEFATURAKILIT=1 THEN 1 ELSE 0 END AS bit) BakiyeliIseKilit,CASE WHEN c.Aktif=1 THEN N'Aktif' ELSE N'Pasif' END Statu FROM dbo.ST_TABLO_RUT r {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}
        JOIN dbo.Cariler c ON c.Kodu=r.CARIKOD AND c.SirketKodu=r.FIRMNR
        LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu
        OUTER APPLY(SELECT TOP(1) sb.Adi,sb.Adres,sb.Ilce FROM dbo.CariSube sb WHERE sb.CariId=c.CariId AND sb.SirketKodu=c.SirketKodu AND ISNULL(r.CariSubeKodu,N'')<>N'' AND (sb.Kodu=r.CariSubeKodu OR CAST(sb.CariSubeId AS varchar(50))=r.CariSubeKodu)) s
        WHERE r.FIRMNR=@company AND r.STKOD=@salesperson AND {CustomerScope("c")} ORDER BY r.GUNNO,r.ID
        """, t, ct, ("@company", company), ("@salesperson", salesperson));

    /// <summary>
    /// Returns central and branch rows for active customers in scope, filtered by optional search
    /// text.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> RouteCustomers(string? search, CancellationToken ct)
    {
        // Searches longer than 100 characters throw; null is treated as empty.
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // SQL keeps a customer when the text appears in its own fields, including Ozelkod1, or in
        // any active branch.
        var rows = await Rows($"""
            SELECT c.CariId,c.Kodu,c.Adi,c.Adres,c.Ilce,c.Il,c.GrupKodu,c.MahalleAdi,p.Kodu CariPlasiyerKodu,
             (SELECT SUM(h.Borc-h.Alacak) FROM dbo.CariHareketleri h WHERE h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu) Bakiye
            FROM dbo.Cariler c LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu
            WHERE c.SirketKodu=@company AND c.Aktif=1 AND c.Turu<>3 AND {CustomerScope("c")}
            AND (@search=N'' OR CHARINDEX(@search,CONCAT(c.Kodu,N' ',c.Adi,N' ',c.Adres,N' ',c.Ilce,N' ',c.Il,N' ',c.GrupKodu,N' ',c.MahalleAdi,N' ',c.Ozelkod1))>0
             OR EXISTS(SELECT 1 FROM dbo.CariSube s WHERE s.CariId=c.CariId AND s.SirketKodu=c.SirketKodu AND ISNULL(s.Aktif,1)=1 AND CHARINDEX(@search,CONCAT(s.Kodu,N' ',s.Adi,N' ',s.Adres,N' ',s.Ilce,N' ',s.Il))>0)) ORDER BY c.Kodu,c.CariId
            """, null, ct, ("@company", company), ("@search", search ?? ""));
        // Branches for every in-scope customer are loaded in one query regardless of the search
        // and are filtered in memory.
        var branches = await Rows($"SELECT s.CariId,s.CariSubeId,s.Kodu,s.Adi,s.Adres,s.Ilce,s.Il FROM dbo.CariSube s JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND ISNULL(s.Aktif,1)=1 AND c.Aktif=1 AND c.Turu<>3 AND {CustomerScope("c")} ORDER BY s.Adi,s.CariSubeId", null, ct, ("@company", company));
        // A row matches when the search text occurs in its fields joined with spaces, as in the SQL.
        bool Matches(Dictionary<string,object?> r, params string[] fields) => string.IsNullOrEmpty(search) || string.Join(" ", fields.Select(f => Convert.ToString(r.GetValueOrDefault(f)))).Contains(search, StringComparison.CurrentCultureIgnoreCase);
        var expanded = new List<Dictionary<string,object?>>();
        foreach (var row in rows)
        {
            // Each customer scans the full branch list.
            var customerBranches = branches.Where(b => Equals(b["CariId"], row["CariId"])).ToArray();
            // This check leaves out Ozelkod1, so a customer SQL matched only through Ozelkod1 or a
            // branch lists only its matching branches.
            var customerMatched = Matches(row, "Kodu", "Adi", "Adres", "Ilce", "Il", "GrupKodu", "MahalleAdi");
            // The central row's key is the CariId followed by a colon, for example "42:".
            var central = new Dictionary<string,object?>(row){["CustomerCode"]=row["Kodu"],["BranchCode"]="",["Tur"]="Merkez",["SevkAdresi"]="Merkez Ana Kayıt",["key"]=row["CariId"] + ":"};
            if (customerMatched) expanded.Add(central);
            foreach (var branch in customerBranches)
            {
                // When the customer itself matched, all its branches are kept; otherwise only
                // branches whose own fields match.
                if (!customerMatched && !Matches(branch, "Kodu", "Adi", "Adres", "Ilce", "Il")) continue;
                var branchCode = MobileFieldSales.Branch(Convert.ToString(branch["Kodu"]));
                // An empty branch code falls back to the CariSubeId text; for example, CariSubeId
                // 9 under customer 42 gives key "42:9".
                if (branchCode.Length == 0) branchCode = Convert.ToString(branch["CariSubeId"]);
                // The code is cut to 50 characters, the width Routes compares CariSubeKodu
                // against.
                if (branchCode.Length > 50) branchCode = branchCode[..50];
                expanded.Add(new Dictionary<string,object?>(row){["key"]=row["CariId"] + ":" + branchCode,["BranchCode"]=branchCode,["CustomerCode"]=row["Kodu"],["Tur"]="Şube",["SevkAdresi"]=branch["Adi"],["Adres"]=branch["Adres"],["Ilce"]=branch["Ilce"],["Il"]=branch["Il"]});
            }
        }
        // The count is recorded before the empty-search cutoff below.
        RouteEligibleCount = expanded.Count;
        // Boş aramada yüzlerce şube satırı mobil tarafta ağır DataGrid filtrelemesi yaratmaz.
        return string.IsNullOrWhiteSpace(search) && expanded.Count > 100 ? [] : expanded;
    }
}
