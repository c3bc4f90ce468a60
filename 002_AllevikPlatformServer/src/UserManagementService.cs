/*
 * Runs the administration screens for platform users: user cards, permission groups, per-program
 * rights, KPI widget settings and the change log. Each public method first calls Demand, which
 * loads the signed-in user and rejects anyone who is not an admin, then works on the system
 * database. Writes run in one serializable transaction that checks the caller's admin flag again,
 * compares the client's version with the stored state, writes the change and its audit entry, and
 * commits. Scope ties each request to the user and company that opened the form, so a form opened
 * in another session is rejected with 409.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
namespace Allevik.Platform.Server;
internal sealed class UserManagementService(FormMenu menu, UserManagementStore store, UserFieldCatalog catalog, SqlCompanyCatalog companies, LegacyPasswordVerifier crypto, IWebHostEnvironment environment, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Demo mode is on when the ERP connection settings are not configured or the
    /// Platform:ForceDemo setting is true; user management refuses to run in that mode.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Built from the signed-in user's Id and the active company's Id, for example "7:3". Forms get
    /// this value when they open and send it back when they save, so a session switch between the
    /// two is detected.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    /// <summary>
    /// The order of checks matters: membership mode and demo mode are rejected before anything is
    /// loaded, and YukleAsync must run before AktifKullanici is read. A missing user counts as not
    /// admin because of the `!= true` test.
    /// </summary>
    private async Task Demand(CancellationToken ct) { if (menu.UyelikEtkin) throw new ErpAccessDeniedException(); if (Demo) throw new CardRuleException("Kullanıcı yönetimi ERP bağlantısı ve yönetici girişi gerektirir.", 409); await menu.YukleAsync(ct); if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Reads Configuration/navigation.xml under the content root on every call and returns each
    /// node element whose code attribute is not blank. A missing name becomes an empty string, and
    /// when a code appears more than once the first node wins. The result is also the allowed set
    /// of program codes for Save and GroupPermissionSave.
    /// </summary>
    internal UserProgram[] Programs()
        => System.Xml.Linq.XDocument.Load(Path.Combine(environment.ContentRootPath, "Configuration", "navigation.xml"))
            .Descendants("node")
            .Where(x => !string.IsNullOrWhiteSpace((string?)x.Attribute("code")))
            .Select(x => new UserProgram((string)x.Attribute("code")!, (string?)x.Attribute("name") ?? ""))
            .DistinctBy(x => x.Code).ToArray();

    /// <summary>
    /// Returns every user in one list without paging. The picture is reduced to a hasImage bit, so
    /// image bytes are not sent with the list.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand(ct); using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var users = await store.Read(c, null, "SELECT ID id,KullaniciAdi,AdiSoyadi,AdminYetki,Adres,Ilce,Il,Tel1,CepTel,Tckno,Not1,FormFiltreleriSakla,YetkiGrubuId,CAST(CASE WHEN Resim IS NULL THEN 0 ELSE 1 END AS bit) hasImage FROM dbo.Kullanicilar ORDER BY KullaniciAdi,ID", ct);
        return new { users, scope = Scope, paging = false };
    }

    /// <summary>
    /// Finds the company by its code in the company catalog and then delegates to the private
    /// overload by Id; an unknown code is a rule error.
    /// </summary>
    internal async Task<object> CompanyOptions(string code, CancellationToken ct)
    {
        await Demand(ct);var company = (await companies.ListAsync(ct)).FirstOrDefault(x=>x.Code==code) ?? throw new CardRuleException("Şirket bulunamadı.");return await CompanyOptions(company.Id,ct);
    }
    /// <summary>
    /// Resolves the company's own connection string and company code, then reads that company's
    /// warehouses and personnel from the company database rather than the system database. This
    /// overload does not call Demand; its public caller does that first.
    /// </summary>
    private async Task<object> CompanyOptions(int id, CancellationToken ct)
    {
        var (connection, company) = await companies.ResolveAsync(id, ct);using var c = new SqlConnection(connection);await c.OpenAsync(ct);
        var warehouses = await store.Read(c, null, "SELECT AmbarKodu id,Adi label FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", company));
        var personnel = await store.Read(c, null, "SELECT PersonelId id,COALESCE(Kodu,N'')+N' - '+COALESCE(Adi,N'') label FROM dbo.Personel WHERE SirketKodu=@company ORDER BY Adi,PersonelId", ct, ("@company", company));
        return new { warehouses, personnel };
    }

    /// <summary>
    /// Id 0 opens an empty card for a new user. A positive Id loads the stored user and its
    /// version, which Save, Delete and the other writers later compare. All reads share one
    /// serializable transaction, so fields, values, relations and lookups come from one consistent
    /// moment.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        await Demand(ct);if (id < 0) throw new CardRuleException("Kullanıcı kimliği geçersiz.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The column set is case-insensitive, so catalog keys match database columns whatever
        // their casing.
        var schema = await store.Schema(c, t, ct); var columns = schema.Select(x => Convert.ToString(x["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every catalog field is sent, including fields whose column is absent (Exists false), so
        // the client can show which fields the database lacks. MaxLength is -1 when no limit
        // applies.
        var fields = catalog.Fields.Select(f => new { f.Key, f.Label, f.Kind, f.Tab, Default = f.Default, Exists = columns.Contains(f.Key), MaxLength = MaxLength(schema, f.Key) }).ToArray();
        var snapshot = id > 0 ? await store.State(c, t, id, ct) : null;
        var row = snapshot == null ? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) : (Dictionary<string, object?>)snapshot["user"];
        // Values are built only for fields whose column exists, and this is the same set Save
        // later requires in full. For a new user a boolean gets its JSON default (true only when
        // the default is the JSON literal true), a text field gets "", and every other kind gets
        // null. For an existing user the stored row value is used.
        var values = catalog.Fields.Where(f => columns.Contains(f.Key)).ToDictionary(f => f.Key, f => id <= 0 ? f.Kind == "boolean" ? (object)(f.Default.ValueKind == JsonValueKind.True) : f.Kind == "text" ? "" : null : row.GetValueOrDefault(f.Key));
        var relations = await store.RelationLists(c, t, id, ct);
        var groups = await store.Read(c, t, "SELECT Id id,Kodu+N' - '+COALESCE(Adi,N'') label FROM dbo.KullaniciYetkiGruplari ORDER BY Kodu,Id", ct);
        var departments = await store.Departments(c, t, ct);
        var allCompanies = await store.Read(c, t, "SELECT ID id,SirketKodu code,SirketKodu+N' - '+COALESCE(Adi,N'') label,[Yıl] year FROM dbo.Sirketler ORDER BY [Yıl] DESC,SirketKodu,ID", ct);
        var divisions = await store.Read(c, t, "SELECT BolumKodu id,Adi label,SirketKodu company FROM dbo.Bolumler ORDER BY SirketKodu,BolumKodu", ct);
        // A new user's row is empty, so groupId falls back to 0.
        var groupId = Convert.ToInt32(row.GetValueOrDefault("YetkiGrubuId") ?? 0);
        // With a group (groupId > 0) the group's program rights are shown; with no group, the
        // user's own rows are shown. For a new user with no group this asks for KullaniciId 0.
        var programValues = await store.Read(c, t, "SELECT Program,Oku,Ekle,Duzenle,Cikar FROM dbo.KullaniciYetkileri WHERE ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", ct, ("@group", groupId), ("@user", id));
        await t.CommitAsync(ct);
        // admin is true when the user belongs to a group or has AdminYetki. The client can use it
        // to know that individual program rights cannot be edited, a rule Save also enforces. The
        // stored image is sent as Base64 only when the row holds a byte array.
        return new { id, scope = Scope, version = snapshot == null ? null : UserManagementStore.Version(snapshot), fields, values, relations, groups, departments, companies = allCompanies, divisions, programs = Programs(), programValues, admin = groupId > 0 || Convert.ToBoolean(row.GetValueOrDefault("AdminYetki") ?? false), image = row.GetValueOrDefault("Resim") is byte[] b ? Convert.ToBase64String(b) : null };
    }

    /// <summary>
    /// Returns -1 when the column is not in the schema or its length is negative. nvarchar and
    /// nchar lengths are treated as bytes at two per character and halved, so a stored 100 becomes
    /// 50, while varchar 100 stays 100.
    /// </summary>
    private static int MaxLength(List<Dictionary<string, object?>> schema, string key)
    {
        var s = schema.FirstOrDefault(x => Convert.ToString(x["name"]) == key); if (s == null) return -1;
        var length = Convert.ToInt32(s["length"]); if (length < 0) return -1; var text = Convert.ToString(s["type"]); return text is "nvarchar" or "nchar" ? length / 2 : length;
    }

    internal async Task<object> Delete(UserDelete input, CancellationToken ct)
    {
        // The scope and Id checks run before any connection is opened, so a stale form or an Id of
        // 0 fails cheaply.
        await Demand(ct); if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yenileyin.", 409); if (input.Id <= 0) throw new CardRuleException("Kullanıcı kimliği geçersiz.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The admin flag is re-read from the database inside the transaction, so a user whose
        // admin right was just removed cannot act on an older loaded menu state.
        var actor = await store.Row(c, t, menu.AktifKullanici.Id, ct); if (actor?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        var state = await store.State(c, t, input.Id, ct); UserManagementRules.Version(input.Version, UserManagementStore.Version(state));
        // Refuses the delete while other records still reference this user ID; no tables are
        // excluded and no reference is waived.
        await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "Kullanicilar", "ID", input.Id, Array.Empty<string>(), (_, _, _) => false, ct);
        using var business = menu.SirketBaglantisiOlustur();
        // The audit entry goes to the company database named by the company connection, or to the
        // system database when that name is empty. It is written before the delete in the same
        // transaction, so either both commit or neither does.
        await store.Audit(c, t, menu.AktifKullanici, menu.SirketNo, string.IsNullOrEmpty(business.Database) ? c.Database : business.Database, input.Id, false, ct, "Kullanıcı silindi", true);
        await store.Execute(c, t, "DELETE dbo.Kullanicilar WHERE ID=@user", ct, ("@user", input.Id));
        await t.CommitAsync(ct);
        return new { id = input.Id };
    }

    internal async Task<object> Save(UserSave input, CancellationToken ct)
    {
        // Input checks run before any connection opens. The user name is normalised by UserName
        // before any database work, and the normalised name is used for both the duplicate check
        // and password encoding.
        await Demand(ct);if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        if (input.Id < 0 || input.Values == null || input.Relations == null) throw new CardRuleException("Kullanıcı kaydı geçersiz.");
        var name = UserManagementRules.UserName(input.Values.GetValueOrDefault("KullaniciAdi"));
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var actor = await store.Row(c, t, menu.AktifKullanici.Id, ct); if (actor?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        Dictionary<string, object?>? old = null;
        // For an existing user the submitted version must match the current state, and the old row
        // is kept for the password rule and the department check below.
        if (input.Id > 0) { var state = await store.State(c, t, input.Id, ct); UserManagementRules.Version(input.Version, UserManagementStore.Version(state)); old = (Dictionary<string, object?>)state["user"]; }
        // The rule receives both the new and old user names along with the password, so it can
        // judge a new user or a renamed user; old is null for a new user.
        UserManagementRules.Password(input.Id, name, Convert.ToString(old?.GetValueOrDefault("KullaniciAdi")), input.Password);
        var schema = await store.Schema(c, t, ct); var columns = schema.ToDictionary(x => Convert.ToString(x["name"])!, StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, object?>();
        // Each submitted key must be a catalog field whose column exists. Unknown keys are
        // rejected, and a missing column gives a 409 asking for a schema update. Each value is
        // converted by kind and checked against the column's character limit.
        foreach (var pair in input.Values) { var f = catalog.Fields.SingleOrDefault(x => x.Key == pair.Key) ?? throw new CardRuleException("Bilinmeyen kullanıcı alanı."); if (!columns.ContainsKey(f.Key)) throw new CardRuleException(f.Label + ": veritabanında alan yok. Şemayı güncelleyin.", 409); values[f.Key] = UserManagementRules.Value(f.Kind, pair.Value, f.Label, MaxLength(schema, f.Key)); }
        // The form must submit every catalog field that has a column. A form built against an
        // older schema is sent back to be reopened instead of leaving new columns unset.
        if (catalog.Fields.Any(f => columns.ContainsKey(f.Key) && !values.ContainsKey(f.Key))) throw new CardRuleException("Kullanıcı formunda eksik alan var. Formu yeniden açın.");
        values["KullaniciAdi"] = name;
        // Compares the signed-in user's Id with the edited Id and the new admin flag, so a rule
        // can stop admins from removing their own admin right.
        UserManagementRules.KeepOwnAdmin(menu.AktifKullanici.Id, input.Id, values.GetValueOrDefault("AdminYetki") is true);
        // UPDLOCK with HOLDLOCK keeps the checked name range locked until commit, so a concurrent
        // save cannot insert the same name between this check and the write. ID<>@user lets a user
        // keep its own name.
        var duplicate = await store.Read(c, t, "SELECT ID FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciAdi=@name AND ID<>@user", ct, ("@name", name), ("@user", input.Id));
        if (duplicate.Count > 0) throw new CardRuleException("Bu kullanıcı adı başka bir kartta kullanılıyor.", 409);
        await ValidateLookups(c, t, values, old, input.Relations, ct);
        // An empty password leaves ParolaKey out of the values, so an update keeps the stored key.
        // The encoding takes the normalised name as well as the password.
        if (!string.IsNullOrEmpty(input.Password)) { values["ParolaKey"] = crypto.Encode(name, input.Password); }
        // When ImageChanged is true and no image is sent, Resim is set to null, which clears the
        // stored picture. When ImageChanged is false, Resim is not written.
        if (input.ImageChanged)
        {
            byte[]? image = null;
            if (input.Image != null)
            {
                try { image = Convert.FromBase64String(input.Image); } catch (FormatException) { throw new CardRuleException("Resim biçimi geçersiz."); }
                // Accepts up to 2,000,000 bytes and at least 8 bytes; the minimum makes the 8-byte
                // and 3-byte prefix reads safe. The leading bytes must match one of three fixed
                // signatures, the formats the error message names.
                if (image.Length > 2000000 || image.Length < 8 || (!image.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && (image[0] != 255 || image[1] != 216 || image[2] != 255) && (image[0] != 66 || image[1] != 77))) throw new CardRuleException("En fazla 2 MB PNG/JPEG/BMP resim yükleyin.");
            }
            values["Resim"] = image;
        }
        // Parameter names follow the dictionary's order (@v0, @v1, …). The INSERT and UPDATE text
        // enumerate values.Keys in the same order, and values is not changed after this point, so
        // each column lines up with its parameter.
        var parameters = values.Select((p, i) => (name: "@v" + i, value: p.Value)).ToList();
        int id = input.Id;
        if (id == 0)
        {
            // Column names come only from catalog keys already matched to schema columns and are
            // bracketed; all values are parameters. OUTPUT returns the new identity.
            var insert = await store.Read(c, t, "INSERT dbo.Kullanicilar ("+string.Join(",", values.Keys.Select(k=>"["+k+"]"))+") OUTPUT INSERTED.ID id VALUES ("+string.Join(",",parameters.Select(a=>a.name))+")", ct, parameters.ToArray());
            id = Convert.ToInt32(insert.Single()["id"]);
        }
        else { parameters.Add(("@user", id)); await store.Execute(c, t, "UPDATE dbo.Kullanicilar SET " + string.Join(",", values.Keys.Select((k,i)=>$"[{k}]=@v{i}")) + " WHERE ID=@user", ct, parameters.ToArray()); }
        // Relations are saved with the final Id, which is the new identity on insert.
        await store.SaveRelations(c, t, id, input.Relations, ct);
        if (input.Programs != null)
        {
            // Individual program rights apply only to users who are neither admin nor in a group;
            // for those users the request is refused as a whole.
            if (values.GetValueOrDefault("AdminYetki") is true || Convert.ToInt32(values.GetValueOrDefault("YetkiGrubuId") ?? 0) > 0) throw new CardRuleException("Admin veya yetki grubuna bağlı kullanıcının bireysel program yetkileri değiştirilemez.");
            // Each program may appear once and must be a code from navigation.xml. Unlike
            // GroupPermissionSave, a partial list is allowed here.
            var known = Programs().Select(x => x.Code).ToHashSet(StringComparer.Ordinal); if (input.Programs.Count != input.Programs.Select(p => p.Program).Distinct().Count() || input.Programs.Any(p => !known.Contains(p.Program))) throw new CardRuleException("Program yetki listesi geçersiz.");
            // Upsert per program: the lowest-Id existing row for this user and program is updated,
            // and when no row was touched a new one is inserted. Programs not in the list keep
            // their current rows.
            foreach (var permission in input.Programs) await store.Execute(c, t, "UPDATE dbo.KullaniciYetkileri SET Oku=@read,Ekle=@add,Duzenle=@edit,Cikar=@delete WHERE Id=(SELECT TOP(1) Id FROM dbo.KullaniciYetkileri WHERE KullaniciId=@user AND Program=@program ORDER BY Id); IF @@ROWCOUNT=0 INSERT dbo.KullaniciYetkileri(KullaniciId,Program,Oku,Ekle,Duzenle,Cikar) VALUES(@user,@program,@read,@add,@edit,@delete)", ct, ("@user", id), ("@program", permission.Program), ("@read", permission.Oku), ("@add", permission.Ekle), ("@edit", permission.Duzenle), ("@delete", permission.Cikar));
        }
        using var businessConnection = menu.SirketBaglantisiOlustur();
        // The audit entry records whether this save created the user (input.Id was 0).
        await store.Audit(c, t, menu.AktifKullanici, menu.SirketNo, string.IsNullOrEmpty(businessConnection.Database) ? c.Database : businessConnection.Database, id, input.Id == 0, ct);
        await t.CommitAsync(ct); return new { id };
    }

    /// <summary>
    /// Checks that each chosen lookup still exists and that the default company, division,
    /// warehouse and linked personnel belong together. Some checks use the system transaction and
    /// some use a separate connection to the chosen company's database.
    /// </summary>
    private async Task ValidateLookups(SqlConnection c, SqlTransaction t, Dictionary<string, object?> v, Dictionary<string, object?>? old, Dictionary<string, Dictionary<string, bool?>> relations, CancellationToken ct)
    {
        async Task Exists(string key, string sql)
        {
            // A null value skips the check, so optional lookups may stay empty.
            var x = v.GetValueOrDefault(key); if (x == null) return; var rows = await store.Read(c, t, sql, ct, ("@value", x)); if (rows.Count == 0) throw new CardRuleException(key + ": seçilen kayıt artık mevcut değil.");
        }
        await Exists("YetkiGrubuId", "SELECT Id FROM dbo.KullaniciYetkiGruplari WHERE Id=@value");
        // When PreserveDepartment accepts the new and old department values, the lookup is
        // skipped. Otherwise only an int DepartmanId is checked against the current department
        // list.
        if (!UserManagementRules.PreserveDepartment(v.GetValueOrDefault("DepartmanId"), old?.GetValueOrDefault("DepartmanId")))
        {
            if (v.GetValueOrDefault("DepartmanId") is int department && (await store.Departments(c, t, ct)).Any(x => object.Equals(x["id"], department)) != true) throw new CardRuleException("DepartmanId: seçilen kayıt artık mevcut değil.");
        }
        await Exists("OndegerSemaMenuId", "SELECT Id FROM dbo.MenuSemasi WHERE Id=@value");
        var code = Convert.ToString(v.GetValueOrDefault("AktifSirket")); var division = Convert.ToString(v.GetValueOrDefault("AktifBolum")); var warehouse = Convert.ToString(v.GetValueOrDefault("AktifAmbarKodu"));
        // Default company, division and warehouse are all required, and an empty string counts as
        // missing.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(division) || string.IsNullOrEmpty(warehouse)) throw new CardRuleException("Öndeğer şirket, bölüm ve ambar zorunludur.");
        var divisionRow = await store.Read(c, t, "SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@division", ct, ("@company", code), ("@division", division));
        if (divisionRow.Count == 0) throw new CardRuleException("Öndeğer bölüm seçilen şirkete ait değil.");
        if (v.GetValueOrDefault("AdminYetki") is not true)
        {
            // For non-admins, the departments relation map, keyed by the division row's ID as a
            // string, must hold true for at least one division row that matches the default
            // company and division. A missing map or a null entry counts as not granted.
            if (!relations.TryGetValue("departments", out var allowed) || !divisionRow.Any(x => allowed.GetValueOrDefault(Convert.ToString(x["ID"])).GetValueOrDefault())) throw new CardRuleException("Öndeğer şirket/bölüm için kullanıcıya bölüm yetkisi verin.");
        }
        var choices = await companies.ListAsync(ct); var choice = choices.FirstOrDefault(x => x.Code == code) ?? throw new CardRuleException("Öndeğer şirket bulunamadı.");
        // The warehouse and personnel are looked up in the chosen company's own database, reached
        // through its resolved connection string, outside the system transaction.
        var (connection, _) = await companies.ResolveAsync(choice.Id, ct); using var business = new SqlConnection(connection); await business.OpenAsync(ct);
        var ambar = await store.Read(business, null, "SELECT ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@warehouse", ct, ("@company", code), ("@warehouse", warehouse));
        if (ambar.Count == 0) throw new CardRuleException("Öndeğer ambar seçilen şirkete ait değil.");
        if (v.GetValueOrDefault("BagliPersonelId") != null && (await store.Read(business, null, "SELECT PersonelId FROM dbo.Personel WHERE SirketKodu=@company AND PersonelId=@personnel", ct, ("@company", code), ("@personnel", v["BagliPersonelId"]!))).Count == 0) throw new CardRuleException("Bağlı personel seçilen şirkete ait değil.");
    }

    /// <summary>
    /// A new UserGroupStore is created on each access, wrapping the same store.
    /// </summary>
    private UserGroupStore Groups => new(store);
    /// <summary>
    /// Used by the group writers inside their transaction: it rejects a changed scope with 409 and
    /// re-reads the caller's admin flag from the database.
    /// </summary>
    private async Task GroupActor(SqlConnection c, SqlTransaction t, string scope, CancellationToken ct) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409); var actor = await store.Row(c, t, menu.AktifKullanici.Id, ct); if (actor?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Returns the group list, program codes, current group rights and column lengths, together
    /// with a version for the group writers to send back. All are read in one serializable
    /// transaction.
    /// </summary>
    internal async Task<object> GroupList(CancellationToken ct)
    { await Demand(ct);using var c = menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var state=await Groups.State(c,t,ct);var items=await Groups.Items(c,t,ct);var lengths=await Groups.Lengths(c,t,ct);await t.CommitAsync(ct);return new{scope=Scope,version=UserManagementStore.Version(state),items,programs=Programs(),groupPermissions=state["programs"],lengths}; }
    /// <summary>
    /// Rows are rejected before any connection opens when any Id is negative or a positive Id
    /// appears twice. Several new rows (Id 0) may be sent at once.
    /// </summary>
    internal async Task<object> GroupSave(UserGroupSave input, CancellationToken ct)
    { await Demand(ct); if (input.Rows == null || input.Rows.Any(r => r.Id < 0) || input.Rows.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1)) throw new CardRuleException("Yetki grubu satırları geçersiz.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await GroupActor(c, t, input.Scope, ct); var state = await Groups.State(c, t, ct); UserManagementRules.Version(input.Version, UserManagementStore.Version(state)); var schema = await Groups.Schema(c, t, ct);
        // Returns the column length from the group schema and raises a 409 asking for a database
        // update when the column is missing.
        int Length(string key) => Convert.ToInt32((schema.SingleOrDefault(s => Convert.ToString(s["name"]) == key) ?? throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409))["length"]);
        foreach (UserGroupRow row in input.Rows)
        { if (UserGroupRules.Empty(row.Kodu, row.Adi)) continue; UserGroupRules.Validate(row.Kodu, row.Adi, Length("Kodu"), Length("Adi"));
          var old = ((List<Dictionary<string, object>>)state["groups"]).FirstOrDefault(g=>Convert.ToInt32(g["Id"])==row.Id);
          // The code conflict check runs only for new rows or rows whose code changed, so saving a
          // group under its own code does not conflict with itself.
          if(old==null||Convert.ToString(old["Kodu"])!=row.Kodu)if((await Groups.Conflicts(c,t,row,ct)).Count>0)throw new CardRuleException(row.Kodu+" kodlu yetki grubu zaten kayıtlı.",409);
          // An update must affect exactly one row; otherwise the group counts as gone and the
          // whole batch rolls back with 409.
          int id; if(row.Id==0){var r=await Groups.Insert(c,t,row,ct);id=Convert.ToInt32(r.Single()["id"]);} else {var n=await Groups.Update(c,t,row,ct);if(n!=1)throw new CardRuleException("Yetki grubu bulunamadı.",409);id=row.Id;}
          await AuditGroup(c,t,id,"Yetki grubu kaydedildi",row.Id==0,false,ct);}
        await t.CommitAsync(ct); return new{saved=true}; }
    /// <summary>
    /// The submitted list must cover every known program exactly once. With 12 programs known, a
    /// list of 12 that holds one duplicate has 11 distinct codes and is refused; the 409 asks the
    /// client to reload when navigation.xml has changed.
    /// </summary>
    internal async Task<object> GroupPermissionSave(UserGroupPermissions input, CancellationToken ct)
    { await Demand(ct); var known=Programs().Select(x=>x.Code).ToHashSet(StringComparer.Ordinal);
        if(input.Id<=0||input.Programs==null||input.Programs.Count!=known.Count||input.Programs.Select(p=>p.Program).Distinct().Count()!=known.Count||input.Programs.Any(p=>!known.Contains(p.Program)))throw new CardRuleException("Program yetki listesi değişmiş veya geçersiz. Formu yenileyin.",409);
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);await GroupActor(c,t,input.Scope,ct);
        var version=input.Version;var state=await Groups.State(c,t,ct);UserManagementRules.Version(version,UserManagementStore.Version(state));
        // The group must still exist as a single row, or the request gets a 404.
        if((await Groups.Find(c,t,input.Id,ct)).Count!=1)throw new CardRuleException("Yetki grubu bulunamadı.",404);
        await Groups.SavePermissions(c,t,input.Id,input.Programs,ct);await AuditGroup(c,t,input.Id,"Yetki grubu program yetkileri kaydedildi",false,false,ct);
        await t.CommitAsync(ct);return new{saved=true}; }
    internal async Task<object> GroupDelete(UserGroupDelete input, CancellationToken ct)
    { await Demand(ct); if(input.Id<=0)throw new CardRuleException("Önce yetki grubu seçin.");
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Order of steps: scope and admin check, version check, linked-user rule, reference guard,
        // audit, then delete. The audit is written before the delete, and both commit together.
        await GroupActor(c,t,input.Scope,ct);var version=input.Version;var state=await Groups.State(c,t,ct);UserManagementRules.Version(version,UserManagementStore.Version(state));var linked=await Groups.LinkedUsers(c,t,input.Id,ct);UserGroupRules.LinkedUsers(linked.Count);await SqlRecordReferenceGuard.DemandNone(c,t,settings.CommandTimeoutSeconds,"KullaniciYetkiGruplari","Id",input.Id,Array.Empty<string>(),(_,_,_)=>false,ct);await AuditGroup(c,t,input.Id,"Yetki grubu silindi",false,true,ct);await Groups.Delete(c,t,input.Id,ct);await t.CommitAsync(ct);
        return new{deleted=true}; }
    private async Task GroupAudit(SqlConnection c,SqlTransaction t,int id,string action,bool add,bool delete,CancellationToken ct)
    { var group=(await store.Read(c,t,"SELECT Kodu,Adi FROM dbo.KullaniciYetkiGruplari WHERE Id=@id",ct,("@id",id))).SingleOrDefault()??throw new CardRuleException("Yetki grubu bulunamadı.",404);
        using var b=menu.SirketBaglantisiOlustur();var business=string.IsNullOrEmpty(b.Database)?c.Database:b.Database;string qualified="["+business.Replace("]","]]")+"].dbo.Log";
        string text="Web App · "+action+" · "+BusinessAuditText.Fields(("Kod",group["Kodu"]),("Ad",group["Adi"]));
        await store.Execute(c,t,"INSERT "+qualified+"(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,@header,@detail,@actor,@name,99,1,@id,@company,@add,@edit,@delete)",ct,("@date",DateTime.Now),("@header","Web App · "+action),("@detail",text),("@actor",menu.AktifKullanici.Id),("@name",menu.AktifKullanici.DisplayName+" · Web App"),("@id",id),("@company",menu.SirketNo),("@add",add),("@edit",!add&&!delete),("@delete",delete)); }
    /// <summary>
    /// Writes a group audit entry through the group store and passes the company connection's
    /// database name directly.
    /// </summary>
    private async Task AuditGroup(SqlConnection c,SqlTransaction t,int id,string action,bool add,bool delete,CancellationToken ct)
    { using var business=menu.SirketBaglantisiOlustur();await Groups.Audit(c,t,id,action,add,delete,menu.AktifKullanici,menu.SirketNo,business.Database,ct); }
    /// <summary>
    /// Reads the change log for one user in the active company from the company database, 50 rows
    /// per page, newest first. Page must be between 1 and 100000; page 3 skips (3-1)*50 = 100 rows.
    /// The total comes from a separate COUNT_BIG query, and no transaction is used.
    /// </summary>
    internal async Task<object> History(int id, int page, CancellationToken ct)
    { await Demand(ct);if(id<=0||page is< 1 or >100000)throw new CardRuleException("Geçerli kullanıcı ve sayfa seçin.");using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var count=await store.Read(c,null,"SELECT COUNT_BIG(*) total FROM dbo.Log WHERE KullaniciId=@user AND SirketKodu=@company",ct,("@user",id),("@company",menu.SirketNo));return new{items=await store.Read(c,null,"SELECT Id id,Tarih date,Header description,KullaniciAdiSoyadi actor,ModuleNo module,ProgramNo program,KayitId recordId,Ekleme added,Degistirme edited,Silme deleted FROM dbo.Log WHERE KullaniciId=@user AND SirketKodu=@company ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY",ct,("@user",id),("@company",menu.SirketNo),("@offset",(page-1)*50)),total=count.Single()["total"],page,scope=menu.SirketNo};}

    /// <summary>
    /// Builds the KPI widget card for a saved user. The stored settings are read inside the
    /// transaction, which is committed before the widget list is built in memory.
    /// </summary>
    internal async Task<object> KpiOpen(int id, CancellationToken ct)
    { await Demand(ct); if (id <= 0) throw new CardRuleException("Önce kayıtlı bir kullanıcı seçin.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var state = await new UserKpiPermissionStore(store).State(c, t, id, ct); var row = (Dictionary<string, object?>)state["user"]; var saved = UserKpiPermissionStore.Settings(state);
        var json = UserKpiPermissions.Parse(Convert.ToString(saved.GetValueOrDefault("WidgetAyar"))); await t.CommitAsync(ct);
        // For each KPI field, the saved JSON node for its tag provides Aktif and Sira. When the
        // node or value is absent, the fallback derived from the user row is used. known marks
        // tags that exist among dashboard definitions, plus the report-shortcut tag.
        var widgets = UserKpiPermissions.Fields.Select(f => { var node = UserKpiPermissions.Find(json, f.Tag) as JsonObject; var fallback = UserKpiPermissions.Fallback(f, row); bool active = UserKpiPermissions.Value(node, "Aktif", fallback.Item1); int order = UserKpiPermissions.Value(node, "Sira", fallback.Item2); return new { key = f.Tag, f.Label, f.Extra, active, order, known = DashboardService.Definitions.Values.Any(d => d.Item1 == f.Tag) || f.Tag == "DashboardRaporKisayollari" }; }).ToArray();
        // columns is 0 when the user row has no value for the main menu column count.
        return new { id, scope = Scope, version = UserManagementStore.Version(state), displayName = BusinessAuditText.RecordName(row.GetValueOrDefault("KullaniciAdi"), row.GetValueOrDefault("AdiSoyadi")), widgets, hideAssistant = saved.GetValueOrDefault("AnaSayfaKpiGizle") is true, columns = Convert.ToInt32(row.GetValueOrDefault("Yeni2025AnaMenuSutunSayisi") ?? 0) };
    }

    /// <summary>
    /// Follows the same pattern as the other writers: scope and Id check, admin re-check, version
    /// match, save, then an audit entry, all in one transaction.
    /// </summary>
    internal async Task<object> KpiSave(UserKpiSave input, CancellationToken ct)
    { await Demand(ct); if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409); if (input.Id <= 0) throw new CardRuleException("Kullanıcı kimliği geçersiz.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var actor = await store.Row(c, t, menu.AktifKullanici.Id, ct); if (actor?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        var kpi = new UserKpiPermissionStore(store); var state = await kpi.State(c, t, input.Id, ct); UserManagementRules.Version(input.Version, UserManagementStore.Version(state));
        // The current settings and user row read for the version check are passed in, so the save
        // works from the same state that was just verified.
        await kpi.Save(c, t, input.Id, input, UserKpiPermissionStore.Settings(state), (Dictionary<string, object?>)state["user"], ct);
        using var business = menu.SirketBaglantisiOlustur();
        await store.Audit(c, t, menu.AktifKullanici, menu.SirketNo, string.IsNullOrEmpty(business.Database) ? c.Database : business.Database, input.Id, false, ct, "KPI / Araç Yetkisi güncellendi");
        await t.CommitAsync(ct); return new { id = input.Id };
    }

    /// <summary>
    /// Prepares a user as the source for copying program rights. IndividualPermissions receives the
    /// group Id (0 when null), so the rule decides whether this user's rights can be copied. The
    /// returned version is later compared by PastePermissions.
    /// </summary>
    internal async Task<object> PermissionSource(int id, CancellationToken ct)
    { await Demand(ct); if (id <= 0) throw new CardRuleException("Önce kullanıcı seçin.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var state = await store.State(c, t, id, ct); var row = (Dictionary<string, object?>)state["user"];
        UserManagementRules.IndividualPermissions(Convert.ToInt32(row.GetValueOrDefault("YetkiGrubuId") ?? 0)); await t.CommitAsync(ct);
        return new { id, displayName = BusinessAuditText.RecordName(row.GetValueOrDefault("KullaniciAdi"), row.GetValueOrDefault("AdiSoyadi")), version = UserManagementStore.Version(state), scope = Scope };
    }

    /// <summary>
    /// Copies one user's program rights onto another. Both users' versions must still match what
    /// the client saw, and both must pass the individual-permission rule.
    /// </summary>
    internal async Task<object> PastePermissions(UserPermissionPaste input, CancellationToken ct)
    { await Demand(ct); if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yetkiyi yeniden kopyalayın.", 409);
        if (input.SourceId <= 0 || input.TargetId <= 0) throw new CardRuleException("Kaynak ve hedef kullanıcı seçin.");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var actor = await store.Row(c, t, menu.AktifKullanici.Id, ct); if (actor?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        // Distinct means the same user as source and target is read once. The ascending order
        // makes the serializable reads happen in the same Id order whichever user is the source,
        // so concurrent pastes take their locks in the same order.
        var ids = new[] { input.SourceId, input.TargetId }.Distinct().Order().ToArray(); var states = new Dictionary<int, Dictionary<string, object?>>();
        foreach (var id in ids) states[id] = await store.State(c, t, id, ct);
        UserManagementRules.Version(input.SourceVersion, UserManagementStore.Version(states[input.SourceId])); UserManagementRules.Version(input.TargetVersion, UserManagementStore.Version(states[input.TargetId]));
        foreach (var state in states.Values) UserManagementRules.IndividualPermissions(Convert.ToInt32(((Dictionary<string, object?>)state["user"]).GetValueOrDefault("YetkiGrubuId") ?? 0));
        await store.CopyPrograms(c, t, input.SourceId, input.TargetId, ct);
        using var business = menu.SirketBaglantisiOlustur();
        // The audit entry is written against the target user, and its text includes the source
        // user's Id.
        await store.Audit(c, t, menu.AktifKullanici, menu.SirketNo, string.IsNullOrEmpty(business.Database) ? c.Database : business.Database, input.TargetId, false, ct, "Kullanıcı program yetkileri aktarıldı (kaynak kullanıcı ID: " + input.SourceId + ")");
        await t.CommitAsync(ct); return new { id = input.TargetId };
    }
}
