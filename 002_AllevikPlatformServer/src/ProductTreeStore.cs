/*
 * Serves company-scoped tree records made of a header row and line rows: listing them, opening one
 * with material details, running header commands, and computing and optionally storing a unit
 * cost. The connection, request context and command timeout come from the primary constructor, and
 * every query runs through Rows on that connection. Open returns a version token built from the
 * Raw snapshot. Command and Cost recompute that token inside a serializable transaction and refuse
 * with 409 when it differs from the caller's. Both roll back and rethrow on any exception, so a
 * failed step leaves no partial writes.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore(SqlConnection connection, ProductionRecipeContext context, int timeout)
{
    /// <summary>
    /// List and Open strip price columns through HidePrices when this is false, and Cost refuses
    /// outright.
    /// </summary>
    internal bool CanPrices => context.CanPrices;
    internal async Task<object> Command(RecipeCommand input, CancellationToken ct)
    {
        // Unconfirmed requests fail before any transaction is opened.
        if (!input.Confirm) throw new ArgumentException("İşlem onayı gerekli.");
        // Serializable isolation keeps the rows read by Raw locked until commit, so the version
        // check below still holds when the writes run.
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var s = await Raw(input.Id, t, ct);
            // The 409 status tells the caller to reload and retry with the fresh version.
            if (SectoralDefinitionStore.Version(s) != input.Version) throw new CardRuleException("Ürün ağacı değişti. Yeniden açın.", 409);
            if (input.Action == "delete")
            {
                // Every pair names a dependent table and the column that points at the tree; any
                // matching row blocks the delete.
                foreach (var (table, column) in new[] { ("UrunAgacIsemirleri","UrunAgaciId"), ("UrunAgacIsemirleriOperasyonlari","UrunAgaciId"),
                    ("UrunAgacIsemirleriOperasyonlariUretimleri","UrunAgaciId"), ("Uretimler","UrunAgaciId") })
                {
                    // The schema is read first so that a missing table or column ends in an
                    // explicit 409 rather than an SQL error.
                    var columns = await SqlRecordSchema.Read(connection, t,table, timeout, ct);
                    if (columns.Count == 0) throw new CardRuleException("Bağlı üretim denetimi için ERP tablosu bulunamadı: " + table, 409);
                    if (!columns.Any(c => Convert.ToString(c["name"]) == column)) throw new CardRuleException("Bağlı üretim alanı desteklenmiyor: " + table, 409);
                    // UPDLOCK with HOLDLOCK keeps the searched range locked until commit, so no
                    // dependent row can be added between this check and the deletes.
                    var rows = await Rows(t, $"SELECT TOP(1) 1 found FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{column}]=@id", ct, ("@id", input.Id));
                    if (rows.Count > 0) throw new CardRuleException("Bağlı iş emri veya üretim bulunan ürün ağacı silinemez.", 409);
                }
                // Attached documents and images are removed before the operation and header rows.
                foreach (var document in new[] { "UrunAgaciOperasyonDokumanBelge", "UrunAgaciOperasyonResimleri" })
                    await Execute(t, $"DELETE dbo.[{document}] WHERE UrunAgacId=@id", ct, ("@id", input.Id));
                // Child tables are cleared before UrunAgaclari, and the header delete is also
                // filtered by company code.
                await Execute(t, "DELETE dbo.UrunAgacOperasyonlari WHERE [Agacıd]=@id; DELETE dbo.UrunAgaciDetaylari WHERE AgacId=@id; DELETE dbo.UretimAgaciMasrafMerkeziBaglanti WHERE AgacId=@id; DELETE dbo.UrunAgaciMaliyetGecmisi WHERE UrunAgaciId=@id; DELETE dbo.UrunAgacUretimHattiOperasyon WHERE UrunAgacId=@id; DELETE dbo.UrunAgacUretimHattiMalzemeGc WHERE UrunAgacId=@id; DELETE dbo.UrunAgacUretimHatti WHERE UrunAgacId=@id; DELETE dbo.UrunAgaclari WHERE Id=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
                // The audit entry uses the header snapshot taken before the delete.
                await Audit(t, input.Id, s.Header, "Sil", ct);
            }
            else
            {
                // Approval and draft state changes require an admin context.
                if (!context.Admin) throw new ErpAccessDeniedException();
                // The modifier stamps go into the same dictionary as the action's fields, so one
                // Write updates the header.
                var d = new Dictionary<string, object?> { ["Degistiren"]=context.Login, ["DegistirenAdiSoyadi"]=context.Name+" · Web App", ["DegistirmeTarihi"]=DateTime.Now };
                switch (input.Action)
                {
                    case "approve":
                        // The pattern `is true` lets a null or false Taslak pass, so only a
                        // flagged draft is rejected.
                        if (s.Header.GetValueOrDefault("Taslak") is true) throw new CardRuleException("Yalnız gerçek ürün ağaçları onaylanabilir.");
                        d["Onaylandi"]=true; d["Onaylayan"]=context.Name+" · Web App"; d["OnayTarihi"]=DateTime.Now; break;
                    // Unapproving clears the approver but leaves OnayTarihi unchanged.
                    case "unapprove": d["Onaylandi"]=false; d["Onaylayan"]=""; break;
                    case "draft": d["Taslak"]=true; break;
                    case "real": d["Taslak"]=false; break;
                    default: throw new ArgumentException("Ürün ağacı komutu geçersiz.");
                }
                await Write(t,"UrunAgaclari",input.Id,d,ct); await Audit(t,input.Id,s.Header,input.Action,ct);
            }
            await t.CommitAsync(ct); return new { saved=true };
        }
        catch { await t.RollbackAsync(CancellationToken.None); throw; }
    }
    /// <summary>
    /// Loads the tree graph, builds per-material prices from stock movements and price lists, runs
    /// ProductTreeCostEngine, and can store the result on the header and in the cost history.
    /// </summary>
    internal async Task<object> Cost(int id, TreeCostRequest input, CancellationToken ct)
    {
        // Method must fall between 1 and 5, inclusive.
        if (!context.CanPrices || input.Scope != context.Scope) throw new ErpAccessDeniedException();if(input.Method is <1 or >5)throw new ArgumentException("Maliyet türü geçersiz.");
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // A zero main quantity is rejected before any loading work starts.
            var root = await Raw(id,t,ct);if(SectoralDefinitionStore.Version(root)!=input.Version)throw new CardRuleException("Ürün ağacı değişti. Yeniden açın.",409);if(N(root.Header,"Miktar")==0)throw new CardRuleException("Sıfır ana miktarın birim maliyeti hesaplanamaz.");
            var graph=new Allevik.Platform.Application.ProductTreeCostEngine.Erp_EntitiyEntities();var prices=new Allevik.Platform.Application.ProductTreeCostEngine.Prices();var materials=new Dictionary<int,Dictionary<string,object?>>();var treeIds=new HashSet<int>();var opIds=new HashSet<int>();
            // GraphLoader fills graph, prices and the materials dictionary keyed by material id,
            // which the loop below consumes.
            await new GraphLoader{store=this,opIds=opIds,treeIds=treeIds,materials=materials,graph=graph,prices=prices,t=t,ct=ct}.LoadTree(root,new());
            await AddRate(prices.Now,2,prices,t,ct);await AddRate(prices.Now,3,prices,t,ct);
            foreach(var(mid,m)in materials)
            {
                // The command is bound to the transaction so that its reads share the serializable
                // lock scope.
                var tx=new SqlCommand("",connection,t);tx.CommandTimeout=timeout;
                // MovementScope returns an access filter that is added to the WHERE clause.
                // TOP(250001) fetches one row past the cap so that an overflow can be detected.
                // @end is the last second of Now's day: at 14:30 it becomes 23:59:59 on the same
                // date.
                using var cmd=tx;var where=MaterialService.MovementScope(cmd,context.Access);cmd.CommandText="SELECT TOP(250001) h.* FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) WHERE h.MalzemeId=@m AND h.SirketKodu=@c AND h.Tarih<=@end AND "+where+" ORDER BY h.Tarih,h.ID";
                cmd.Parameters.AddWithValue("@m",mid);cmd.Parameters.AddWithValue("@c",context.Company);cmd.Parameters.AddWithValue("@end",prices.Now.Date.AddDays(1).AddSeconds(-1));
                // Exceeding the cap throws rather than costing from a truncated history, and the
                // rollback discards everything.
                var rows=await MaterialService.Read(cmd,ct);if(rows.Count>250000)throw new CardRuleException("Maliyet hareket sınırı aşıldı. Kısmi maliyet kaydedilmedi.",409);
                var movements=rows.Select(r=>new Allevik.Platform.Application.MaterialCostMovement(I(r,"ID"),Convert.ToDateTime(r["Tarih"]),I(r,"GirisCikisKodu"),I(r,"Turu"),DecimalOrNull(r,"AnaMiktari"),DecimalOrNull(r,"Net"),DecimalOrNull(r,"YansiyanAntrepoMasraflariNet"),DecimalOrNull(r,"YansiyanAntrepoMasraflariFiyat"),DecimalOrNull(r,"YansiyanGiderlerNet"),DecimalOrNull(r,"YansiyanGiderlerNetFiyat"),DecimalOrNull(r,"YansiyanDisTicaretMasraflari"),DecimalOrNull(r,"YansiyanDisTicaretMasraflariFiyat"),DecimalOrNull(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),DecimalOrNull(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),S(r,"AmbarKodu"))).ToArray();
                prices.Fifo[mid]=Allevik.Platform.Application.MaterialMovementCalculations.Calculate(movements,prices.Now).Fifo;
                // For each slot, the newest movement among the listed types (latest date, then
                // highest Id) sets the last price and its date. A rate for that date is also
                // added.
                foreach(var(slot,types)in new[]{(1,new[]{1,11}),(26,new[]{26}),(21,new[]{21,20}),(25,new[]{90})})
                {var latest=movements.Where(r=>types.Contains(r.Type)).OrderByDescending(r=>r.Date).ThenByDescending(r=>r.Id).FirstOrDefault();if(latest is not null){prices.Last[(mid,slot)]=new(Allevik.Platform.Application.MaterialMovementCalculations.UnitCost(latest),latest.Date);await AddRate(latest.Date,2,prices,t,ct);}}
                // Customer patterns are tested against an empty string after '*' becomes '%'. So
                // only rows whose pattern matches an empty value qualify, such as '*', and 'ABC'
                // does not.
                var current = await Rows(t,"SELECT TOP(1) Fiyat,DovizTuru FROM dbo.Fiyatlar WITH(HOLDLOCK) WHERE SirketKodu=@c AND MalzemeId=@m AND Turu=2 AND Aktif=1 AND BaslangicTarihi<=@now AND BitisTarihi>=@now AND ISNULL(VaryantTablosuId,0)=0 AND N'' LIKE REPLACE(CariKodu,'*','%') AND N'' LIKE REPLACE(CariGrupKodu,'*','%') AND N'' LIKE REPLACE(CariAltGrupKodu,'*','%') ORDER BY CariKodu DESC,CariAltGrupKodu DESC,CariGrupKodu DESC,ID DESC",ct,("@c",context.Company),("@m",mid),("@now",prices.Now));
                // A price in rate kind 1 is used as is; any other kind is multiplied by the rate
                // read for Now. The continue skips the material-card fallback.
                if(current.SingleOrDefault() is {} p){var rateKind=I(p,"DovizTuru");prices.Defined[mid]=N(p,"Fiyat")*(rateKind==1?1:(await ErpCurrencyRateReader.Read(connection,t,context.Company,rateKind,prices.Now,false,3,timeout,ct)).Value);continue;}
                // When the policy has no SatisFiyatListesiTipi, kind 1 is used.
                var fallback=context.Policy?.GetValueOrDefault("SatisFiyatListesiTipi");var kind=fallback is null?1:Convert.ToInt32(fallback);
                // Kind 0 takes the first positive FiyatM column and stops at the first null one.
                // For example, M1=0 and M2=12 give 12, while a null M1 gives 0.
                if(kind==0){decimal d=0;for(var i=1;i<=3;i++){if(m.GetValueOrDefault("FiyatM"+i)is null)break;if(N(m,"FiyatM"+i)>0){d=N(m,"FiyatM"+i);break;}}prices.Defined[mid]=d;continue;}
                // Kinds 1 to 3 choose that column; any other value falls back to FiyatM1.
                prices.Defined[mid]=N(m,"FiyatM"+(kind is>=1and<=3?kind:1));
            }
            // Sorting by Id hands the engine the trees in a fixed order, whatever order loading
            // produced.
            graph.UrunAgaclari.Sort((a,b)=>a.Id.CompareTo(b.Id));
            var result=new Allevik.Platform.Application.ProductTreeCostEngine(graph,prices).MaliyetGoster(id,input.Method,false,false);
            if(input.Save)
            {
                var d=new Dictionary<string,object?>{["GuncelBrmMaliyeti"]=result.BirimMaliyeti,["GuncelBrmMaliyetiUsd"]=result.BirimMaliyetiDovizliUsd,["GuncelBrmMaliyetZamani"]=prices.Now,["MalzemeMaliyeti"]=result.ToplamMaliyetMalzeme,["OperasyonMaliyeti"]=result.ToplamMaliyetOperasyon,["Degistiren"]=context.Login,["DegistirenAdiSoyadi"]=context.Name+" · Web App",["DegistirmeTarihi"]=prices.Now};
                await Write(t,"UrunAgaclari",id,d,ct);
                var hist=await Rows(t,"SELECT TOP(1) * FROM dbo.UrunAgaciMaliyetGecmisi WITH(UPDLOCK,HOLDLOCK) WHERE UrunAgaciId=@id ORDER BY Id DESC",ct,("@id",id));var last=hist.SingleOrDefault();
                // A history row is needed when none exists yet, or when the last stored unit cost
                // differs from the result after ComputedDecimal applies the history table's
                // schema.
                var ch=last is null||N(last,"GuncelBrmMaliyeti")!=SqlRecordSchema.ComputedDecimal(await SqlRecordSchema.Read(connection,t,"UrunAgaciMaliyetGecmisi",timeout,ct),"GuncelBrmMaliyeti",result.BirimMaliyeti);
                // The history row leaves out the modifier stamps and adds the tree id, the EUR
                // cost and the cost type name from a second engine instance.
                if(ch){var h=d.Where(v=>v.Key is not("Degistiren"or"DegistirenAdiSoyadi"or"DegistirmeTarihi")).ToDictionary(v=>v.Key,v=>v.Value);h["UrunAgaciId"]=id;h["GuncelBrmMaliyetiEur"]=result.BirimMaliyetiDovizliEur;h["MaliyetTuru"]=new Allevik.Platform.Application.ProductTreeCostEngine(graph,prices).MaliyetTuruGetir(input.Method);await Write(t,"UrunAgaciMaliyetGecmisi",0,h,ct);}
                await Audit(t,id,root.Header,"Güncel Maliyet",ct);
            }
            // The commit also runs when nothing was saved, which releases the locks taken while
            // reading.
            await t.CommitAsync(ct);return new {result,saved=input.Save};
        }catch{await t.RollbackAsync(CancellationToken.None);throw;}
    }

    /// <summary>
    /// These forward to the ProductionRecipeStore helpers of the same names.
    /// </summary>
    private static int I(IReadOnlyDictionary<string,object?> r,string k)=>ProductionRecipeStore.I(r,k);private static decimal N(IReadOnlyDictionary<string,object?> r,string k)=>ProductionRecipeStore.N(r,k);private static string S(IReadOnlyDictionary<string,object?> r,string k)=>ProductionRecipeStore.S(r,k);
    /// <summary>
    /// A null transaction runs the query outside any transaction; the constructor's timeout applies
    /// either way.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params(string Name,object Value)[] args)=>SqlRowReader.Read(connection,t,sql,timeout,ct,args);
    /// <summary>
    /// A row is visible when the company matches and, for own-only users, Ekleyen is the login with
    /// or without the " · Web App" suffix. Its department must also be empty or allowed, unless
    /// access is unrestricted.
    /// </summary>
    private bool Allowed(IReadOnlyDictionary<string,object?> h)=>S(h,"SirketKodu")==context.Company&&(!context.OwnOnly||S(h,"Ekleyen")==context.Login||S(h,"Ekleyen")==context.Login+" · Web App")&&(context.Access.Unrestricted||S(h,"BolumKodu")==""||context.Access.Departments.Contains(S(h,"BolumKodu")));
    /// <summary>
    /// A missing material and an out-of-scope material both raise the same access-denied exception.
    /// </summary>
    private async Task<Dictionary<string,object?>> Material(int id,SqlTransaction? t,CancellationToken ct){var rows=await Rows(t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company));var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allevik.Platform.Application.MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(row,"YetkiKodu"),S(row,"BolumKodu")))throw new ErpAccessDeniedException();return row;}
    /// <summary>
    /// Runs without a transaction. A tree whose main material is denied is skipped, and one with no
    /// main material id keeps null code and name fields and empty categories.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        var items=new List<Dictionary<string,object?>>();foreach(var h in(await Rows(null,"SELECT * FROM dbo.UrunAgaclari WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company))).Where(Allowed)){Dictionary<string,object?>? m=null;try{m=I(h,"AnaMalzemeId")>0?await Material(I(h,"AnaMalzemeId"),null,ct):null;}catch(ErpAccessDeniedException){continue;}h["MKodu"]=m?.GetValueOrDefault("Kodu");h["MAdi"]=m?.GetValueOrDefault("Adi");h["Kategori"]=m?.GetValueOrDefault("Kategorikodu")??"";h["AltKategori"]=m?.GetValueOrDefault("AltKategorikodu")??"";h["MalzemeSinifId"]=m?.GetValueOrDefault("MalzemeSinifId");if(!context.CanPrices)ProductionRecipeStore.HidePrices(h);items.Add(h);}return items;
    }
    /// <summary>
    /// Repeatable read keeps the snapshot and material rows stable while they are enriched. The
    /// header uses AnaMalzemeId and the lines use MalzemeId, and one inaccessible material fails
    /// the whole open. The returned version is what Command and Cost later compare against.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct){var t=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);try{var snapshot=await Raw(id,t,ct);var version=SectoralDefinitionStore.Version(snapshot);foreach(var r in snapshot.Lines.Append(snapshot.Header)){var m=await Material(I(r,r==snapshot.Header?"AnaMalzemeId":"MalzemeId"),t,ct);r["MKodu"]=m.GetValueOrDefault("Kodu");r["MAdi"]=m.GetValueOrDefault("Adi");r["units"]=Allevik.Platform.Application.InvoiceUnits.Read(m);if(!context.CanPrices)ProductionRecipeStore.HidePrices(r);}await t.CommitAsync(ct);return new{snapshot,version,scope=context.Scope};}finally{t.Dispose();}}
}
