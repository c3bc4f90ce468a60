/*
 * Imports Nextrack invoices and collections into the ERP database for one company scope, and keeps
 * that company's Nextrack connection parameters. Preview resolves a document against ERP records
 * inside a serializable transaction that it then rolls back. It seals the document, the options, a
 * hash of the resolved state and a two-hour expiry into a data-protected ticket, and Edit reopens
 * that ticket, applies changes and previews again. Execute unprotects the ticket, takes an
 * application lock on company plus ticket nonce, and checks the business log for an earlier run of
 * the same ticket. It then re-resolves the state, compares its hash with the ticket, and writes
 * through SaveCollection or the sales invoice writer. Parameter saving works the same way:
 * OpenParameters hands out a protected hash of the current row, and SaveParameters refuses the
 * save once that hash no longer matches.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.DataProtection;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// db must already be open because the writing methods call BeginTransaction on it. timeout is
/// passed as the command timeout to every query and writer here. protector seals both the parameter
/// version tokens and the import tickets, so a ticket only unprotects with the same protector
/// purpose.
/// </summary>
internal sealed class NextrackStore(SqlConnection db, IntegrationImportContext context, int timeout,IDataProtector protector)
{
    internal string Scope => context.Scope;
    internal void ParametersVersion(string version,Dictionary<string,object>? row)
    {
        // Recomputes the scope-plus-row hash from the row read inside the current transaction and
        // compares it with the unprotected token. A token that fails to unprotect throws
        // CryptographicException, which is swallowed so it ends in the same 409 as a plain
        // mismatch. A token issued while no row existed still matches for as long as no row
        // exists.
        try{if(protector.Unprotect(version)==Hash(new{scope=Scope,row}))return;}catch(CryptographicException){}
        throw new CardRuleException("Nextrack bağlantı tanımı değişti. Yeniden açın.",409);
    }
    private Task<List<Dictionary<string,object>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params (string n,object v)[] args)=>SqlRowReader.Read(db,tx,sql,timeout,ct,args);
    /// <summary>
    /// Always yields a non-null string: a null row, a missing key or a null value all become an
    /// empty string, and the invariant culture keeps numbers free of local separators.
    /// </summary>
    internal static string S(Dictionary<string,object>? row,string key)=>Convert.ToString(row?.GetValueOrDefault(key),CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// A null row or a missing key gives 0. A present value goes through Convert.ToDecimal, so a
    /// non-numeric value throws rather than defaulting.
    /// </summary>
    private static decimal N(Dictionary<string,object>? row,string key)=>row?.GetValueOrDefault(key) is {} v?Convert.ToDecimal(v):0;
    /// <summary>
    /// Hashes compare equal only when the objects serialize to the same JSON, so the producer and
    /// the checker of a hash must build the same anonymous shape with the same property order, as
    /// OpenParameters and ParametersVersion both do with scope and row.
    /// </summary>
    private static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// A null row passes, and only an existing row that fails OrderImportService.Allowed throws.
    /// Lookups that find nothing are therefore reported by the caller as missing data rather than
    /// as denied access.
    /// </summary>
    private void Demand(Dictionary<string,object>? row,bool customer=false){if(row!=null&&!OrderImportService.Allowed(row,context.Access,customer))throw new ErpAccessDeniedException();}
    private async Task<Dictionary<string,object>?> One(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object)[] args)
    {
        // Ambiguity is detected only when the query can return several rows, which is why the code
        // lookups select TOP(2). TOP(1) queries can never reach the 409.
        var rows=await Rows(sql,tx,ct,args);if(rows.Count>1)throw new CardRuleException("Nextrack eşlemesi birden fazla ERP kaydıyla eşleşiyor.",409);return rows.SingleOrDefault();
    }
    private async Task<Dictionary<string,object>?> Code(string table,string field,string? code,SqlTransaction? tx,CancellationToken ct)
    {
        // The table and column names are interpolated from the literals the callers pass, while
        // the code value is a parameter. A null code matches rows whose column is NULL. Inside a
        // transaction, UPDLOCK and HOLDLOCK keep the matched range locked until commit or
        // rollback, and customer rows are checked with the customer flag.
        var row=await One($"SELECT TOP(2) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ([{field}]=@code OR (@code IS NULL AND [{field}] IS NULL))",tx,ct,("@company",context.Company),("@code",(object?)code));
        Demand(row,table=="Cariler");return row;
    }
    internal async Task<Dictionary<string,object>?> Parameters(SqlTransaction? tx,CancellationToken ct)
    {
        // Checks that the company column exists before querying by it, so a database without that
        // column fails with a 409 message instead of an SQL error about an unknown column.
        var ready=await Rows("SELECT CASE WHEN COL_LENGTH(N'dbo.EntegrasyonNextrackParametre',N'SirketKodu') IS NULL THEN 0 ELSE 1 END ready",tx,ct);
        if(Convert.ToInt32(ready.Single()["ready"])!=1)throw new CardRuleException("Nextrack şirket alanı kurulmamış. Onaylı040-NextrackCompany.sql uygulanmalıdır; eski ortak tanım otomatik atanmaz.",409);
        // Returns the calling company's parameter row, or null when the company has none yet.
        return await One("SELECT * FROM dbo.EntegrasyonNextrackParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",tx,ct,("@company",context.Company));
    }
    internal async Task<object> OpenParameters(bool admin,CancellationToken ct)
    {
        // Reads without a transaction, so no locks are held after the call returns.
        var row=await Parameters(null,ct);
        // Rows with a NULL or empty company code are listed only for admins, and only when the
        // company has no row of its own. These are the only rows SaveParameters accepts as
        // CopyLegacyId.
        var legacy=admin&&row==null?await Rows("SELECT Id,ProjeKodu,OndegerAmbarKodu FROM dbo.EntegrasyonNextrackParametre WHERE NULLIF(SirketKodu,N'') IS NULL ORDER BY Id",null,ct):[];
        // The stored API key is never returned; only hasKey tells whether one is set. The version
        // token binds the scope and the row as they were read, which SaveParameters checks later.
        return new{version=protector.Protect(Hash(new{scope=Scope,row})),address=S(row,"ServisAdresi"),project=S(row,"ProjeKodu"),prefix=S(row,"MuhasebeKoduOnEki"),depot=S(row,"OndegerAmbarKodu"),hasKey=S(row,"ApiKey")!="",legacy};
    }
    internal async Task<object> SaveParameters(NextrackParameterSave input,bool admin,Func<CancellationToken,Task> reauthorize,CancellationToken ct)
    {
        // Every text field must be present, even if empty, because each is written as given.
        // ApiKey may be null.
        if(input is null||input.Version==null||input.Address==null||input.Project==null||input.Prefix==null||input.Depot==null)throw new ArgumentException("Nextrack bağlantı alanları geçersiz.");
        // Serializable isolation together with the locked read in Parameters means no other save
        // can change the row between the version check and the write.
        await using var tx=db.BeginTransaction(IsolationLevel.Serializable);
        var row=await Parameters(tx,ct);ParametersVersion(input.Version,row);
        var values=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["ServisAdresi"]=input.Address,["ProjeKodu"]=input.Project,["MuhasebeKoduOnEki"]=input.Prefix,["OndegerAmbarKodu"]=input.Depot};
        // Copying from a legacy row is allowed only for admins and only while the company has no
        // row. In that case the input's address, project, prefix and depot are ignored and all
        // five fields, including the key, come from the legacy row.
        if(input.CopyLegacyId>0)
        {
            if(!admin||row!=null)throw new ErpAccessDeniedException();
            var old=await One("SELECT * FROM dbo.EntegrasyonNextrackParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND NULLIF(SirketKodu,N'') IS NULL",tx,ct,("@id",input.CopyLegacyId))??throw new ArgumentException("Eski ortak tanım bulunamadı.");
            foreach(var f in new[]{"ServisAdresi","ApiKey","ProjeKodu","MuhasebeKoduOnEki","OndegerAmbarKodu"})values[f]=S(old,f);
        }
        else
        {
            // The address is passed to NextrackClient.Address only when it differs from the stored
            // one and is not empty, so unchanged or blank addresses skip that call.
            if(input.Address!=S(row,"ServisAdresi")&&input.Address!="")NextrackClient.Address(input.Address);
            // ClearKey takes priority over a new key, and a non-empty ApiKey replaces the stored
            // key. Otherwise ApiKey is left out of values so an update keeps the stored key, while
            // a new row gets an empty key.
            if(input.ClearKey)values["ApiKey"]="";else if(!string.IsNullOrEmpty(input.ApiKey))values["ApiKey"]=input.ApiKey;else if(row==null)values["ApiKey"]="";
        }
        const string table="EntegrasyonNextrackParametre";
        // The last argument tells Validate whether the values describe a new row.
        var schema=await SqlRecordSchema.Read(db,tx,table,timeout,ct);SqlRecordSchema.Validate(schema,values,row==null);
        // The Id is 0 when no row exists.
        var id=await SqlRecordWriter.Write(db,tx,table,"Id",(int)N(row,"Id"),values,timeout,ct);
        await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,0,0,id,"Nextrack bağlantı tanımı",row==null,ct);
        // reauthorize runs before the commit, so if it throws, the transaction is disposed without
        // committing and the save is discarded.
        await reauthorize(ct);await tx.CommitAsync(ct);return new{id};
    }
    internal async Task<object> Edit(NextrackEdit input,Dictionary<string,object>company,CancellationToken ct)
    {
        // A ticket from another scope or past its expiry is rejected before any change is applied.
        var ticket=Ticket(input.Ticket);if(ticket.Scope!=Scope||ticket.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new CardRuleException("Nextrack aktarım belgesi değişti. Yeniden listeleyin.",409);
        var d=ticket.Document;
        // Line is 1-based, and 0 edits the header, so Line equal to Lines.Length is the last line.
        // Collections have no line edits, and at most 20 changes are accepted per call.
        if(input.Changes is null||input.Changes.Count>20||input.Line<0||input.Line>d.Lines.Length||(input.Line>0&&d.Collection))throw new ArgumentException("Nextrack düzenleme alanları veya kalem seçimi geçersiz.");
        foreach(var (field,value) in input.Changes)
        {
            // The document and source numbers stay fixed on collections and on line edits.
            if((d.Collection||input.Line>0)&&field is "documentNumber"or"sourceNumber")throw new ArgumentException("Bu fatura alanı kaynak kaydından değiştirilmez.");
            if(input.Line>0)
            {
                var lines=d.Lines.ToArray();var line=lines[input.Line-1];
                lines[input.Line-1]=field switch
                {
                    "code"=>NextrackImport.EditLine(line,Str(),null,null,null,null,null),
                    "name"=>NextrackImport.EditLine(line,null,Str(),null,null,null,null),
                    "quantity"=>NextrackImport.EditLine(line,null,null,Num(),null,null,null),
                    "price"=>NextrackImport.EditLine(line,null,null,null,Num(),null,null),
                    "vat"=>NextrackImport.EditLine(line,null,null,null,null,Num(),null),
                    "discountAmount"=>NextrackImport.EditLine(line,null,null,null,null,null,Num()),
                    _=>throw new ArgumentException("Bu kalem alanı kaynak aktarımda değiştirilmez.")
                };
                // continue skips the header switch, because a line edit is complete at this point.
                d=d with{Lines=lines};continue;
            }
            d=field switch
            {
                "sourceNumber"=>d with{Reference=(d.Collection?"Nextrack":"Nextra")+Str()},
                "number"=>d with{Number=Str()},
                "documentNumber"=>d with{DocumentNumber=Str()},
                "customer"=>d with{Customer=Str()},
                "customerName"=>d with{RecordCustomerName=Str()},
                "description"=>d with{Description=Str()},
                "collectionSalesperson"=>d with{CollectionSalesperson=Str()},
                "bank"=>d with{Bank=Str()},
                "account"=>d with{Account=Str()},
                "check"=>d with{Check=Str()},
                "paymentPlace"=>d with{PaymentPlace=Str()},
                "principalDebtor"=>d with{PrincipalDebtor=Str()},
                "date"=>d with{Date=Date()},
                "due"=>d with{Due=Date()},
                "total"=>d with{Total=Num()},
                "typeCode"=>d with{Type=Int()},
                "status"=>d with{Status=Str()},
                _=>throw new ArgumentException("Nextrack düzenleme alanı desteklenmiyor: "+field),
            };
            // These local functions read value and field of the current iteration. Str accepts
            // only JSON strings of at most 1000 characters.
            string Str()=>value.ValueKind==JsonValueKind.String&&value.GetString()!.Length<=1000?value.GetString()!:throw new ArgumentException("Nextrack metin alanı geçersiz: "+field);
            // Parsing uses the invariant culture, and the kind is set to Unspecified so no
            // time-zone conversion is implied later.
            DateTime Date()=>value.ValueKind==JsonValueKind.String&&DateTime.TryParse(value.GetString(),CultureInfo.InvariantCulture,DateTimeStyles.None,out var v)?DateTime.SpecifyKind(v,DateTimeKind.Unspecified):throw new ArgumentException("Geçerli bir tarih girin: "+field);
            decimal Num()
            {
                // Accepts a JSON number or a numeric string. NumberStyles.Float allows no
                // thousands separator, so "1,5" fails. GetString on a non-string kind throws
                // InvalidOperationException, which is turned into the same ArgumentException.
                try{return value.ValueKind==JsonValueKind.Number?value.GetDecimal():decimal.Parse(value.GetString()!,NumberStyles.Float,CultureInfo.InvariantCulture);}
                catch(Exception ex) when(ex is FormatException or InvalidOperationException or OverflowException){throw new ArgumentException("Geçerli bir tutar girin.");}
            }
            // Accepts a JSON integer or an integer string. A fraction or an out-of-range value is
            // rejected.
            int Int()=>value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var n)?n:value.ValueKind==JsonValueKind.String&&int.TryParse(value.GetString(),NumberStyles.Integer,CultureInfo.InvariantCulture,out var s)?s:throw new ArgumentException("Geçerli bir tam sayı girin.");
        }
        // Nothing is saved: the edited document is previewed again and a new ticket is returned.
        return await Preview(d,ticket.Options,company,ct);
    }
    internal async Task<NextrackState> State(NextrackDocument d,NextrackOptions o,SqlTransaction? tx,CancellationToken ct)
    {
        // sourceCustomer is the customer matching the document's own code. customer may be
        // replaced below, and the validation messages refer to both.
        var sourceCustomer=await Code("Cariler","Kodu",d.Customer,tx,ct);var customer=sourceCustomer;Dictionary<string,object>? branch=null;
        // Only for invoices whose source customer is Z001 and exists: the customer with code EFES
        // is used instead. If there is none, the branch with code EFES is looked up and its owning
        // customer is loaded by CariId. That customer must belong to this company and pass the
        // customer access check, and branch stays set so the writer receives the branch id.
        if(customer!=null&&!d.Collection&&d.Customer=="Z001"){customer=await Code("Cariler","Kodu","EFES",tx,ct);if(customer==null){branch=await Code("CariSube","Kodu","EFES",tx,ct);if(branch!=null){customer=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id",tx,ct,("@id",branch["CariId"]));if(customer!=null&&S(customer,"SirketKodu")!=context.Company)throw new ErpAccessDeniedException();Demand(customer,true);}}}
        // Collections carry no salesperson, so the lookup is skipped for them.
        var sales=d.Collection?null:await Code("Plasiyer","Kodu",d.Salesperson,tx,ct);
        var project=await Code("ProjeKodlari","Kodu",o.Project,tx,ct);
        Dictionary<string,object>? warehouse=null,payment=null;var materials=new List<Dictionary<string,object>?>();int projectId=0;
        if(!d.Collection)
        {
            // The salesperson's mobile invoice depot, trimmed, takes priority over the option
            // depot.
            var code=string.IsNullOrWhiteSpace(S(sales,"MobilFaturaDepoKodu"))?o.Depot:S(sales,"MobilFaturaDepoKodu").Trim();
            // The warehouse is matched by AmbarKodu first and by EntegrasyonKodu only when that
            // finds nothing.
            warehouse=await Code("MalzemeAmbarlari","AmbarKodu",code,tx,ct)??await Code("MalzemeAmbarlari","EntegrasyonKodu",code,tx,ct);
            // Each line's code is matched first on UreticiKodu and then on Kodu. The list stays
            // index-aligned with Lines, with a null entry for each code that was not found.
            foreach(var line in d.Lines)materials.Add(await Code("Malzemeler","UreticiKodu",line.Code,tx,ct)??await Code("Malzemeler","Kodu",line.Code,tx,ct));
            payment=await ErpSimpleSalesInvoiceWriter.DefaultPayment(db,tx,context.Company,timeout,ct);
            // Uses the source customer's ProjeId when present, otherwise the parameter project's
            // Id, otherwise 0. A customer with ProjeId 12 therefore uses project 12 whatever the
            // options say.
            projectId=sourceCustomer?.GetValueOrDefault("ProjeId")==null?Convert.ToInt32(project?.GetValueOrDefault("Id")??0):Convert.ToInt32(sourceCustomer["ProjeId"]);
            // A project from the customer or the parameters must belong to this company and pass
            // the access check.
            if(projectId>0){var row=await One("SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id",tx,ct,("@id",projectId));if(row!=null){if(S(row,"SirketKodu")!=context.Company)throw new ErpAccessDeniedException();Demand(row);}}
        }
        Dictionary<string,object>? existing;
        if(d.Collection)
        {
            await MobileCollectionCompany.Demand(db,tx,timeout,ct);
            // A collection counts as already imported when a header with the same
            // DigerReferansKodu exists under the company predicate.
            existing=await One($"SELECT TOP(1) f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND {MobileCollectionCompany.Predicate("f","@company")}",
                tx,ct,("@company",context.Company),("@reference",d.Reference));
            // The known-reference demand runs only when no header matched.
            if(existing==null)await MobileCollectionCompany.DemandKnownReference(db,tx,d.Reference,timeout,ct);
            // An existing collection whose customer code does not resolve within this company is
            // treated as access denied.
            if(existing!=null&&await Code("Cariler","Kodu",S(existing,"CARIKOD"),tx,ct)==null)throw new ErpAccessDeniedException();
        }
        else
        {
            // An existing invoice must match company, number, type and the mapped customer.
            // Without a customer there is no match.
            existing=customer==null?null:await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND Turu=@type AND CariId=@customer ORDER BY BelgeId",tx,ct,("@company",context.Company),("@number",d.Number),("@type",d.Type),("@reference",d.Reference),("@customer",customer["CariId"]));Demand(existing);
        }
        var erpStatus=existing!=null?"ERP’de kayıtlı":"Hiç kayıtlı değil";
        if(!d.Collection&&existing==null&&customer!=null)
        {
            // The same number and type under another customer is looked up only to refine the
            // status message. The error is not affected.
            var kept=await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND Turu=@type AND CariId<>@customer ORDER BY BelgeId",tx,ct,("@company",context.Company),("@number",d.Number),("@type",d.Type),("@customer",customer["CariId"]));
            if(kept!=null&&OrderImportService.Allowed(kept,context.Access))
            {
                var current=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",tx,ct,("@company",context.Company),("@id",kept["CariId"]));
                // The message changes only when both the other document and its customer pass the
                // access checks, so no unauthorized record is hinted at.
                if(current!=null&&OrderImportService.Allowed(current,context.Access,true))erpStatus="İlgili caride kayıtlı değil; aynı numara başka yetkili caride var. Kaynak gibi aktarılabilir; kontrol edin.";
            }
        }
        string error="";
        // Validation runs only for documents not yet in the ERP. Each check assigns error, so a
        // later assignment replaces an earlier one. For collections, a null customer also trips
        // the blank-customer message, because S returns an empty string.
        if(existing==null)try
        {
            if(customer==null)error="Cari bulunamadı: "+d.Customer;
            if(d.Collection)
            {
                if(string.IsNullOrWhiteSpace(S(customer,"Kodu"))||S(customer,"Kodu")=="Yok")error="Kaynak tahsilat carisi boş veya Yok; Windows aktarımı da bu cariyi kaydedemiyor.";
                if(!string.IsNullOrWhiteSpace(d.Status)&&!d.Status.Equals("Approved",StringComparison.OrdinalIgnoreCase))error="Onaylı olmayan tahsilat aktarılmaz: "+d.Status;
                else if(d.Type<0)error="Ödeme yöntemi aktarılamıyor.";
            }
            else
            {
                if(sourceCustomer==null)error="Kaynak cari bulunamadı: "+d.Customer;
                else if(sales==null)error="Satış Tems(Plasiyer) Kodu bulunamadı: "+d.Salesperson;
                else if(warehouse==null)error="Ambar kodu/entegrasyon kodu bulunamadı.";
                else if(o.Project!=""&&project==null)error="Proje kodu bulunamadı: "+o.Project;
                else if(sourceCustomer.GetValueOrDefault("ProjeId")==null&&project==null)error="Kaynak carinin ProjeId değeri boş ve parametre projesi bulunamadı. Windows aktarımı da bu koşulda kalem projesini belirleyemiyor; kaydetmeden önce ERP proje tanımını seçin.";
                else if(d.Lines.Length==0)error="Fatura kalemi bulunamadı.";
                else if(materials.Any(m=>m==null))error="Malzeme bulunamadı: "+string.Join(", ",d.Lines.Where((_,i)=>materials[i]==null).Select(l=>l.Code));
                else foreach(var (l,material) in d.Lines.Select((l,i)=>(l,materials[i]!)))
                {
                    // Lines are converted, units resolved and amounts computed only to raise rule
                    // or arithmetic errors before saving. The computed values are discarded.
                    var imported=Line(l,material);
                    InvoiceUnits.Resolve(material,new InvoiceLineInput(0,Convert.ToInt32(material["MalzemeId"]),imported.Unit,imported.Quantity,imported.Price,imported.Vat,imported.Discounts,"",1,null,null,null,null,0,null,null,null,null,null,null,null,null,null));
                    ErpSimpleInvoiceRules.Amounts(imported);
                }
            }
            // Date locks are checked for document types 15, 4, 6, 8 and 7 on collections and type
            // 3 on invoices. This runs even when error is already set, and a lock violation
            // replaces it.
            foreach(var type in d.Collection?new[]{15,4,6,8,7}:new[]{3})await ErpDocumentDateLock.Demand(db,tx,context.Company,type,d.Date,"Nextrack",timeout,ct);
        }
        catch(CardRuleException ex){error=ex.Message;}catch(ArithmeticException){error="ERP sayısal aralığı aşıldı.";}
        // ErpStatus is informational, and StateHash leaves it out.
        return new(customer,sales,warehouse,project,existing,materials,sourceCustomer,branch,payment,projectId,erpStatus,error);
    }
    private static SimpleImportedInvoiceLine Line(NextrackLine line,Dictionary<string,object> material)=>
        new(line.Quantity,S(material,"Brm1"),line.Price,line.Vat,[NextrackImport.Discount(line),0,0,0,0,0],0,0,0,line.Name,0,"");
    private static void Options(NextrackOptions o,IntegrationImportContext c)
    {
        // Imports run only in the session's own department, and the project and depot codes are
        // limited to 100 characters.
        if(o==null||o.Department==null||o.Project==null||o.Depot==null||o.Department!=c.Department||o.Project.Length>100||o.Depot.Length>100)throw new ArgumentException("Nextrack kayıtları kaynak yardımcı gibi oturum bölümünde aktarılır; seçenekleri kontrol edin.");
        // Restricted users must also have access to that department.
        if(!c.Access.Unrestricted&&!c.Access.Departments.Contains(c.Department))throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// ErpStatus is blanked so a change in the other-customer note alone does not invalidate a
    /// ticket. Any change to the resolved records, the parameter row, the import context or the
    /// company row between preview and execute gives a different hash.
    /// </summary>
    private string StateHash(NextrackState state,Dictionary<string,object>? parameters,Dictionary<string,object>? company)=>Hash(new{state=state with{ErpStatus=""},parameters,context,company});
    internal async Task<object> Preview(NextrackDocument d,NextrackOptions o,Dictionary<string,object> company,CancellationToken ct)
    {
        Options(o,context);
        // The transaction is used only for consistent locked reads and is always rolled back, so a
        // preview never writes.
        await using var tx=db.BeginTransaction(IsolationLevel.Serializable);
        var state=await State(d,o,tx,ct);var parameters=await Parameters(tx,ct);
        // The ticket seals the document, the options, the state hash, the scope, an expiry two
        // hours ahead (a preview at 10:00 UTC expires at 12:00) and a fresh nonce that identifies
        // this ticket in Execute.
        var ticket=protector.Protect(JsonSerializer.Serialize(new NextrackSnapshot(d,o,StateHash(state,parameters,company),Scope,DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(),Guid.NewGuid().ToString("N"))));
        await tx.RollbackAsync(ct);
        return View(d,state,ticket);
    }
    private static object View(NextrackDocument d,NextrackState s,string ticket)=>new
    {
        id=d.ClientKey??d.Id,sourceNumber=d.Reference.StartsWith(d.Collection?"Nextrack":"Nextra",StringComparison.Ordinal)?d.Reference[(d.Collection?8:6)..]:d.Id,number=d.Number,documentNumber=d.DocumentNumber,reference=d.Reference,date=d.Date,due=d.Due,customer=d.Customer,
        recordCustomerName=d.RecordCustomerName??(s.Customer==null?d.CustomerName:S(s.Customer,"Adi")),customerName=d.CustomerName,sourceCustomer=s.SourceCustomer==null?"Yok":S(s.SourceCustomer,"Kodu"),
        sourceCustomerName=s.SourceCustomer==null?"ERP’de bulunamadı":S(s.SourceCustomer,"Adi"),mappedCustomer=S(s.Customer,"Kodu"),mappedCustomerName=S(s.Customer,"Adi"),branchMapping=s.SourceCustomer!=null,
        salesperson=d.Salesperson,salespersonName=s.Sales==null?(string.IsNullOrWhiteSpace(d.SalespersonName)?"Yok (ERP’de bulunamadı)":d.SalespersonName):S(s.Sales,"Adi"),warehouse=S(s.Warehouse,"AmbarKodu"),
        description=d.Description,total=d.Total,erpTotal=N(s.Existing,d.Collection?"TOPLAM":"GenelToplam"),exists=s.Existing!=null,
        invoiceType=d.Collection?NextrackImport.PaymentName(d.Type):d.Type==3?"Toptan Satış İade Faturası":"Toptan Satış Faturası",typeCode=d.Type,collectionSalesperson=d.CollectionSalesperson,
        paymentPlace=d.PaymentPlace,principalDebtor=d.PrincipalDebtor,status=d.Status,transactionType=d.TransactionType,currency=d.Currency,bank=d.Bank,account=d.Account,check=d.Check,order=d.Order,collectionInvoiceType=d.InvoiceType,modified=d.Modified,
        lines=d.Lines.Select(l=>new{code=l.Code,name=l.Name,unit=l.Unit,quantity=l.Quantity,cost=l.SourcePrice??l.Price,price=l.Price,vat=l.Vat,discount=NextrackImport.Discount(l),discountAmount=l.Discount,discountRate=l.DiscountRate,net=l.Net,vatAmount=l.VatAmount,total=l.Net+l.VatAmount,currency="TRY",created=l.Created??d.Date,unitWeight=""}),
        mappingMessage=s.ErpStatus,error=s.Error,ticket
    };
    /// <summary>
    /// A ticket that fails to unprotect, fails to parse or is the JSON literal null all end in the
    /// same 409 asking the user to list again.
    /// </summary>
    private NextrackSnapshot Ticket(string value){try{return JsonSerializer.Deserialize<NextrackSnapshot>(protector.Unprotect(value))??throw new JsonException();}catch(Exception ex)when(ex is CryptographicException or JsonException or ArgumentException){throw new CardRuleException("Nextrack önizlemesi geçersiz. Yeniden listeleyin.",409);}}
    internal async Task<object> Execute(NextrackExecute input,Dictionary<string,object>company,Func<CancellationToken,Task>authorize,CancellationToken ct)
    {
        if(!input.Confirmed)throw new ArgumentException("Nextrack aktarım onayı gereklidir.");
        var ticket=Ticket(input.Ticket);if(ticket.Scope!=Scope||ticket.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new CardRuleException("Nextrack önizlemesinin kapsamı veya süresi değişti.",409);
        // The options are checked again against the current session, because the ticket may be
        // executed from another request.
        Options(ticket.Options,context);
        var d=ticket.Document;var o=ticket.Options;
        await using var tx=db.BeginTransaction(IsolationLevel.Serializable);
        // The marker comes from the ticket nonce, so each preview or edit has its own marker.
        var marker="Nextrack:"+ticket.Nonce;
        // Takes an exclusive application lock on company plus marker, owned by the transaction and
        // released at commit or rollback. A second execution of the same ticket waits up to 15
        // seconds; a negative result raises error 51000.
        await using(var lockCommand=new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;IF @r<0 THROW 51000,'Nextrack busy',1;",db,tx))
        {lockCommand.CommandTimeout=timeout;lockCommand.Parameters.AddWithValue("@key",context.Company+":"+marker);await lockCommand.ExecuteNonQueryAsync(ct);}
        var log=await Rows("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE Header=N'Web App · Nextrack aktarımı' AND SirketKodu=@company AND KullaniciId=@user AND CHARINDEX(@marker,Details)>0",tx,ct,("@company",context.Company),("@user",context.UserId),("@marker",marker));
        if(log.Count>0)
        {
            // The saved record must still exist in this company, and its customer must still pass
            // the access check before its id is returned.
            var completed=d.Collection
                ?await One("SELECT * FROM dbo.ST_TABLO_TAHSILATFIS WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",tx,ct,("@id",log[0]["KayitId"]),("@company",context.Company))??throw new ErpAccessDeniedException()
                :await One("SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",tx,ct,("@id",log[0]["KayitId"]),("@company",context.Company))??throw new ErpAccessDeniedException();
            var demandedCustomer=d.Collection?await Code("Cariler","Kodu",S(completed,"CARIKOD"),tx,ct)
                :await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",tx,ct,("@id",completed["CariId"]),("@company",context.Company));
            // authorize runs before the read-only rollback, and the result reports the earlier
            // record rather than creating a new one.
            Demand(demandedCustomer,!d.Collection);if(demandedCustomer==null)throw new ErpAccessDeniedException();await authorize(ct);await tx.RollbackAsync(ct);return new{saved=true,existing=true,id=d.Collection?completed["ID"]:completed["BelgeId"],erpTotal=d.Collection?N(completed,"TOPLAM"):N(completed,"GenelToplam"),error="Bu Nextrack belgesi daha önce aktarıldı; tekrar kayıt oluşturulmadı."};
        }
        var state=await State(d,o,tx,ct);
        // A document that reached the ERP by some other path is reported, not written again.
        if(state.Existing!=null)
        {
            await authorize(ct);await tx.RollbackAsync(ct);return new{saved=true,existing=true,erpTotal=N(state.Existing,d.Collection?"TOPLAM":"GenelToplam"),error="Belge zaten kayıtlı; tekrar aktarılmadı."};
        }
        var current=StateHash(state,await Parameters(tx,ct),company);
        // Any drift since the preview rejects the execution, so the user has to preview again.
        if(current!=ticket.State)throw new CardRuleException("Nextrack ERP eşlemeleri veya mali ayarlar değişti. Yeniden önizleyin.",409);
        if(state.Error!="")throw new CardRuleException(state.Error,409);
        // authorize runs before the writes and again just before the commit.
        await authorize(ct);
        int id;object result;
        if(d.Collection)
        {
            id=await SaveCollection(d,o,state.Customer!,tx,ct);var row=await One("SELECT TOPLAM FROM dbo.ST_TABLO_TAHSILATFIS WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",tx,ct,("@id",id),("@company",context.Company))??throw new ErpAccessDeniedException();
            result=new{id,erpTotal=N(row,"TOPLAM")};
        }
        else
        {
            // The materials are non-null here because an empty error guarantees every line
            // resolved. The index keeps each line paired with its material.
            var lines=d.Lines.Select((line,i)=>new SimpleInvoiceResolvedLine(Line(line,state.Materials[i]!),state.Materials[i]!)).ToArray();
            result=await new ErpSimpleSalesInvoiceWriter(db,new(context.Company,context.UserId,context.LoginName,context.UserName,context.Department),timeout).
                Write(new(d.Number,d.Reference,d.Date,d.Due,d.DocumentNumber+"\n"+d.Description,1,1,lines,"Nextrack fatura aktarımı",(short)d.Type,0,Convert.ToInt32(state.Sales!["PlasiyerId"]),state.ProjectId,true,Convert.ToInt32(state.Branch?.GetValueOrDefault("CariSubeId")??0),false,true),state.Customer!,state.Warehouse!,company,tx,ct);
            // The writer's result must expose an integer id property, which is read back by
            // serializing the result.
            id=JsonSerializer.SerializeToElement(result).GetProperty("id").GetInt32();
        }
        // The log type is 15 for collections and 3 for invoices. The marker in details is what
        // makes a repeated execution detectable.
        await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.LoginName,d.Collection?15:3,0,id,"Nextrack aktarımı",true,ct,details:marker);
        await authorize(ct);await tx.CommitAsync(ct);
        return new{saved=true,existing=false,id,result,error="Nextrack belgesi aktarıldı."};
    }
    private async Task<int> SaveCollection(NextrackDocument d,NextrackOptions o,Dictionary<string,object> customer,SqlTransaction tx,CancellationToken ct)
    {
        const string headerTable="ST_TABLO_TAHSILATFIS",detailTable="ST_TABLO_TAHSILATDETAY";
        // The description combines the document description and the record name, truncated to 499
        // characters. FISNO falls back to the document Id when there is no document number.
        var header=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["KONUMLONG"]=0m,["ACIKLAMA"]=Length(d.Description+" "+(d.RecordCustomerName??S(customer,"Adi")),499),["AKTARIMZAMAN"]=OrderImportService.Now,
            ["TARIH"]=d.Date.Date,["STKOD"]=d.CollectionSalesperson,["SUBEKODU"]=0,["CARIKOD"]=S(customer,"Kodu"),["CariZiyaretId"]=0,["MAKBUZNO"]=Length(d.Number,49),["DURUMU"]=1,
            ["FISNO"]=Length(string.IsNullOrWhiteSpace(d.DocumentNumber)?d.Id:d.DocumentNumber,49),["DigerReferansKodu"]=d.Reference,["TOPLAM"]=d.Total,["PROJEKODU"]=o.Project};
        var headerSchema=await SqlRecordSchema.Read(db,tx,headerTable,timeout,ct);SqlRecordSchema.Validate(headerSchema,header,true);
        // The header is inserted first, because the detail row references its new ID through
        // FISID.
        var id=await SqlRecordWriter.Write(db,tx,headerTable,"ID",0,header,timeout,ct);
        var detail=new Dictionary<string,object?>{["ODEMEYER"]=Length(d.PaymentPlace,49),["NETSISFISNO"]=d.Reference,["SERINO"]=Length(d.Check,49),["BANKA"]=Length(d.Bank,49),["FISID"]=id,["TUTAR"]=d.Total,
            ["SENETNO"]=Length(d.Check,49),["TURKOD"]=d.Type switch{0=>"1",6=>"2",2=>"3",3 or 4=>"4",13=>"7",_=>"-1"},
            ["TUR"]=d.Type is 3 or 4?"Alınan Senet":d.Type is 0 or 2 or 6 or 13?NextrackImport.PaymentName(d.Type):"Diğer",["SENEDEIST"]=0,
            ["VADE"]=new DateTime(d.Due.Ticks-(d.Due.Ticks%TimeSpan.TicksPerSecond)),["HESAPNO"]=Length(d.Account,49),["VISAONAYKODU"]="",["BANKAKOD"]=Length(d.PrincipalDebtor,49)};
        var detailSchema=await SqlRecordSchema.Read(db,tx,detailTable,timeout,ct);SqlRecordSchema.Validate(detailSchema,detail,true);
        await SqlRecordWriter.Write(db,tx,detailTable,"ID",0,detail,timeout,ct);return id;
    }
    /// <summary>
    /// Truncates to at most n characters. Length("abcdef",4) gives "abcd", and shorter strings are
    /// returned unchanged.
    /// </summary>
    internal static string Length(string s,int n)=>s.Length<=n?s:s[..n];
}
