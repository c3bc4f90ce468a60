/*
 * Reads, previews, saves, copies and deletes cost product trees for the context's company. Each
 * tree is stored as a header row in Head, ordered lines in Detail, and per-line operation minutes
 * in Ops. Raw loads a tree under update locks and checks each referenced material against the
 * caller's access scope, and Open, Lookup, Save and Command all go through it. Save and Command
 * compare the snapshot's version with the client's and reject a stale edit with a 409. When
 * CanPrices is false, financial fields are removed from results and refused on input, and Save
 * recomputes every total through CostProductTrees.Calculate inside one serializable transaction.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Built per request from one connection and context; every method reads company, access and price
/// rights from that context.
/// </summary>
sealed class CostProductTreeStore
{
    /// <summary>
    /// Every query and transaction in this class runs on this one connection.
    /// </summary>
    private readonly SqlConnection _connection;
    private readonly ProductionRecipeContext _context;
    /// <summary>
    /// Passed as the command timeout to every SQL helper and SqlCommand here, which SqlCommand
    /// reads as seconds.
    /// </summary>
    private readonly int _timeout;
    /// <summary>
    /// These names are interpolated into SQL, but several queries spell the same tables out
    /// literally, so a rename must touch both.
    /// </summary>
    private const string Head = "UruniMaliyetAgaclari";
    private const string Detail = "UrunMaliyetAgacDetaylari";
    private const string Ops = "UrunMaliyetAgacDetayOperasyonlari";
    public CostProductTreeStore(SqlConnection connection, ProductionRecipeContext context, int timeout)
        => (_connection, _context, _timeout) = (connection, context, timeout);
    /// <summary>
    /// Forward to ProductionRecipeStore's helpers of the same names; all row field reads below go
    /// through them.
    /// </summary>
    private static int I(IReadOnlyDictionary<string,object> r,string k)=>ProductionRecipeStore.I(r,k);private static decimal N(IReadOnlyDictionary<string,object> r,string k)=>ProductionRecipeStore.N(r,k);private static string S(IReadOnlyDictionary<string,object> r,string k)=>ProductionRecipeStore.S(r,k);
    /// <summary>
    /// Runs sql with name/value parameter pairs; a null t runs it outside any transaction.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params(string,object?)[] args) =>SqlRowReader.Read(_connection,t,sql,_timeout,ct,args);
    internal bool CanPrices=>_context.CanPrices;
    /// <summary>
    /// Built anew on each access; the department comes from the policy's TreeDepartment entry, or
    /// an empty string when the policy or entry is missing.
    /// </summary>
    internal ErpNumberScope NumberScope=>new(_context.Company,_context.UserId,Convert.ToString(_context.Policy?.GetValueOrDefault("TreeDepartment"))??"",21,12);
    /// <summary>
    /// Loads one material of the company; a missing row and an out-of-scope row both throw
    /// access-denied, so callers cannot tell them apart.
    /// </summary>
    private async Task<Dictionary<string,object?>> Material(int id,SqlTransaction? t,CancellationToken ct)
    {
        var r=(await Rows(t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c",ct,("@id",id),("@c",_context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!MaterialCardRules.InScope(_context.Access.Unrestricted,_context.Access.Codes,_context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu")))throw new ErpAccessDeniedException();
        return r;
    }
    /// <summary>
    /// UPDLOCK,HOLDLOCK keeps header, lines and operations locked until the caller's transaction
    /// ends, so checks made on this snapshot still hold when Save or Command writes.
    /// </summary>
    private async Task<CostTreeSnapshot> Raw(int id,SqlTransaction t,CancellationToken ct)
    {
        var tree=(await Rows(t,$"SELECT * FROM dbo.{Head} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",id),("@c",_context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // Lines come back ordered by Sira then Id, the same order Save writes back as Sira.
        var lines=(await Rows(t,$"SELECT * FROM dbo.{Detail} WITH(UPDLOCK,HOLDLOCK) WHERE AgacId=@id ORDER BY Sira,Id",ct,("@id",id))).ToArray();
        // Every distinct positive material id on the header and lines is checked, so a single
        // out-of-scope material denies the whole tree.
        foreach(var m in lines.Select(l=>I(l,"MalzemeId")).Append(I(tree,"MalzemeId")).Where(i=>i>0).Distinct())await Material(m,t,ct);
        // Picks up operation rows tied to the tree itself as well as those tied to any of its
        // lines.
        var ops=(await Rows(t,"SELECT o.* FROM dbo.UrunMaliyetAgacDetayOperasyonlari o WITH(UPDLOCK,HOLDLOCK) WHERE o.AgacId=@id OR o.DetayId IN(SELECT Id FROM dbo.UrunMaliyetAgacDetaylari WHERE AgacId=@id) ORDER BY o.Id",ct,("@id",id))).ToArray();
        return new CostTreeSnapshot(tree,lines,ops);
    }
    /// <summary>
    /// Lists trees in one query, applying the access rule that Raw enforces row by row.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        using var q=new SqlCommand("",_connection){CommandTimeout=_timeout};
        // Scope adds its parameters to q and returns a SQL fragment, which is used twice: for the
        // header material and inside NOT EXISTS over the lines. A tree is listed only if its
        // header has no material or an in-scope one, and no line points to a missing or
        // out-of-scope material.
        var scope=MaterialService.Scope(q,_context.Access,"m");
        q.CommandText=$"SELECT h.*,m.Kodu MKodu,m.Adi MAdi,m.Aktif MalzemeAktif FROM dbo.{Head} h LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=@c WHERE h.SirketKodu=@c AND (ISNULL(h.MalzemeId,0)=0 OR (m.MalzemeId IS NOT NULL AND {scope})) AND NOT EXISTS(SELECT 1 FROM dbo.{Detail} d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@c WHERE d.AgacId=h.Id AND ISNULL(d.MalzemeId,0)>0 AND (m.MalzemeId IS NULL OR NOT({scope}))) ORDER BY h.Id";
        q.Parameters.AddWithValue("@c",_context.Company);
        var r=await MaterialService.Read(q,ct);
        if(!CanPrices)foreach(var row in r)Hide(row);
        return r;
    }
    /// <summary>
    /// Keys are copied with ToArray first, because removing from a Dictionary while enumerating its
    /// keys throws.
    /// </summary>
    private static void Hide(Dictionary<string,object?> r){foreach(var key in r.Keys.Where(CostProductTrees.Financial).ToArray())r.Remove(key);}
    /// <summary>
    /// Row order here fixes the order of the dynamic Operasyon{Id} line fields built in Calculate
    /// and Save.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Operations(SqlTransaction? t,CancellationToken ct)=>Rows(t,"SELECT Id,No,Adi,DkBasiMaliyet FROM dbo.UretimOperasyonlariMaliyet WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY No,Id",ct,("@c",_context.Company));
    /// <summary>
    /// With id 0 or below, returns a blank header dated today with no lines and a null version; the
    /// serializable transaction only gives a consistent read and is committed before returning.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct)
    {
        using var t=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var s=id>0?await Raw(id,t,ct):new CostTreeSnapshot(new(){["No"]="",["Tarih"]=DateTime.Today,["Aciklama"]=""},Array.Empty<Dictionary<string,object?>>(),Array.Empty<Dictionary<string,object?>>());
        var version=id>0?SectoralDefinitionStore.Version(s):null;
        // The header is appended so it also gets material code and name, and loses financial
        // fields when prices are hidden.
        foreach(var r in s.Lines.Append(s.Header))
        {
            var m=I(r,"MalzemeId");
            if(m>0){var mr=await Material(m,t,ct);r["MKodu"]=S(mr,"Kodu");r["MAdi"]=S(mr,"Adi");}
            // Only the first row per operation is shown, matching Save, which keeps the first row
            // and deletes the rest. Example: rows of 5 and then 8 minutes for operation 3 on one
            // line give Operasyon3 = 5.
            if(r!=s.Header)foreach(var g in s.Operations.Where(o=>I(o,"DetayId")==I(r,"Id")).GroupBy(o=>I(o,"OperasyonId")))r["Operasyon"+g.Key]=N(g.First(),"SureDk");
            if(!CanPrices)Hide(r);
        }
        var ops=await Operations(t,ct);
        if(!CanPrices)foreach(var row in ops)row.Remove("DkBasiMaliyet");
        // Without price rights the rates are not read and 0 is returned for both.
        var usd=CanPrices?(await ErpCurrencyRateReader.Read(_connection,t,_context.Company,2,DateTime.Now,false,10,_timeout,ct)).Value:0m;
        var eur=CanPrices?(await ErpCurrencyRateReader.Read(_connection,t,_context.Company,3,DateTime.Now,false,10,_timeout,ct)).Value:0m;
        var numbers=await ErpNumbering.Read(_connection,t,NumberScope,ct);
        await t.CommitAsync(ct);
        // Version must come back unchanged on Save or Command, or they fail with 409.
        return new{Scope=_context.Scope,Version=version,Header=s.Header,Lines=s.Lines,Operations=ops,Usd=usd,Eur=eur,Numbers=numbers};
    }
    internal async Task<object> Lookup(string kind,string search,int tree,CancellationToken ct)
    {
        // Only "products" and "materials" are accepted, and search is limited to 100 characters.
        if(kind is not("products" or "materials")||search.Length>100)throw new ArgumentException("Malzeme araması geçersiz.");
        // Raw runs only for its checks: it throws when the tree is outside the company or uses an
        // out-of-scope material, and its result is discarded.
        if(tree>0){using var t=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);await Raw(tree,t,ct);await t.CommitAsync(ct);}
        using var q=new SqlCommand("",_connection){CommandTimeout=_timeout};
        var scope=MaterialService.Scope(q,_context.Access,"m");
        // An empty search matches everything through @s=''. A product lookup for an existing tree
        // also returns inactive materials; every other lookup requires Aktif=1.
        q.CommandText=$"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND {scope} AND {(kind=="products"?"m.Turu IN(0,1,2,3)":"m.Turu NOT IN(4,5)")} AND {(kind=="products"&&tree>0?"1=1":"m.Aktif=1")} AND (@s='' OR m.Kodu LIKE @like OR m.Adi LIKE @like) ORDER BY m.Kodu,m.MalzemeId";
        q.Parameters.AddWithValue("@c",_context.Company);q.Parameters.AddWithValue("@s",search);q.Parameters.AddWithValue("@like","%"+search+"%");
        var r=await MaterialService.Read(q,ct);
        // TOP(101) lets more be set without a count query: 101 rows return 100 items and more =
        // true.
        return new{items=r.Take(100),more=r.Count>100};
    }
    internal async Task<object> MaterialPrice(int id,CancellationToken ct)
    {
        // The access check runs before the price check, so an out-of-scope material throws even
        // for callers without price rights.
        await Material(id,null,ct);
        if(!CanPrices)return new{value=(decimal?)null};
        using var q=new SqlCommand("",_connection){CommandTimeout=_timeout};
        var scope=MaterialService.MovementScope(q,_context.Access);
        q.CommandText="SELECT TOP(1) h.* FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@c AND h.MalzemeId=@id AND h.GirisCikisKodu=1 AND h.Tarih<=@end AND "+scope+" ORDER BY h.Tarih DESC,h.ID DESC";
        // The end bound is today plus one day minus one second, i.e. 23:59:59 of today.
        q.Parameters.AddWithValue("@c",_context.Company);q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@end",DateTime.Today.AddDays(1).AddSeconds(-1));
        var r=(await MaterialService.Read(q,ct)).SingleOrDefault();
        // Yields null when the row is null or the field is missing or null; otherwise it converts
        // the value to decimal.
        static decimal? M(Dictionary<string,object?>?a,string f)=>a?.GetValueOrDefault(f)is null?null:Convert.ToDecimal(a[f]);
        // Returns 0 when no movement with GirisCikisKodu 1 exists up to today.
        return new{value=r is null?0:MaterialMovementCalculations.UnitCost(new MaterialCostMovement(I(r,"ID"),Convert.ToDateTime(r["Tarih"]),I(r,"GirisCikisKodu"),I(r,"Turu"),M(r,"AnaMiktari"),M(r,"Net"),M(r,"YansiyanAntrepoMasraflariNet"),M(r,"YansiyanAntrepoMasraflariFiyat"),M(r,"YansiyanGiderlerNet"),M(r,"YansiyanGiderlerNetFiyat"),M(r,"YansiyanDisTicaretMasraflari"),M(r,"YansiyanDisTicaretMasraflariFiyat"),M(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),M(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),S(r,"AmbarKodu")))};
    }
    /// <summary>
    /// The table schema is read on each call, and values are validated as an insert when id is 0,
    /// before SqlRecordWriter writes the row and returns its id.
    /// </summary>
    private async Task<int> Write(SqlTransaction t,string table,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var fields=await SqlRecordSchema.Read(_connection,t,table,_timeout,ct);
        SqlRecordSchema.Validate(fields,values,id==0);
        return await SqlRecordWriter.Write(_connection,t,table,"Id",id,values,_timeout,ct);
    }
    /// <summary>
    /// Reuses Rows and discards any rows returned.
    /// </summary>
    private async Task Execute(SqlTransaction t,string sql,CancellationToken ct,params(string,object?)[] args)
        =>await Rows(t,sql,ct,args);
    /// <summary>
    /// Ekle and Kopyala are flagged as additions and Sil as a deletion; the card shows the header's
    /// No and Aciklama.
    /// </summary>
    private Task Audit(SqlTransaction t,int id,Dictionary<string,object?> h,string action,CancellationToken ct)
        =>ErpBusinessLog.Write(_connection,t,_timeout,_context.Company,_context.UserId,_context.Name,9,9,id,"Maliyet Ürün Ağacı · "+action,action is "Ekle"or"Kopyala",ct,action=="Sil",null,ErpBusinessLog.Card(h.GetValueOrDefault("No"),null,h.GetValueOrDefault("Aciklama")));
    /// <summary>
    /// Neither input is changed, and keys absent from changes keep their old values. Example: old
    /// {No:"A", KarOrani:5} with changes {KarOrani:7} gives {No:"A", KarOrani:7}.
    /// </summary>
    private static Dictionary<string,object?> Merge(Dictionary<string,object?>? old,Dictionary<string,object?> changes)
    {var r=old==null?new():new Dictionary<string,object?>(old);foreach(var p in changes)r[p.Key]=p.Value;return r;}
    /// <summary>
    /// Keeps only declared fields, dropping joined or computed columns such as MKodu before a
    /// write.
    /// </summary>
    private static Dictionary<string,object?> Pick(Dictionary<string,object?> r,ProductionField[] fields)
        =>fields.Where(f=>r.ContainsKey(f.Field)).ToDictionary(f=>f.Field,f=>r[f.Field]);
    /// <summary>
    /// Always reads Head's schema, so it only suits header rows. Each stamp field is set only if
    /// that column exists.
    /// </summary>
    private async Task Stamp(SqlTransaction t,Dictionary<string,object?> values,bool added,CancellationToken ct)
    {
        var fields=await SqlRecordSchema.Read(_connection,t,Head,_timeout,ct);
        var p=added?"Ekleyen":"Degistiren";
        foreach(var(field,value)in new[]{(p,(object?)_context.Login),($"{p}AdiSoyadi",_context.Name+" · Web App"),(added?"EklemeTarihi":"DegistirmeTarihi",DateTime.Now)})
            if(fields.Any(c=>S(c,"name")==field))values[field]=value;
    }
    /// <summary>
    /// Previews totals without writing anything, outside any transaction; it needs price rights and
    /// a matching scope.
    /// </summary>
    internal async Task<object> Calculate(CostTreeWrite input,CancellationToken ct)
    {
        if(!CanPrices||input.Scope!=_context.Scope)throw new ErpAccessDeniedException();
        if(input.Header==null||input.Lines==null||input.Lines.Length>10000)throw new ArgumentException("Maliyet ağacı taslağı geçersiz.");
        var ops=await Operations(null,ct);
        // Adds one decimal field per company operation, named Operasyon plus its Id, so line input
        // can carry minutes per operation.
        var flines=CostProductTrees.Lines.Concat(ops.Select(o=>new ProductionField("Operasyon"+I(o,"Id"),S(o,"Adi"),"decimal"))).ToArray();
        var h=ProductionDefinitions.Parse(CostProductTrees.Header,input.Header);
        var lines=input.Lines.Select(l=>(Dictionary<string,object?>)ProductionDefinitions.Parse(flines,l.Values)).ToArray();
        var rates=ops.ToDictionary(o=>I(o,"Id"),o=>N(o,"DkBasiMaliyet"));
        var usd=(await ErpCurrencyRateReader.Read(_connection,null,_context.Company,2,DateTime.Now,false,10,_timeout,ct)).Value;
        var eur=(await ErpCurrencyRateReader.Read(_connection,null,_context.Company,3,DateTime.Now,false,10,_timeout,ct)).Value;
        // A missing BrmKgMiktar counts as 1, and the five header ratios are passed in this fixed
        // order.
        return CostProductTrees.Calculate(lines.Select(r=>new CostTreeLine(N(r,"NetMiktar"),r.GetValueOrDefault("BrmKgMiktar")==null?1:N(r,"BrmKgMiktar"),N(r,"MalzemeBirimFiyat"),rates.Keys.ToDictionary(k=>k,k=>N(r,"Operasyon"+k)))).ToArray(),rates,new[]{"AmortismanOrani","KarOrani","EkOran1","EkOran2","EkOran3"}.Select(k=>N(h,k)).ToArray(),usd,eur);
    }
    internal async Task<object> Save(CostTreeWrite input,CancellationToken ct)
    {
        if(input.Scope!=_context.Scope)throw new ErpAccessDeniedException();
        // Line ids must be unique, so new lines need distinct ids of 0 or below (for example -1
        // and -2); two lines both with Id 0 are rejected.
        if(input.Id<0||input.Header==null||input.Lines==null||input.Lines.Length>10000||input.Lines.Any(l=>l==null||l.Values==null)||input.Lines.GroupBy(l=>l.Id).Any(g=>g.Count()>1))throw new ArgumentException("Maliyet ağacı satırları geçersiz.");
        using var t=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            var old=input.Id>0?await Raw(input.Id,t,ct):null;if(old!=null&&SectoralDefinitionStore.Version(old)!=input.Version)throw new CardRuleException("Maliyet ürün ağacı değişti. Yeniden açın.",409);
            var h=Merge(old?.Header,ProductionDefinitions.Parse(CostProductTrees.Header,input.Header));
            if(string.IsNullOrWhiteSpace(S(h,"No")))throw new ArgumentException("Maliyet ürün ağacı kodu boş olamaz.");
            // Material rules apply only when the tree is new or its material changed: Turu must be
            // 0 to 3, and a new tree also needs an active material. An unchanged material only
            // needs to pass the scope check.
            if(I(h,"MalzemeId")>0){var m=await Material(I(h,"MalzemeId"),t,ct);if(old==null||I(old.Header,"MalzemeId")!=I(h,"MalzemeId"))if(I(m,"Turu")is<0or>3||(old==null&&!(m.GetValueOrDefault("Aktif")is bool la&&la)))throw new ArgumentException("Ürün seçimini kontrol edin.");}
            // Uniqueness is checked only when the code is new or changed; Id<>@id stops an
            // existing tree from matching itself.
            if(old==null||S(old.Header,"No")!=S(h,"No"))if((await Rows(t,"SELECT Id FROM dbo.UruniMaliyetAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@n AND Id<>@id",ct,("@c",_context.Company),("@n",h["No"]),("@id",input.Id))).Count>0)throw new CardRuleException("Bu kod başka bir maliyet ürün ağacında kullanılmış.",409);
            var ops=await Operations(t,ct);
            var flines=CostProductTrees.Lines.Concat(ops.Select(o=>new ProductionField("Operasyon"+I(o,"Id"),S(o,"Adi"),"decimal"))).ToArray();
            var rates=ops.ToDictionary(o=>I(o,"Id"),o=>N(o,"DkBasiMaliyet"));
            var saved=new List<Dictionary<string,object?>>();
            foreach(var line in input.Lines)
            {
                // A positive id that is not among this tree's stored lines is denied, so lines of
                // other trees cannot be edited through this one.
                var prev=old?.Lines.SingleOrDefault(l=>I(l,"Id")==line.Id);if(line.Id>0&&prev==null)throw new ErpAccessDeniedException();
                // Without price rights any financial key is refused. Existing lines keep their
                // stored price through Merge, and new ones get 0.
                if(!CanPrices&&line.Values.Keys.Any(CostProductTrees.Financial))throw new ErpAccessDeniedException();
                var r=Merge(prev,ProductionDefinitions.Parse(flines,line.Values));
                if(!CanPrices&&prev==null)r["MalzemeBirimFiyat"]=0m;
                // BrmKgMiktar defaults to 1 here, so the later total uses the same value Calculate
                // assumes.
                if(!r.ContainsKey("NetMiktar")||r["NetMiktar"]==null)throw new ArgumentException("Miktar girişi yapılmalıdır.");if(r.GetValueOrDefault("BrmKgMiktar")==null)r["BrmKgMiktar"]=1m;
                // A new or changed line material must not have Turu 4 or 5 and must be active; a
                // blank unit is filled from the material through InvoiceUnits.Resolve.
                if(I(r,"MalzemeId")>0){var m=await Material(I(r,"MalzemeId"),t,ct);if(prev==null||I(prev,"MalzemeId")!=I(r,"MalzemeId"))if((I(m,"Turu")is 4or 5)||!(m.GetValueOrDefault("Aktif")is bool lb&&lb))throw new ArgumentException("Malzeme seçimini kontrol edin.");if(string.IsNullOrWhiteSpace(S(r,"Brm")))r["Brm"]=InvoiceUnits.Resolve(m,new(0,I(r,"MalzemeId"),"",0,0,0,[],"",1,1m)).Name;}
                r.TryAdd("Brm","");
                // Minutes missing from the input are taken from the first stored row for this line
                // and operation, else 0; a line with an id of 0 or below never matches.
                foreach(var op in ops){var key="Operasyon"+I(op,"Id");if(!r.ContainsKey(key))r[key]=old?.Operations.Where(o=>I(o,"DetayId")==line.Id&&I(o,"OperasyonId")==I(op,"Id")).Select(o=>N(o,"SureDk")).FirstOrDefault()??0m;}
                saved.Add(r);
            }
            var usd=(await ErpCurrencyRateReader.Read(_connection,t,_context.Company,2,DateTime.Now,false,10,_timeout,ct)).Value;
            var eur=(await ErpCurrencyRateReader.Read(_connection,t,_context.Company,3,DateTime.Now,false,10,_timeout,ct)).Value;
            var totals=CostProductTrees.Calculate(saved.Select(r=>new CostTreeLine(N(r,"NetMiktar"),N(r,"BrmKgMiktar"),N(r,"MalzemeBirimFiyat"),rates.Keys.ToDictionary(k=>k,k=>N(r,"Operasyon"+k)))).ToArray(),rates,new[]{"AmortismanOrani","KarOrani","EkOran1","EkOran2","EkOran3"}.Select(k=>N(h,k)).ToArray(),usd,eur);
            // A null USD total is stored as 0 in both USD columns.
            var row=Pick(h,CostProductTrees.Header);row["SirketKodu"]=_context.Company;row["MalzemeMaliyeti"]=totals.Material;row["OperasyonMaliyeti"]=totals.Operation;row["NetMaliyet"]=totals.Net;row["NetMaliyetUsd"]=totals.Usd??0;row["GuncelBrmMaliyetiUsd"]=totals.Usd??0;row["GuncelBrmMaliyetZamani"]=DateTime.Now;
            // The number is consumed with the header code in the same transaction, so a later
            // failure rolls it back as well.
            await Stamp(t,row,old==null,ct);await ErpNumbering.Consume(_connection,t,NumberScope,input.NumberMode,input.NumberTemplateId,S(h,"No"),ct);
            var id=await Write(t,Head,input.Id,row,ct);
            var keep=input.Lines.Where(l=>l.Id>0).Select(l=>l.Id).ToHashSet();
            // Stored lines missing from the input are deleted together with their operation rows,
            // children first.
            foreach(var old2 in old?.Lines.Where(l=>!keep.Contains(I(l,"Id")))??Array.Empty<Dictionary<string,object?>>())await Execute(t,"DELETE dbo.UrunMaliyetAgacDetayOperasyonlari WHERE DetayId=@id; DELETE dbo.UrunMaliyetAgacDetaylari WHERE Id=@id",ct,("@id",I(old2,"Id")));
            for(int i=0;i<saved.Count;i++)
            {
                // Sira follows input order, and totals.Lines[i] lines up with saved[i] because
                // both come from the same sequence.
                var r=saved[i];var p=Pick(r,CostProductTrees.Lines);p["AgacId"]=id;p["Sira"]=i+1;p["MalzemeMaliyeti"]=totals.Lines[i].Material;p["OperasyonMaliyeti"]=totals.Lines[i].Operation;
                // Ids of 0 or below become 0, which inserts a new line.
                var did=await Write(t,Detail,Math.Max(0,input.Lines![i].Id),p,ct);
                // Extra rows beyond the first are deleted, 0 minutes deletes the rest, and
                // otherwise the first row is updated or a new one inserted. Example: rows 11 and
                // 12 with 6 minutes delete 12 and set 11 to 6.
                foreach(var op in ops){var oid=I(op,"Id");var min=N(r,"Operasyon"+oid);var existing=old?.Operations.Where(o=>I(o,"DetayId")==did&&I(o,"OperasyonId")==oid).ToArray()??[];foreach(var e in existing.Skip(1))await Execute(t,"DELETE dbo.UrunMaliyetAgacDetayOperasyonlari WHERE Id=@id",ct,("@id",I(e,"Id")));
                    if(min==0){foreach(var e in existing.Take(1))await Execute(t,"DELETE dbo.UrunMaliyetAgacDetayOperasyonlari WHERE Id=@id",ct,("@id",I(e,"Id")));}
                    else if(min>0||existing.Length>0)await Write(t,Ops,existing.Length>0?I(existing[0],"Id"):0,new(){["AgacId"]=id,["DetayId"]=did,["MalzemeId"]=I(r,"MalzemeId"),["OperasyonId"]=oid,["SureDk"]=min},ct);}
            }
            // The rollback uses CancellationToken.None so it still runs after ct has been
            // cancelled.
            await Audit(t,id,h,old==null?"Ekle":"Düzenle",ct);await t.CommitAsync(ct);return new{id};
        }catch{await t.RollbackAsync(CancellationToken.None);throw;}
    }
    /// <summary>
    /// Copies the tree when copy is true, otherwise deletes it; both need the version the client
    /// last read.
    /// </summary>
    internal async Task<object> Command(CostTreeCommand input,bool copy,CancellationToken ct)
    {
        if(input.Scope!=_context.Scope)throw new ErpAccessDeniedException();
        using var t=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            var old=await Raw(input.Id,t,ct);if(SectoralDefinitionStore.Version(old)!=input.Version)throw new CardRuleException("Maliyet ürün ağacı değişti. Listeyi yenileyin.",409);
            if(copy)
            {
                // The copy's code is the old code plus " Kopya", and it must not already exist in
                // the company.
                var h=new Dictionary<string,object?>(old.Header);h.Remove("Id");h["No"]=S(h,"No")+" Kopya";
                if((await Rows(t,"SELECT Id FROM dbo.UruniMaliyetAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@n",ct,("@c",_context.Company),("@n",h["No"]))).Count>0)throw new CardRuleException("Bu kod başka bir maliyet ürün ağacında kullanılmış.",409);
                await Stamp(t,h,true,ct);var id=await Write(t,Head,0,h,ct);
                // ToplamOperasyonSure is dropped along with Id before each line is inserted; only
                // operation rows tied to a copied line are carried over.
                foreach(var l in old.Lines){var p=new Dictionary<string,object?>(l);p.Remove("Id");p.Remove("ToplamOperasyonSure");p["AgacId"]=id;var did=await Write(t,Detail,0,p,ct);
                    foreach(var o in old.Operations.Where(o=>I(o,"DetayId")==I(l,"Id"))){var q=new Dictionary<string,object?>(o);q.Remove("Id");q["AgacId"]=id;q["DetayId"]=did;await Write(t,Ops,0,q,ct);}}
                await Audit(t,id,h,"Kopyala",ct);await t.CommitAsync(ct);return new{id};
            }
            // The audit row is written before the delete, within the same transaction.
            await Audit(t,input.Id,old.Header,"Sil",ct);
            // Deletes children before parents: operations, then lines, then the header, which must
            // also belong to the company.
            await Execute(t,$"DELETE dbo.UrunMaliyetAgacDetayOperasyonlari WHERE AgacId=@id OR DetayId IN(SELECT Id FROM dbo.UrunMaliyetAgacDetaylari WHERE AgacId=@id);DELETE dbo.UrunMaliyetAgacDetaylari WHERE AgacId=@id;DELETE dbo.{Head} WHERE Id=@id AND SirketKodu=@c",ct,("@id",input.Id),("@c",_context.Company));
            await t.CommitAsync(ct);return new{deleted=true};
        }catch{await t.RollbackAsync(CancellationToken.None);throw;}
    }
}
