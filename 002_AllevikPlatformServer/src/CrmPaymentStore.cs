/*
 * Stores and reads CRM payment links in dbo.CrmOdemeLinkleri for one company, keeping each link's
 * owner in dbo.WebCrmPaymentScope: company code, submitting user, operation ID, request hash and a
 * State. State is 0 after Prepare records a submission, 1 once Apply or Synchronize merges the
 * central record, and 2 after Delete. Open and List admit a link only when its scope row names
 * this company or, lacking one, when its customer passes the access rules. Prepare, ApplyCore and
 * Delete each open a serializable transaction and call Ensure first. They lock the rows they check
 * with UPDLOCK,HOLDLOCK and, when they change a link, write through Write and log through Log
 * before committing.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Every field is set once in the constructor; each customer query filters by company in SQL and
/// then by CrmCustomerScope.Allows with this access.
/// </summary>
sealed class CrmPaymentStore
{
    SqlConnection data;
    string company;
    int commandTimeoutSeconds;
    CustomerAccess access;
    /// <summary>
    /// Running the script again changes nothing: the table is created only when OBJECT_ID finds
    /// none, and RequestHash is added only to tables lacking it. The filtered unique index allows
    /// many rows with a null OperationId, which is how ApplyCore inserts them, but rejects two rows
    /// with the same operation.
    /// </summary>
    internal const string OwnershipSql = "IF OBJECT_ID(N'dbo.WebCrmPaymentScope',N'U') IS NULL\r\nBEGIN\r\nCREATE TABLE dbo.WebCrmPaymentScope(LinkId int NOT NULL PRIMARY KEY,CompanyCode nvarchar(50) NOT NULL,UserId int NOT NULL,OperationId uniqueidentifier NULL,RequestHash varchar(64) NULL,State tinyint NOT NULL DEFAULT 0);\r\nCREATE UNIQUE INDEX UX_WebCrmPaymentScope_Operation ON dbo.WebCrmPaymentScope(OperationId) WHERE OperationId IS NOT NULL;\r\nEND\r\nIF COL_LENGTH(N'dbo.WebCrmPaymentScope',N'RequestHash') IS NULL ALTER TABLE dbo.WebCrmPaymentScope ADD RequestHash varchar(64) NULL;";

    public CrmPaymentStore(SqlConnection connection, string company, int timeout, CustomerAccess access)
    {
        data = connection;
        this.company = company;
        commandTimeoutSeconds = timeout;
        this.access = access;
    }

    /// <summary>
    /// Every query goes through here with the store's connection and timeout; tx is null for plain
    /// reads and the open transaction otherwise.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(data, tx, sql, commandTimeoutSeconds, cancellationToken, args);

    /// <summary>
    /// Lets reads run even before Ensure has created the scope table; a null OBJECT_ID means the
    /// table does not exist.
    /// </summary>
    async Task<bool> ScopeExists(SqlTransaction? tx, CancellationToken cancellationToken) =>
        (await Rows(tx, "SELECT OBJECT_ID(N'dbo.WebCrmPaymentScope',N'U') id", cancellationToken)).Single()["id"] is not null;

    /// <summary>
    /// Called first in each transaction, so later statements there can rely on the scope table and
    /// its RequestHash column.
    /// </summary>
    async Task Ensure(SqlTransaction? tx, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(OwnershipSql, data, tx) { CommandTimeout = commandTimeoutSeconds };
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Throws ErpAccessDeniedException when the customer is not in this company, fails the access
    /// rules, or, with active set, has an Aktif that is not true; null counts as inactive. Inside a
    /// transaction the lock hint keeps other transactions from updating the row until commit.
    /// </summary>
    async Task<Dictionary<string, object?>> Customer(
        int id, SqlTransaction? tx, CancellationToken cancellationToken, bool active = false)
    {
        var rows = await Rows(tx, "SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu,Aktif FROM dbo.Cariler " +
            (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE CariId=@id AND SirketKodu=@company",
            cancellationToken, ("@id", id), ("@company", company));
        var row = rows.SingleOrDefault();
        if (row == null || !CrmCustomerScope.Allows(row, access) ||
            (active && row["Aktif"] is not (true))) throw new ErpAccessDeniedException();
        return row;
    }
    /// <summary>
    /// The lock hint is added only when tx is given; a missing or soft-deleted link is reported as
    /// access denied.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Open(int id, SqlTransaction? tx, CancellationToken cancellationToken)
    {
        var rows = await Rows(tx, "SELECT * FROM dbo.CrmOdemeLinkleri " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") +
            " WHERE Id=@id AND (Silindi IS NULL OR Silindi=0)", cancellationToken, ("@id", id));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        int customer = Convert.ToInt32(row.GetValueOrDefault("OlusturulanCariId"));
        Dictionary<string, object?>? owner = null;
        if (await ScopeExists(tx, cancellationToken))
        {
            var ownerRows = await Rows(tx, "SELECT CompanyCode FROM dbo.WebCrmPaymentScope WHERE LinkId=@id",
                cancellationToken, ("@id", id));
            owner = ownerRows.SingleOrDefault();
        }
        // A scope row naming another company denies access regardless of the customer.
        if (owner != null && Convert.ToString(owner["CompanyCode"]) != company) throw new ErpAccessDeniedException();
        // Without a scope row the customer alone decides: a link with no customer cannot be
        // attributed and fails with 409, otherwise Customer must find and allow it.
        if (owner == null)
        {
            if (customer <= 0) throw new CardRuleException(
                "Bu ödeme linkinin şirket sahipliği henüz eşlenmemiş. Yetkili CRM hesabından senkronizasyon yapın.", 409);
            await Customer(customer, tx, cancellationToken);
        }
        else await LocalCustomerId(customer, tx, cancellationToken);
        return row;
    }
    /// <summary>
    /// Throws only when the customer exists here but access disallows it; for id 12, an absent row
    /// gives 0 and an allowed row gives 12.
    /// </summary>
    internal async Task<int> LocalCustomerId(int id, SqlTransaction? tx, CancellationToken cancellationToken)
    {
        if (id <= 0) return 0;
        var rows = await Rows(tx, "SELECT CariId,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
            cancellationToken, ("@id", id), ("@company", company));
        var row = rows.SingleOrDefault();
        if (row == null) return 0;
        if (!CrmCustomerScope.Allows(row, access)) throw new ErpAccessDeniedException();
        return id;
    }
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken cancellationToken, int user = 0)
    {
        var allCustomers = await Rows(null, "SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company",
            cancellationToken, ("@company", company));
        // customers keeps only allowed rows for lookup, while localIds keeps all of them, so the
        // loop can tell a disallowed local customer from one not present locally.
        var customers = allCustomers.Where(row => CrmCustomerScope.Allows(row, access))
            .ToDictionary(row => Convert.ToInt32(row["CariId"]));
        var localIds = allCustomers.Select(row => Convert.ToInt32(row["CariId"])).ToHashSet();
        // Without the scope table every link counts as unowned.
        var ownership = await ScopeExists(null, cancellationToken)
            ? await Rows(null, "SELECT LinkId,CompanyCode,State,UserId,OperationId FROM dbo.WebCrmPaymentScope", cancellationToken)
            : new List<Dictionary<string, object?>>();
        // LinkId is the scope table's primary key, so the dictionary keys are unique.
        var ownershipById = ownership.ToDictionary(row => Convert.ToInt32(row["LinkId"]));
        var rows = await Rows(null, "SELECT * FROM dbo.CrmOdemeLinkleri WHERE Silindi IS NULL OR Silindi=0 ORDER BY Id DESC", cancellationToken);
        var relevant = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            int id = Convert.ToInt32(row["Id"]);
            int customerId = Convert.ToInt32(row.GetValueOrDefault("OlusturulanCariId"));
            Dictionary<string, object?>? entry = ownershipById.GetValueOrDefault(id);
            // Links owned by another company are skipped first.
            if (entry != null && Convert.ToString(entry["CompanyCode"]) != company) continue;
            // An allowed customer adds CariKodu and CariAdi; a disallowed local customer hides the
            // link; a customer missing from Cariler keeps it only if owned here. Links without a
            // customer need a scope row; for example link 8 with customer 0 and this company's row
            // at State 0 is kept.
            if (customerId > 0)
            {
                if (customers.TryGetValue(customerId, out var customer)) { row["CariKodu"] = customer["Kodu"]; row["CariAdi"] = customer["Adi"]; }
                else if (entry == null || localIds.Contains(customerId)) continue;
            }
            else if (entry == null) continue;
            // Tutar becomes invariant text, so 150.50 keeps its '.' separator whatever the server
            // culture.
            row["id"] = id;
            row["Tutar"] = Convert.ToString(row["Tutar"], System.Globalization.CultureInfo.InvariantCulture);
            // True only for a pending row that Prepare created, since ApplyCore inserts rows
            // without an OperationId, and only for the user who submitted it.
            row["CanRetry"] = entry != null && Convert.ToInt32(entry["State"]) == 0 &&
                entry["OperationId"] is Guid && Convert.ToInt32(entry["UserId"]) == user;
            // Only State 0 shows the unverified text; States 1 and 2 and links without a scope row
            // all show "Eşlendi".
            row["MerkezDurumu"] = entry != null && Convert.ToInt32(entry["State"]) == 0
                ? "Merkez sonucu doğrulanmadı" : "Eşlendi";
            relevant.Add(row);
        }
        return relevant;
    }
    internal async Task<object> Customers(string search, CancellationToken cancellationToken)
    {
        // An empty search matches every active customer; otherwise CHARINDEX finds the text
        // anywhere in Kodu, Adi or VergiNo.
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var rows = await Rows(null, "SELECT CariId,Kodu,Adi,VergiNo,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company AND Aktif=1 AND (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0 OR CHARINDEX(@search,VergiNo)>0) ORDER BY Kodu,CariId",
            cancellationToken, ("@company", company), ("@search", search));
        // Access is filtered after SQL, and Take(101) reads one past the 100 limit so Truncated
        // reports whether more than 100 allowed customers matched.
        var r = rows.Where(row => CrmCustomerScope.Allows(row, access)).Take(101)
            .Select(row => new { Id = row["CariId"], Kodu = row["Kodu"], Adi = row["Adi"], VergiNo = row["VergiNo"] }).ToArray();
        return new { Rows = r, Truncated = r.Length > 100 };
    }

    internal async Task ValidateCreate(CrmPaymentCreate input, string name, CancellationToken cancellationToken)
    {
        // Applies the same argument rules as Prepare, outside any transaction; Prepare repeats the
        // customer check under lock.
        if (input.OperationId == Guid.Empty || input.CustomerId < 0) throw new ArgumentException("Ödeme linki isteği geçersiz.");
        if (input.CustomerId > 0) await Customer(input.CustomerId, null, cancellationToken, true);
        // Checks the new-link values against the CrmOdemeLinkleri schema with the insert flag, as
        // Write does for id 0.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(data, null, "CrmOdemeLinkleri", commandTimeoutSeconds, cancellationToken), CreationValues(input, name), true);
    }

    /// <summary>
    /// Hashes the request content but not the operation ID, so a repeat of one operation with
    /// changed content is detected. Amount passes through CrmPaymentRules.Amount and G29 invariant
    /// formatting; a decimal 150.50 hashes as "150.5".
    /// </summary>
    static string RequestHash(CrmPaymentCreate input) => CardRecordValues.Version(new Dictionary<string, object?>{
        ["CustomerId"]=input.CustomerId,["Amount"]=CrmPaymentRules.Amount(input.Amount).ToString("G29",System.Globalization.CultureInfo.InvariantCulture),
        ["Description"]=input.Description,["Note"]=input.Note});
    /// <summary>
    /// MerkezAnahtar is the operation ID as 32 hex digits without hyphens, the key Prepare returns
    /// and ApplyCore matches on; customer 0 is stored as null and both timestamps use local time.
    /// </summary>
    static Dictionary<string, object?> CreationValues(CrmPaymentCreate input, string name) => new()
    {
        ["MerkezAnahtar"]=input.OperationId.ToString("N"),["Tutar"]=CrmPaymentRules.Amount(input.Amount),
        ["Aciklama"]=input.Description,["EkNot"]=input.Note,["OlusturulanCariId"]=input.CustomerId > 0 ? input.CustomerId : null,
        ["Tarih"]=DateTime.Now,["Silindi"]=false,["Yapildi"]=false,["Basarili"]=false,
        ["EkleyenKullanici"]=name+" · Web App",["EklemeZamani"]=DateTime.Now
    };
    /// <summary>Return (link ID, idempotency key); third flag is true only for an
    /// exactly matching retry of a successfully submitted committed request.</summary>
    internal async Task<(int Id,string Key,bool AlreadySucceeded)> Prepare(CrmPaymentCreate input, int user,
        string name, CancellationToken cancellationToken)
    {
        // The amount is normalized once and reused below when comparing with a stored link.
        decimal amount = CrmPaymentRules.Amount(input.Amount);
        if (input.OperationId == Guid.Empty || input.CustomerId < 0) throw new ArgumentException("Ödeme linki isteği geçersiz.");
        // Serializable isolation with UPDLOCK,HOLDLOCK on the OperationId lookup locks the key
        // even when no row exists yet. Two concurrent requests with one operation therefore run
        // one after the other, and the second takes the repeat path. Disposal without CommitAsync
        // rolls everything back.
        var transaction = (SqlTransaction)await data.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        await using (transaction)
        {
        await Ensure(transaction, cancellationToken);
        var existing = await Rows(transaction, "SELECT LinkId,CompanyCode,UserId,State,RequestHash FROM dbo.WebCrmPaymentScope WITH(UPDLOCK,HOLDLOCK) WHERE OperationId=@operation",
            cancellationToken, ("@operation", input.OperationId));
        if (existing.Count > 0)
        {
            var scope = existing.Single();
            // Only the same company and user may reuse an operation ID.
            if (Convert.ToString(scope["CompanyCode"]) != company || Convert.ToInt32(scope["UserId"]) != user) throw new ErpAccessDeniedException();
            // Open locks the link again and denies the repeat if the link has since been
            // soft-deleted.
            var old = await Open(Convert.ToInt32(scope["LinkId"]), transaction, cancellationToken);
            var storedHash = scope["RequestHash"] as string;
            // Without a stored hash, the request is compared field by field with the link; a null
            // OlusturulanCariId converts to 0 and so matches CustomerId 0.
            bool different = storedHash != null ? storedHash != RequestHash(input)
                : Convert.ToDecimal(old["Tutar"]) != amount || Convert.ToInt32(old["OlusturulanCariId"]) != input.CustomerId ||
                Convert.ToString(old["Aciklama"]) != input.Description ||
                Convert.ToString(old["EkNot"]) != input.Note;
            if (different)
                throw new CardRuleException("Bu gönderim anahtarı farklı bir istek için kullanılmış. Listeyi yenileyin.", 409);
            // Nothing was written; committing only releases the locks.
            await transaction.CommitAsync(cancellationToken);
            // The flag is true for State 1 with a nonblank Link, and false for State 0 or an empty
            // Link.
            return (Convert.ToInt32(old["Id"]),Convert.ToString(old["MerkezAnahtar"])!,
                Convert.ToInt32(scope["State"])==1 && !string.IsNullOrWhiteSpace(Convert.ToString(old["Link"])));
        }
        // New submissions require an active, allowed customer, locked for the rest of the
        // transaction.
        if (input.CustomerId > 0) await Customer(input.CustomerId, transaction, cancellationToken, true);
        string key = input.OperationId.ToString("N");
        var values = CreationValues(input, name);
        // Write inserts because id is 0 and returns the new Id, which the scope row below needs.
        int id = await Write(transaction, 0, values, cancellationToken);
        // State 0 marks the link pending until ApplyCore merges the central result.
        await Rows(transaction, "INSERT dbo.WebCrmPaymentScope(LinkId,CompanyCode,UserId,OperationId,RequestHash,State) VALUES(@id,@company,@user,@operation,@hash,0)",
            cancellationToken, ("@id", id), ("@company", company), ("@user", user), ("@operation", input.OperationId),("@hash",RequestHash(input)));
        await Log(transaction, id, user, name, "CRM ödeme linki gönderim kaydı", true, false, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return (id, key, false);
        }
    }
    /// <summary>
    /// Account sync: skips the SirketNo check and customer access checks, and accepts central
    /// records without a key by using CenterIdKey.
    /// </summary>
    internal Task<bool> Synchronize(CrmPaymentRemote payment, int user, string name, CancellationToken cancellationToken)
        => ApplyCore(payment,user,name,cancellationToken,0,null,true);
    /// <summary>
    /// With expectedId and expectedKey from Prepare, only that link can match and only Link,
    /// MerkezId and FirmaAdi are written.
    /// </summary>
    internal Task<bool> Apply(CrmPaymentRemote payment,int user,string name,CancellationToken cancellationToken,
        int expectedId=0,string? expectedKey=null)
        => ApplyCore(payment,user,name,cancellationToken,expectedId,expectedKey,false);
    internal string CenterIdKey(int id)=>"web-crm:"+company+":payment:"+id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    async Task<bool> ApplyCore(CrmPaymentRemote remote,int user,string name,CancellationToken cancellationToken,
        int expectedId,string? expectedKey,bool accountSync)
    {
        if (!accountSync && !string.IsNullOrWhiteSpace(remote.SirketNo) && remote.SirketNo != company)throw new ErpAccessDeniedException();
        if(expectedId>0&&(remote.Id<=0||string.IsNullOrWhiteSpace(remote.Link)))throw new InvalidDataException("CRM ödeme linki yanıtı eksik.");
        // Filling a blank key from expectedKey leaves missingKey false for Apply.
        if(expectedKey!=null&&string.IsNullOrWhiteSpace(remote.Anahtar))remote.Anahtar=expectedKey;
        bool missingKey=string.IsNullOrWhiteSpace(remote.Anahtar);
        // A sync record without a key needs a center ID; missingKey stays true and widens the
        // match below.
        if(accountSync&&missingKey){
            if(remote.Id<=0)throw new CardRuleException("Merkez anahtarı ve merkez ID bilgisi bulunmayan ödeme kaydı eşlenemedi.",409);
            remote.Anahtar=CenterIdKey(remote.Id);
        }
        // From here on Anahtar is nonblank, and with expectedKey it must equal it.
        if (string.IsNullOrWhiteSpace(remote.Anahtar)||expectedKey!=null&&remote.Anahtar!=expectedKey)throw new InvalidDataException("CRM ödeme anahtarı eşleşmiyor.");
        var transaction = (SqlTransaction)await data.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        await using (transaction)
        {
        await Ensure(transaction, cancellationToken);
        // The remote customer must belong to this company and pass access, though it need not be
        // active.
        if(!accountSync&&remote.CariId is > 0)await Customer(remote.CariId.Value,transaction,cancellationToken);
        var matches=await Rows(transaction,"SELECT * FROM dbo.CrmOdemeLinkleri WITH(UPDLOCK,HOLDLOCK) WHERE MerkezAnahtar=@key OR (@accountSync=1 AND (@missingKey=1 OR MerkezAnahtar=@fallback) AND MerkezId=@centerId AND EXISTS(SELECT 1 FROM dbo.WebCrmPaymentScope s WHERE s.LinkId=CrmOdemeLinkleri.Id AND s.CompanyCode=@company))",
            cancellationToken,("@key",remote.Anahtar),("@accountSync",accountSync),("@missingKey",missingKey),("@fallback",CenterIdKey(remote.Id)),("@centerId",remote.Id),("@company",company));
        // More than one candidate would make the merge ambiguous, so it is refused with 409.
        if(matches.Count>1)throw new CardRuleException("Aynı merkez anahtarına bağlı birden fazla yerel ödeme kaydı var; eşleme yapılamadı.",409);
        var old=matches.SingleOrDefault();int id=old==null?0:Convert.ToInt32(old["Id"]);
        if(expectedId>0&&id!=expectedId)throw new CardRuleException("Ödeme gönderim kaydı değişti.",409);
        // Because deleted links can match, confirming a deleted submission is refused explicitly.
        if(expectedId>0&&old!=null&&old.GetValueOrDefault("Silindi") is true)throw new CardRuleException("Ödeme gönderim kaydı silinmiş. Listeyi yenileyin.",409);
        if(id>0){
            // Another company's scope row gives 409 in sync, leaving ownership unchanged, and
            // access denied otherwise.
            var scope=(await Rows(transaction,"SELECT CompanyCode FROM dbo.WebCrmPaymentScope WITH(UPDLOCK,HOLDLOCK) WHERE LinkId=@id",cancellationToken,("@id",id))).SingleOrDefault();
            if(scope!=null&&Convert.ToString(scope["CompanyCode"])!=company){
                if(accountSync)throw new CardRuleException("Merkez kaydı başka bir şirketin yerel ödeme kaydıyla eşlenmiş. Şirket sahipliği değiştirilmedi.",409);
                throw new ErpAccessDeniedException();}
            // Outside sync, the link's stored customer must also be allowed, not only the remote
            // one.
            if(!accountSync&&Convert.ToInt32(old!["OlusturulanCariId"])>0)await Customer(Convert.ToInt32(old["OlusturulanCariId"]),transaction,cancellationToken);
        }
        // LinkeTiklamaZamani takes the first non-null of the two remote click-time fields.
        var values=new Dictionary<string,object?>{["Tutar"]=remote.Tutar,["Aciklama"]=remote.Aciklama,["EkNot"]=remote.EkNot,
            ["Link"]=remote.Link,["Yapildi"]=remote.Yapildi,["Basarili"]=remote.Basarili,
            ["BasariliZaman"]=remote.BasariliZamani,["FirmaAdi"]=remote.CariAdi,["OlusturulanCariId"]=remote.CariId,["MerkezId"]=remote.Id,["OdemeTipi"]=remote.OdemeTipi,["AuthNo"]=remote.AuthNo,["KartNo"]=remote.KartNo,
            ["KartSahibi"]=remote.KartSahibi,["LinkeTiklamaZamani"]=remote.LinkeTiklanmazamani ?? remote.LinkeTiklamaZamani};
        if(accountSync)values["MerkezAnahtar"]=missingKey&&!string.IsNullOrWhiteSpace(Convert.ToString(old?.GetValueOrDefault("MerkezAnahtar")))?old!["MerkezAnahtar"]:remote.Anahtar;
        // Here id equals expectedId and is above 0, so the insert block below never receives this
        // reduced set; Prepare's amount and texts stay.
        if(expectedId>0)values=new(){["Link"]=remote.Link,["MerkezId"]=remote.Id,["FirmaAdi"]=remote.CariAdi};
        if(id==0){values["MerkezAnahtar"]=remote.Anahtar;values["Tarih"]=DateTime.Now;values["Silindi"]=false;values["EkleyenKullanici"]=name+" · Web App";values["EklemeZamani"]=DateTime.Now;}
        // added is taken before Write replaces id with the newly inserted Id.
        bool added=id==0;id=await Write(transaction,id,values,cancellationToken);
        // An existing row moves to State 1 unless it is 2 (deleted); a new row gets State 1 and no
        // OperationId, so CanRetry and Pending never apply to it.
        await Rows(transaction,"IF EXISTS(SELECT 1 FROM dbo.WebCrmPaymentScope WITH(UPDLOCK,HOLDLOCK) WHERE LinkId=@id) UPDATE dbo.WebCrmPaymentScope SET State=CASE WHEN State=2 THEN 2 ELSE 1 END WHERE LinkId=@id ELSE INSERT dbo.WebCrmPaymentScope(LinkId,CompanyCode,UserId,State) VALUES(@id,@company,@user,1)",
            cancellationToken,("@id",id),("@company",company),("@user",user));
        await Log(transaction,id,user,name,"CRM ödeme linki merkez eşlemesi",added,false,cancellationToken);
        await transaction.CommitAsync(cancellationToken);return added;
        }
    }
    /// <summary>
    /// version is the CardRecordValues.Version the caller last saw; any change since then gives
    /// 409.
    /// </summary>
    internal static void Check(IReadOnlyDictionary<string,object?> row,string version){if(CardRecordValues.Version(row)!=version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);}
    /// <summary>
    /// Rebuilds the submitted request from the stored link; Open checks access, and the scope row
    /// must belong to this company and this user and carry an OperationId.
    /// </summary>
    internal async Task<CrmPaymentCreate> Pending(int id,int user,string scope,CancellationToken cancellationToken)
    {
        var row=await Open(id,null,cancellationToken); if(!await ScopeExists(null,cancellationToken))throw new ErpAccessDeniedException();
        var s=(await Rows(null,"SELECT OperationId,UserId,State FROM dbo.WebCrmPaymentScope WHERE LinkId=@id AND CompanyCode=@company",
            cancellationToken,("@id",id),("@company",company))).SingleOrDefault();
        if(s==null||s["OperationId"] is not Guid operation||Convert.ToInt32(s["UserId"])!=user)throw new ErpAccessDeniedException();
        // The amount is invariant text and null texts become empty strings.
        return new CrmPaymentCreate(operation,scope,Convert.ToInt32(row["OlusturulanCariId"]),Convert.ToString(row["Tutar"],System.Globalization.CultureInfo.InvariantCulture)!,Convert.ToString(row["Aciklama"])??"",Convert.ToString(row["EkNot"])??"");
    }
    internal async Task Delete(CrmCommand input,int user,string name,CancellationToken cancellationToken)
    {
        var transaction=(SqlTransaction)await data.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken);
        // Open refuses already-deleted or foreign links, and Check rejects a stale version before
        // anything is written.
        await using(transaction){await Ensure(transaction,cancellationToken);var a=await Open(input.Id,transaction,cancellationToken);Check(a,input.Version);
        await Write(transaction,input.Id,new(){["Silindi"]=true},cancellationToken);
        // State 2 survives later ApplyCore calls; links without a scope row are left unchanged.
        await Rows(transaction,"UPDATE dbo.WebCrmPaymentScope SET State=2 WHERE LinkId=@id AND CompanyCode=@company",cancellationToken,("@id",input.Id),("@company",company));
        await Log(transaction,input.Id,user,name,"CRM ödeme linki silindi",false,true,cancellationToken);await transaction.CommitAsync(cancellationToken);}
    }
    async Task<int> Write(SqlTransaction tx,int id,Dictionary<string,object?> values,CancellationToken cancellationToken)
    {
        // The schema is read inside the same transaction on every call; id 0 validates as an
        // insert.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(data,tx,"CrmOdemeLinkleri",commandTimeoutSeconds,cancellationToken),values,id==0);
        return await SqlRecordWriter.Write(data,tx,"CrmOdemeLinkleri","Id",id,values,commandTimeoutSeconds,cancellationToken);
    }
    async Task Log(SqlTransaction tx,int id,int user,string name,string text,bool added,bool deleted,CancellationToken cancellationToken)
    {
        // Reads back the row just written in this transaction, so the log shows the new values;
        // Single throws if the row is missing.
        var row=(await Rows(tx,"SELECT Tutar,Aciklama,FirmaAdi,MerkezId,Yapildi,Basarili FROM dbo.CrmOdemeLinkleri WITH(HOLDLOCK) WHERE Id=@id",cancellationToken,("@id",id))).Single();
        await ErpBusinessLog.Write(data,tx,commandTimeoutSeconds,company,user,name,26,4,id,text,added,cancellationToken,deleted,
            details:ErpBusinessLog.Fields(("Firma",row["FirmaAdi"]),("Tutar (TL)",row["Tutar"]),("Açıklama",row["Aciklama"]),("Merkez ID",row["MerkezId"]),("Ödeme İşlendi",row["Yapildi"] is true?"Evet":"Hayır"),("Ödeme Başarılı",row["Basarili"] is true?"Evet":"Hayır")));
    }
}
