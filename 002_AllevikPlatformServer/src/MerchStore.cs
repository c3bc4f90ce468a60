/*
 * Reads and writes merch checklist templates and merch route plans for one company over a single
 * shared SqlConnection, handling rows as column-name dictionaries. TemplateCard and PlanCard read
 * without a transaction and return the rows with a SHA-256 version hash of them. SaveTemplate,
 * DeleteTemplate, SavePlan and DeletePlan open a serializable transaction and reload the same rows
 * under UPDLOCK/HOLDLOCK. They then compare the hash with the version the caller sends back, so a
 * change made in between fails with a 409 CardRuleException. Every SQL statement here filters by
 * the company code, and customer points and plans also pass through CrmCustomerScope with the
 * constructor's CustomerAccess. Each write calls ErpBusinessLog.Write inside the same transaction
 * before commit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal sealed class MerchStore
{
    /// <summary>
    /// Every query, schema read and write runs on this one connection; when a transaction has been
    /// begun on it, that transaction is passed as tx to each call.
    /// </summary>
    private SqlConnection cn;
    private string company;
    /// <summary>
    /// Command timeout handed unchanged to SqlRowReader, SqlRecordSchema, SqlRecordWriter and
    /// ErpBusinessLog.
    /// </summary>
    private int timeout;
    private CustomerAccess access;
    public MerchStore(SqlConnection connection, string company, int timeout, CustomerAccess access)
    {
        cn = connection;
        this.company = company;
        this.timeout = timeout;
        this.access = access;
    }
    /// <summary>
    /// A null tx runs the command outside any transaction. DELETE statements also go through here,
    /// and their empty result list is ignored.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(cn, tx, sql, timeout, ct, args);
    /// <summary>
    /// Rows are sorted by their own JSON text before hashing, so the same set of rows in any order
    /// gives the same hash. Column order inside each row still counts. An empty set also yields a
    /// fixed hash, which is the version a blank card returns and a new record must send back.
    /// </summary>
    internal static string Version(params IEnumerable<Dictionary<string, object?>> rows)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows.OrderBy(r => JsonSerializer.Serialize(r)))));
    internal static string Text(IReadOnlyDictionary<string, object?> row, string field) => Convert.ToString(row.GetValueOrDefault(field)) ?? "";
    /// <summary>
    /// A missing or null field reads as 0; any other value goes through Convert.ToInt32, which
    /// throws on text that is not numeric.
    /// </summary>
    internal static int Int(IReadOnlyDictionary<string, object?> row, string field) => row.GetValueOrDefault(field) is null ? 0 : Convert.ToInt32(row[field]);
    private static void Check(IEnumerable<Dictionary<string, object?>> rows, string expected)
    {
        // 409 tells the caller that the rows read inside the transaction no longer match the card
        // it loaded.
        if (Version(rows) != expected) throw new CardRuleException("Kayıt değişti. Yeniden açın.", 409);
    }
    /// <summary>
    /// Hints are added only inside a transaction, so card reads take no update locks. Inside the
    /// serializable transaction they hold the rows read until commit, which keeps the version
    /// comparison valid for the rest of the save.
    /// </summary>
    private static string Lock(SqlTransaction? tx) => tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
    /// <summary>
    /// Each row is one question. A template is every row that shares the same SablonKodu, ordered
    /// by SiraNo and then by id.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Templates(SqlTransaction? tx, CancellationToken ct)
        => Rows(tx, "SELECT * FROM dbo.MerchChecklistSablon " + Lock(tx) + " WHERE SirketKodu=@company ORDER BY SiraNo,MerchChecklistSablonId", ct, ("@company",company));
    internal async Task<List<Dictionary<string, object?>>> Template(string code, SqlTransaction? tx, CancellationToken ct)
    {
        // All of the company's question rows are loaded, and the code is matched in memory with an
        // exact, case-sensitive comparison.
        var rows = (await Templates(tx, ct)).Where(r=>Text(r,"SablonKodu")==code).ToList();
        // An unknown template code is reported as access denied.
        if (rows.Count==0) throw new ErpAccessDeniedException();
        return rows;
    }
    internal async Task<object> TemplateCard(string code, CancellationToken ct)
    {
        // An empty code gives a blank card, whose version is the empty-set hash.
        var rows = code=="" ? [] : await Template(code, null, ct);
        // The hash is taken before SoruTipiAdi is added, so it matches the undecorated rows that
        // SaveTemplate and DeleteTemplate hash.
        var version = Version(rows);
        // Ids of question rows already referenced by MerchChecklist records; SaveTemplate refuses
        // to drop these.
        var used = await Rows(null, "SELECT DISTINCT c.MerchChecklistSablonId FROM dbo.MerchChecklist c JOIN dbo.MerchChecklistSablon s ON s.MerchChecklistSablonId=c.MerchChecklistSablonId WHERE s.SirketKodu=@company AND s.SablonKodu=@code", ct, ("@company",company),("@code",code));
        foreach (var row in rows) row["SoruTipiAdi"] = MerchRules.QuestionTypeTitle(Text(row, "SoruTipi"));
        return new { template = rows, version, used = used.Select(r=>Int(r,"MerchChecklistSablonId")) };
    }
    internal async Task<string> SaveTemplate(MerchTemplateSave input, int user, string name, CancellationToken ct)
    {
        // The question list is built from the input before the transaction opens, so input
        // MerchRules rejects never takes any locks.
        var questions = MerchRules.Questions(input);
        var code = input.Code.Trim();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var old = await Templates(tx, ct);
            // With no OriginalCode this is a new template: before stays empty, and Check then
            // requires the blank-card version.
            var before = string.IsNullOrEmpty(input.OriginalCode) ? [] : old.Where(r=>Text(r,"SablonKodu")==input.OriginalCode).ToList();
            // Editing a template that has no rows, for example because it was deleted in the
            // meantime, is denied.
            if (!string.IsNullOrEmpty(input.OriginalCode) && before.Count==0) throw new ErpAccessDeniedException();
            Check(before, input.Version);
            // Looks for another template that already uses the target code. Rows carrying the
            // original code are excluded, so an edit that keeps its code passes. Renaming A to B
            // while B exists is found and throws.
            var duplicate = await Rows(tx, "SELECT TOP(1) MerchChecklistSablonId FROM dbo.MerchChecklistSablon WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND SablonKodu=@code AND (@original='' OR SablonKodu<>@original)", ct, ("@company",company),("@code",code),("@original",input.OriginalCode??""));
            if (duplicate.Count>0) throw new ArgumentException("Bu şablon kodu zaten kayıtlı.");
            // Usage is looked up under the original code, not the new one. For a new template
            // @code is empty.
            var used = await Rows(tx, "SELECT DISTINCT c.MerchChecklistSablonId FROM dbo.MerchChecklist c WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MerchChecklistSablon s ON s.MerchChecklistSablonId=c.MerchChecklistSablonId WHERE s.SirketKodu=@company AND s.SablonKodu=@code", ct, ("@company",company),("@code",input.OriginalCode??""));
            var usedIds = used.Select(r=>Int(r,"MerchChecklistSablonId")).ToHashSet();
            // Once any checklist references the template, its code is fixed.
            if (usedIds.Count>0 && code!=input.OriginalCode) throw new ArgumentException("Kullanılmış şablonun kodu değiştirilemez.");
            // A submitted question id must belong to the template being edited; an id from any
            // other template is denied, not written.
            if (questions.Any(q=>q.Id>0 && !before.Any(r=>Int(r,"MerchChecklistSablonId")==q.Id))) throw new ErpAccessDeniedException();
            // Questions referenced by checklists must stay in the submitted list.
            if (usedIds.Any(id=>!questions.Any(q=>q.Id==id))) throw new ArgumentException("Kullanılmış soru silinemez.");
            // The schema is read once and checked per question; the insert flag passed to Validate
            // is set when the question id is 0.
            var schema = await SqlRecordSchema.Read(cn, tx, "MerchChecklistSablon", timeout, ct);
            foreach (var question in questions)
            {
                var values = new Dictionary<string, object?> {
                    ["SirketKodu"]=company,["SablonKodu"]=code,["SablonAdi"]=input.Name.Trim(),["SiraNo"]=question.Order,
                    ["SoruMetni"]=question.Text,["SoruDetay"]=question.Detail,["SoruTipi"]=question.Type,["Zorunlu"]=question.Required,["FotoZorunlu"]=question.PhotoRequired,["Aktif"]=input.Active
                };
                SqlRecordSchema.Validate(schema, values, question.Id==0);
                await SqlRecordWriter.Write(cn, tx, "MerchChecklistSablon", "MerchChecklistSablonId", question.Id, values, timeout, ct);
            }
            // Old questions missing from the input are deleted. Questions in use were already
            // blocked at the usage check above.
            foreach (var row in before.Where(r=>!questions.Any(q=>q.Id==Int(r,"MerchChecklistSablonId"))))
                await Rows(tx, "DELETE dbo.MerchChecklistSablon WHERE MerchChecklistSablonId=@id AND SirketKodu=@company", ct, ("@id",Int(row,"MerchChecklistSablonId")),("@company",company));
            // The log record id is the first old row's id, or 0 for a new template. The
            // before.Count==0 flag marks the entry as a creation.
            await ErpBusinessLog.Write(cn,tx,timeout,company,user,name,2,17,before.Count==0?0:Int(before[0],"MerchChecklistSablonId"),"Merch Checklist Şablonu",before.Count==0,ct,false,null,ErpBusinessLog.Card(code,input.Name,null));
            await tx.CommitAsync(ct);
            // Returns the trimmed code, which may differ from OriginalCode after a rename.
            return code;
        } finally { await tx.DisposeAsync(); }
    }
    internal async Task DeleteTemplate(MerchDelete input, int user, string name, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try {
            // Template throws when the code is missing, and the version check follows, both before
            // any usage lookup.
            var rows = await Template(input.Code, tx, ct); Check(rows, input.Version);
            // Any single checklist using any question of the template blocks the delete.
            var used = await Rows(tx, "SELECT TOP(1) c.MerchChecklistSablonId FROM dbo.MerchChecklist c WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MerchChecklistSablon s ON s.MerchChecklistSablonId=c.MerchChecklistSablonId WHERE s.SirketKodu=@company AND s.SablonKodu=@code", ct, ("@company",company),("@code",input.Code));
            if (used.Count>0) throw new ArgumentException("Şablon Merch Checklist kayıtlarında kullanılmış, silinemez.");
            await Rows(tx, "DELETE dbo.MerchChecklistSablon WHERE SirketKodu=@company AND SablonKodu=@code", ct, ("@company",company),("@code",input.Code));
            // The id and SablonAdi come from rows read before the delete.
            await ErpBusinessLog.Write(cn,tx,timeout,company,user,name,2,17,Int(rows[0],"MerchChecklistSablonId"),"Merch Checklist Şablonu silindi",false,ct,true,null,ErpBusinessLog.Card(input.Code,rows[0].GetValueOrDefault("SablonAdi"),null));
            await tx.CommitAsync(ct);
        } finally { await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Plan rows form a route by RutKodu. A row with an empty RutKodu becomes its own route keyed
    /// by its id, so row 42 gets "~legacy:42".
    /// </summary>
    internal static string RouteKey(IReadOnlyDictionary<string,object?> row) { var value=Text(row,"RutKodu"); return value.Length==0 ? "~legacy:"+Int(row,"MerchPlanlamaId") : value; }
    internal Task<List<Dictionary<string, object?>>> Representatives(CancellationToken ct)
        => Rows(null, "SELECT PlasiyerId,Kodu,Adi,Merch FROM dbo.Plasiyer WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Kodu", ct, ("@company",company));
    /// <summary>
    /// Builds the visit points: one main row per in-scope customer with ShippingCode "", plus one
    /// row per shipping branch. Callers identify a point by the pair of CariId and ShippingCode.
    /// includeInactive drops the Aktif and Turu filters on customers and the Aktif filter on
    /// branches.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Points(SqlTransaction? tx, CancellationToken ct, bool includeInactive = false)
    {
        var customers = await Rows(tx, "SELECT CariId,Kodu,Adi,Adres,Ilce,Il,GrupKodu,Latide,Longutude,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler " + Lock(tx) + " WHERE SirketKodu=@company " + (includeInactive ? "" : "AND Aktif=1 AND Turu<>3") + " ORDER BY Kodu", ct, ("@company",company));
        // The scope check runs in memory on the loaded customer rows. Their YetkiKodu, BolumKodu
        // and Turu columns are stripped from the output copies afterwards.
        customers = customers.Where(c=>CrmCustomerScope.Allows(c, access)).ToList();
        // Branches are loaded for the whole company and matched to customers in memory.
        var shipping = await Rows(tx, "SELECT CariSubeId,CariId,Kodu,Adi,Adres,Ilce,Il,Latide,Longutude,KonumLatitude,KonumLongitude FROM dbo.CariSube " + Lock(tx) + " WHERE SirketKodu=@company " + (includeInactive ? "" : "AND ISNULL(Aktif,1)=1") + " ORDER BY Adi", ct, ("@company",company));
        var rows = new List<Dictionary<string, object?>>();
        foreach (var customer in customers) {
            var main = new Dictionary<string, object?>(customer); main["ShippingCode"]=""; main["PointName"]="Merkez Ana Kayıt"; main["Latitude"]=Text(customer,"Latide"); main["Longitude"]=Text(customer,"Longutude");
            foreach (var hidden in new[]{"YetkiKodu","BolumKodu","Turu"}) main.Remove(hidden);
            rows.Add(main);
            foreach (var row in shipping.Where(s=>Int(s,"CariId")==Int(customer,"CariId"))) {
                var copy = new Dictionary<string, object?>(main);
                // A blank branch Kodu falls back to its CariSubeId, so a branch with id 17 and no
                // code gets ShippingCode "17". Codes longer than 50 characters are cut to 50. The
                // branch name and address replace those of the main record.
                var code=Text(row,"Kodu").Trim(); if(code=="")code=Text(row,"CariSubeId"); copy["ShippingCode"]=code.Length>50?code[..50]:code; copy["PointName"]=row["Adi"]; foreach(var field in new[]{"Adres","Ilce","Il"}) copy[field]=row[field];
                // Branch coordinates fall back from Latide/Longutude to
                // KonumLatitude/KonumLongitude when the first pair is blank.
                var latitude=Text(row,"Latide").Trim(); copy["Latitude"]=latitude.Length>0?latitude:Text(row,"KonumLatitude");
                var longitude=Text(row,"Longutude").Trim(); copy["Longitude"]=longitude.Length>0?longitude:Text(row,"KonumLongitude");
                rows.Add(copy);
            }
        }
        return rows;
    }
    internal async Task<List<Dictionary<string, object?>>> Plans(SqlTransaction? tx, CancellationToken ct)
    {
        // The customer's scope columns are joined in so Plan can check access. The lock hint
        // follows the MerchPlanlama alias only.
        var rows = await Rows(tx, "SELECT p.*,c.YetkiKodu,c.BolumKodu,c.Turu FROM dbo.MerchPlanlama p " + Lock(tx) + " JOIN dbo.Cariler c ON c.CariId=p.CariId AND c.SirketKodu=p.SirketKodu WHERE p.SirketKodu=@company ORDER BY p.SiraNo,p.MerchPlanlamaId", ct, ("@company",company));
        return rows;
    }
    internal async Task<List<Dictionary<string, object?>>> Plan(string code, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = (await Plans(tx, ct)).Where(r=>RouteKey(r)==code).ToList();
        // A single out-of-scope row denies the whole route.
        if (rows.Count==0 || rows.Any(r=>!CrmCustomerScope.Allows(r, access))) throw new ErpAccessDeniedException();
        // The scope columns are removed here, before any caller hashes the rows, so PlanCard and
        // the save and delete methods hash identical columns.
        foreach (var row in rows) foreach (var hidden in new[]{"YetkiKodu","BolumKodu","Turu"}) row.Remove(hidden);
        return rows;
    }
    internal async Task<object> PlanCard(string code, CancellationToken ct)
    {
        var rows = code=="" ? [] : await Plan(code, null, ct);
        // Hashed before the template ids and point fields below are changed.
        var version = Version(rows);
        var points = await Points(null, ct);
        var templates = await Templates(null, ct);
        var representatives = TemplateRepresentatives(templates);
        // Each stored question id is shown as the first question id of its template, matching the
        // values SavePlan writes.
        foreach (var row in rows) if (representatives.TryGetValue(Int(row,"MerchChecklistSablonId"), out var first)) row["MerchChecklistSablonId"]=first;
        var lookup = points;
        // When any plan row points to a customer or branch missing from the active list, the
        // lookup is reloaded with inactive points so such rows still get names and addresses.
        if (rows.Any(row=>!points.Any(p=>Int(p,"CariId")==Int(row,"CariId") && Text(p,"ShippingCode")==Text(row,"CariSevkAdresiKodu")))) lookup = await Points(null, ct, true);
        foreach (var row in rows) {
            var point = lookup.FirstOrDefault(p=>Int(p,"CariId")==Int(row,"CariId") && Text(p,"ShippingCode")==Text(row,"CariSevkAdresiKodu"));
            if (point is not null) {
                foreach(var field in new[]{"PointName","Adres","Il","Ilce"}) row[field]=point[field];
                // Coordinates stored on the plan row win; the point's coordinates only fill
                // blanks.
                if (Text(row,"Enlem")=="") row["Enlem"]=point.GetValueOrDefault("Latitude");
                if (Text(row,"Boylam")=="") row["Boylam"]=point.GetValueOrDefault("Longitude");
            }
        }
        var visits = await Visits(code, null, ct);
        return new { plan = rows, version, usedIds = visits.Select(r=>Int(r,"MerchPlanlamaId")), points, representatives = await Representatives(ct), templates };
    }
    /// <summary>
    /// Groups question rows by trimmed template code and maps every question id to the group's
    /// first question by SiraNo, then by id. Questions 5 (SiraNo 2) and 9 (SiraNo 1) of one
    /// template give 5→9 and 9→9.
    /// </summary>
    private static Dictionary<int,int> TemplateRepresentatives(IEnumerable<Dictionary<string,object?>> templates) =>
        templates.GroupBy(r=>Text(r,"SablonKodu").Trim()).SelectMany(g=>{var first=g.OrderBy(r=>Int(r,"SiraNo")).ThenBy(r=>Int(r,"MerchChecklistSablonId")).First(); return g.Select(r=>new KeyValuePair<int,int>(Int(r,"MerchChecklistSablonId"),Int(first,"MerchChecklistSablonId")));}).ToDictionary(x=>x.Key,x=>x.Value);
    private Task<List<Dictionary<string,object?>>> Visits(string code,SqlTransaction? tx,CancellationToken ct)
        => Rows(tx, "SELECT DISTINCT z.MerchPlanlamaId FROM dbo.MerchZiyaret z " + Lock(tx) + " JOIN dbo.MerchPlanlama p ON p.MerchPlanlamaId=z.MerchPlanlamaId WHERE p.SirketKodu=@company AND (p.RutKodu=@code OR ((p.RutKodu IS NULL OR p.RutKodu=N'') AND p.MerchPlanlamaId=@legacy))", ct, ("@company",company),("@code",code),("@legacy",code.StartsWith("~legacy:",StringComparison.Ordinal) && int.TryParse(code[8..],out var id)?id:0));
    internal async Task<string> SavePlan(MerchPlanSave input, int user, string name, CancellationToken ct)
    {
        MerchRules.Plan(input);
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // An empty Code means a new route with no old rows, so Check expects the blank-card
            // version.
            var old = string.IsNullOrEmpty(input.Code) ? [] : await Plan(input.Code, tx, ct);
            Check(old, input.Version);
            var code = input.Code;
            var used = string.IsNullOrEmpty(code) ? [] : (await Visits(code, tx, ct)).Select(r=>Int(r,"MerchPlanlamaId")).ToHashSet();
            // A new route, or a legacy row without RutKodu, gets a fresh code from NextRoute over
            // all existing codes of the company.
            if (string.IsNullOrEmpty(code) || (old.Count>0 && Text(old[0],"RutKodu")=="")) {
                var existing = await Rows(tx, "SELECT RutKodu FROM dbo.MerchPlanlama WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company", ct, ("@company",company));
                code = MerchRules.NextRoute(existing.Select(r=>Text(r,"RutKodu")));
            }
            // Plan rows that already have visits must still be in the submitted points.
            if (used.Any(id=>!input.Points.Any(p=>p.Id==id))) throw new ArgumentException("Ziyaret kaydı olan nokta plandan çıkarılamaz.");
            // A submitted row id must belong to this route.
            if (input.Points.Any(p=>p.Id>0 && !old.Any(r=>Int(r,"MerchPlanlamaId")==p.Id))) throw new ErpAccessDeniedException();
            // Inactive representatives are loaded too, so that preserved assignments can be
            // resolved.
            var reps = await Rows(tx, "SELECT PlasiyerId,Kodu,Adi,Merch,Aktif FROM dbo.Plasiyer WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company", ct, ("@company",company));
            Dictionary<string,object?>? Rep(int? id, string field, bool merch=false) {
                // No id, or 0, means the role stays unassigned.
                if (id is null or 0) return null;
                var rep = reps.SingleOrDefault(r=>Int(r,"PlasiyerId")==id);
                // Korunan ziyaret planı aynı kişiyi/pasifini koruyabilir; yeni atama aktiflik ve Merch bayrağıyla sınanır.
                var preserved = old.Count>0 && old.All(row=>Int(row,field)==id);
                // An id absent from the company's representatives is always denied, even when
                // preserved.
                if (rep is null || (!preserved && (rep["Aktif"] is false || (merch && rep["Merch"] is not true)))) throw new ErpAccessDeniedException();
                return rep;
            }
            var merch = Rep(input.MerchId, "MerchPlasiyerId", true);
            var manager = Rep(input.ManagerId, "SatisMuduruId");
            var seller = Rep(input.SalespersonId, "PlasiyerId");
            var support = Rep(input.SupportId, "DestekPlasiyerId");
            // Only active, in-scope points are loaded here.
            var points = await Points(tx, ct); var templates = await Templates(tx, ct);
            // Each point must be an active in-scope point, or an existing row kept with the same
            // customer and shipping code. A row whose branch went inactive may stay unchanged, but
            // it cannot be moved to another point that is not active.
            if (input.Points.Any(p => {
                var current = points.SingleOrDefault(r => Int(r,"CariId")==p.CustomerId && Text(r,"ShippingCode")==(p.ShippingCode ?? "").Trim());
                var stored = old.SingleOrDefault(r => Int(r,"MerchPlanlamaId")==p.Id);
                return current==null && (stored==null || Int(stored,"CariId")!=p.CustomerId || Text(stored,"CariSevkAdresiKodu")!=(p.ShippingCode ?? "").Trim());
            })) throw new ErpAccessDeniedException();
            // A template id must exist in the company's templates, or equal the one already stored
            // on that row.
            if (input.Points.Any(p=>p.TemplateId is > 0 && !templates.Any(t=>Int(t,"MerchChecklistSablonId")==p.TemplateId.Value) &&
                    !(old.SingleOrDefault(r=>Int(r,"MerchPlanlamaId")==p.Id) is { } preserved && Int(preserved,"MerchChecklistSablonId")==p.TemplateId.Value)))
                throw new ErpAccessDeniedException();
            var date = input.Date.ToDateTime(TimeOnly.MinValue);
            // Without a name, the route is titled with the merch representative's Adi and the
            // date, such as "<Adi> - 05.03.2025".
            var routeName = string.IsNullOrWhiteSpace(input.Name) ? Text(merch!,"Adi")+" - "+date.ToString("dd.MM.yyyy") : input.Name.Trim();
            var schema = await SqlRecordSchema.Read(cn, tx, "MerchPlanlama", timeout, ct);
            // SiraNo is renumbered from 1 in the order the points are submitted.
            var order = 0;
            var templateRepresentatives = TemplateRepresentatives(templates);
            foreach (var point in input.Points)
            {
                var current = points.SingleOrDefault(r => Int(r,"CariId")==point.CustomerId && Text(r,"ShippingCode")==(point.ShippingCode ?? "").Trim());
                var preserved = old.SingleOrDefault(r => Int(r,"MerchPlanlamaId")==point.Id);
                var values = new Dictionary<string, object?> {
                    ["SirketKodu"]=company,["RutKodu"]=code,["RutId"]=int.TryParse(code,out var rutId) && rutId>0 ? rutId : null,["RutAdi"]=routeName,["CariId"]=point.CustomerId,
                    ["CariKodu"]=current?.GetValueOrDefault("Kodu") ?? preserved?.GetValueOrDefault("CariKodu"),["CariAdi"]=current?.GetValueOrDefault("Adi") ?? preserved?.GetValueOrDefault("CariAdi"),
                    ["CariSevkAdresiKodu"]=string.IsNullOrWhiteSpace(point.ShippingCode) ? null : point.ShippingCode.Trim(),["PlanlananTarih"]=date,
                    ["PlanlananTarihS"]=date.ToString("dd.MM.yyyy"),["PlanlananSaatS"]=input.Time,["SiraNo"]=++order,
                    ["Enlem"]=point.Latitude,["Boylam"]=point.Longitude,["MerchChecklistSablonId"]=point.TemplateId is > 0 ? point.TemplateId : null,["Aciklama"]=input.Description,["Durum"]=preserved is null || Text(preserved,"Durum")=="" ? "Planlandı" : preserved["Durum"]
                };
                // Each role writes its Id, Kodu and Adi columns, all set to null when the role is
                // unassigned.
                foreach (var (roleName, rep) in new[]{("SatisMuduru",manager),("Plasiyer",seller),("MerchPlasiyer",merch),("DestekPlasiyer",support)}) {
                    values[roleName+"Id"]=rep is null ? null : Int(rep,"PlasiyerId");
                    values[roleName+"Kodu"]=rep?.GetValueOrDefault("Kodu");
                    values[roleName+"Adi"]=rep?.GetValueOrDefault("Adi");
                }
                // The template id is stored as its template's first question id; an id not found
                // in the map is kept as given.
                if (point.TemplateId is > 0) values["MerchChecklistSablonId"]=templateRepresentatives.GetValueOrDefault(point.TemplateId.Value,point.TemplateId.Value);
                // The insertion time is set only for new rows, from local server time.
                if (point.Id==0) values["EklemeTarihi"]=DateTime.Now;
                SqlRecordSchema.Validate(schema, values, point.Id==0);
                await SqlRecordWriter.Write(cn, tx, "MerchPlanlama", "MerchPlanlamaId", point.Id, values, timeout, ct);
            }
            // Old rows left out of the input are deleted; rows with visits were already blocked
            // above.
            foreach (var row in old.Where(r=>!input.Points.Any(p=>p.Id==Int(r,"MerchPlanlamaId"))))
                await Rows(tx, "DELETE dbo.MerchPlanlama WHERE MerchPlanlamaId=@id AND SirketKodu=@company", ct, ("@id",Int(row,"MerchPlanlamaId")),("@company",company));
            await ErpBusinessLog.Write(cn,tx,timeout,company,user,name,2,16,old.Count==0?0:Int(old[0],"MerchPlanlamaId"),"Merch Rota Planı",old.Count==0,ct,false,null,ErpBusinessLog.Card(code,routeName,input.Description));
            await tx.CommitAsync(ct);
            // Returns the route code, which is newly generated for new routes and for converted
            // legacy rows.
            return code;
        } finally { await tx.DisposeAsync(); }
    }
    internal async Task DeletePlan(MerchDelete input, int user, string name, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try {
            var rows = await Plan(input.Code, tx, ct); Check(rows, input.Version);
            // Any visit on any row of the route blocks the delete.
            var visits = await Visits(input.Code, tx, ct);
            if (visits.Count>0) throw new ArgumentException("Bu plana bağlı ziyaret kaydı var. Plan silinemez.");
            // Rows are deleted one by one by id, which also covers a legacy route made of a single
            // row.
            foreach (var row in rows) await Rows(tx, "DELETE dbo.MerchPlanlama WHERE SirketKodu=@company AND MerchPlanlamaId=@id", ct, ("@company",company),("@id",Int(row,"MerchPlanlamaId")));
            // The log uses the first row's id, RutAdi and Aciklama, read before the delete.
            await ErpBusinessLog.Write(cn,tx,timeout,company,user,name,2,16,Int(rows[0],"MerchPlanlamaId"),"Merch Rota Planı silindi",false,ct,true,null,ErpBusinessLog.Card(input.Code,rows[0].GetValueOrDefault("RutAdi"),rows[0].GetValueOrDefault("Aciklama")));
            await tx.CommitAsync(ct);
        } finally { await tx.DisposeAsync(); }
    }
}
