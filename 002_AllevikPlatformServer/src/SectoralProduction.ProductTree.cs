/*
 * Serves and saves the production-route section of a product tree, and supplies the variant and
 * work-option lists built from the same tree data. Routes returns a snapshot with a version token.
 * SaveRoutes takes that token back and rewrites routes, their material in/out lines and operations
 * in one serializable transaction. Client route ids are mapped to stored ids so child rows can
 * point at their route. Variants pages through a material's variants, and WorkOptions lists
 * producible items with per-warehouse stock, each query filtered by the caller's company.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore{
    /// <summary>
    /// The version comes from the same RouteSnapshot that SaveRoutes re-reads, so a save only
    /// passes if this value is sent back unchanged.
    /// </summary>
    internal async Task<object> Routes(int id,CancellationToken ct){
        var root=await RouteSnapshot(id,null,ct);
        var scope=context.Scope;
        var version=SectoralDefinitionStore.Version(root);
        var header=root;
        var lines=await Options(ct);
        // These are production line definitions for the company; route rows pick their HatId from
        // this list.
        var operations=await Rows(null,"SELECT Id id,Kod code,Adi name FROM dbo.UretimHatTanimlari WHERE SirketKodu=@c ORDER BY Kod",ct,("@c",context.Company));
        return new{scope,version,header,lines,operations,fields=new{routes=ProductTreeRoutes.Routes,materials=ProductTreeRoutes.Materials,operations=ProductTreeRoutes.Operations}};
    }
    internal async Task<object> SaveRoutes(int id,TreeRouteWrite input,CancellationToken ct){
        // All three arrays must be present (they may be empty), and their combined length is
        // capped at 10000 rows.
        if(input.Scope!=context.Scope||input.Routes==null||input.Materials==null||input.Operations==null||input.Routes.Length+input.Materials.Length+input.Operations.Length>10000)throw new ArgumentException("Üretim rotasını kontrol edin.");
        // Serializable isolation plus the version check below makes a concurrent edit fail the
        // save instead of being silently overwritten.
        using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try{
        var versionNow=await RouteSnapshot(id,t,ct);
        if(SectoralDefinitionStore.Version(versionNow)!=input.Version)throw new CardRuleException("Üretim rotası değişti. Yeniden açın.");
        var root=await Raw(id,t,ct);
        string[] tables={"UrunAgacUretimHatti","UrunAgacUretimHattiMalzemeGc","UrunAgacUretimHattiOperasyon"};
        ProductionField[][] schemas=[ProductTreeRoutes.Routes,ProductTreeRoutes.Materials,ProductTreeRoutes.Operations];
        RecipeRowWrite[][] batches={input.Routes,input.Materials,input.Operations};
        var mapping=new Dictionary<int,int>();var deletedRoutes=new List<int>();
        // Sections run in the fixed order routes, materials, operations, because child rows
        // resolve their parent through mapping, which only section 0 fills. Existing rows are
        // locked until commit.
        for(int section=0;section<3;section++){var old=await Rows(t,$"SELECT * FROM dbo.[{tables[section]}] WITH(UPDLOCK,HOLDLOCK) WHERE UrunAgacId=@id",ct,("@id",id));var kept=new HashSet<int>();
            if(batches[section].Any(r=>r==null||r.Values==null)||batches[section].GroupBy(r=>r.Id).Any(g=>g.Key!=0&&g.Count()>1))throw new ArgumentException("Rota satır kimliklerini kontrol edin.");
            // A positive Id must belong to this tree's current rows or access is denied; zero or
            // negative means insert.
            foreach(var r in batches[section]){var previous=r.Id<=0?null:old.SingleOrDefault(o=>I(o,"Id")==r.Id)??throw new ErpAccessDeniedException();
                var v=Fields(Merge(previous,ProductionDefinitions.Parse(schemas[section],r.Values)),schemas[section]);v["UrunAgacId"]=id;
                // Each route needs a production line (HatId above 0), and its line and
                // quality-criterion references are checked to exist.
                if(section==0){await Ref(t,"UretimHatTanimlari","Id",v.GetValueOrDefault("HatId"),ct);if(I(v,"HatId")<=0)throw new ArgumentException("Üretim hattı seçin.");await Ref(t,"UretimKaliteKontrolKriterleri","Id",v.GetValueOrDefault("KaliteKontrolKriterId"),ct);}
                else{var parent=I(v,"UrunAgacHatDetayId");if(!mapping.ContainsKey(parent))throw new ErpAccessDeniedException();v["UrunAgacHatDetayId"]=mapping[parent];
                    // A child's UrunAgacHatDetayId must name a route sent in this same save, by
                    // its real or temporary id, and is rewritten to the stored id. A material is
                    // checked against the tree's lines only when new or changed, so existing rows
                    // keep validating.
                    if(section==1){var mid=I(v,"MalzemeId");if(previous==null||I(previous,"MalzemeId")!=mid){if(!root.Lines.Any(l=>I(l,"MalzemeId")==mid))throw new ArgumentException("Rota malzemesini ürün ağacı kalemlerinden seçin.");}var mat=await Material(mid,t,ct);
                        // GCKod must be -1 or 1. The unit is resolved against the material, with
                        // sequence defaulting to 1. AnaMiktar is the base quantity: Miktar 5 with
                        // factor 12 stores 60.
                        var kind=I(v,"GCKod");if(kind is not(-1 or 1))throw new ArgumentException("Rota giriş/çıkış türünü seçin.");var materialUnit=InvoiceUnits.Resolve(mat,new(0,mid,S(v,"Brm"),N(v,"Miktar"),0,0,[],"",I(v,"BrmSira")==0?1:I(v,"BrmSira"),v.GetValueOrDefault("BrmCarpan")==null?null:N(v,"BrmCarpan")));v["Brm"]=materialUnit.Name;v["BrmSira"]=materialUnit.Sequence;v["BrmCarpan"]=materialUnit.Factor;v["AnaMiktar"]=N(v,"Miktar")*materialUnit.Factor;await Ref(t,"MalzemeAmbarlari","ID",v.GetValueOrDefault("AmbarId"),ct);}
                    else{await Ref(t,"UretimOperasyonlari","Id",v.GetValueOrDefault("OperasyonId"),ct);if(I(v,"OperasyonId")<=0)throw new ArgumentException("Operasyon seçin.");if(previous==null||I(previous,"OperasyonId")!=I(v,"OperasyonId")){if(!root.Operations.Any(o=>I(o,"OperasyonId")==I(v,"OperasyonId")))throw new ArgumentException("Rota operasyonunu ürün ağacı operasyonlarından seçin.");}await Ref(t,"Makineler","Id",v.GetValueOrDefault("OzelMakineId"),ct);v["OzelMakine"]=I(v,"OzelMakineId")>0;}
                }
                // Updates stamp editor fields and inserts stamp creator fields, so the two sets
                // never overwrite each other.
                v[r.Id>0?"DuzenleyenKullanici":"EkleyenKullanici"]=context.Name+" · Web App";v[r.Id>0?"DuzenlemeTarihi":"EklemeTarihi"]=DateTime.Now;
                // Negative temporary ids are passed as 0, giving an insert. A new route with Id 0
                // has no key children could reference, so it is rejected and the transaction rolls
                // back.
                var row=await Write(t,tables[section],r.Id>0?r.Id:0,v,ct);kept.Add(row);if(section==0){if(r.Id==0)throw new ArgumentException("Yeni rota için geçici satır kimliği gerekli.");mapping[r.Id]=row;}
            }
            // Any row missing from the input is deleted only with ConfirmDelete, and each deletion
            // is business-logged. Route deletions are deferred until every section is done.
            foreach(var removed in old.Where(r=>!kept.Contains(I(r,"Id")))){var previous=removed;if(!input.ConfirmDelete)throw new CardRuleException("Rota ve bağlı satırlarının silinmesini onaylayın.");await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,3,1,id,"Ürün Ağacı Rota Kalemi Sil",false,ct,true,null,ErpBusinessLog.Card(root.Header.GetValueOrDefault("No"),root.Header.GetValueOrDefault("Adi"),ErpBusinessLog.Fields(("Rota Kalemi",I(previous,"Id")))));if(section==0)deletedRoutes.Add(I(previous,"Id"));
                else await Execute(t,$"DELETE dbo.[{tables[section]}] WHERE Id=@row AND UrunAgacId=@id",ct,("@row",I(previous,"Id")),("@id",id));}
        }
        // Routes go last so their material and operation rows are already gone when the parent is
        // removed.
        foreach(var routeId in deletedRoutes)await Execute(t,"DELETE dbo.UrunAgacUretimHatti WHERE Id=@row AND UrunAgacId=@id",ct,("@row",routeId),("@id",id));
        // The tree header gets a modifier stamp even if only child rows changed.
        await Write(t,"UrunAgaclari",id,new(){["Degistiren"]=context.Login,["DegistirenAdiSoyadi"]=context.Name+" · Web App",["DegistirmeTarihi"]=DateTime.Now},ct);
        await Audit(t,id,root.Header,"Üretim Rotası",ct);
        // Any exception above rolls back, using CancellationToken.None so a cancelled request
        // still rolls back.
        await t.CommitAsync(ct);return new{saved=true};
        }catch{await t.RollbackAsync(CancellationToken.None);throw;}
    }

    internal async Task<object> Variants(int material,string search,CancellationToken ct){
        // Material throws unless the material is accessible, before any variant query runs.
        await Material(material,null,ct);if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var fields=MaterialVariantRules.Fields;
        var columns=string.Join(',',fields.Select((f,i)=>$"d{i}.Aciklama [{MaterialVariantRules.Labels[i]}]"));
        var joins=string.Join(' ',fields.Select((f,i)=>$"LEFT JOIN dbo.VaryantDetaylari d{i} ON d{i}.Id=v.[{f}]"));
        // One LEFT JOIN per variant field turns detail ids into descriptions. An empty search
        // matches all rows; otherwise the text must occur in the barcode plus descriptions.
        var rows=await Rows(null,$"SELECT TOP(101) v.Id id,v.Barkod code,{columns} FROM dbo.MalzemeVaryantTablosu v {joins} WHERE v.MalzemeId=@m AND v.SirketKodu=@c AND (@s='' OR CHARINDEX(@s,CONCAT(v.Barkod,' ',{string.Join(",' ',",fields.Select((_,i)=>$"d{i}.Aciklama"))}))>0) ORDER BY v.Id",ct,("@m",material),("@c",context.Company),("@s",search));
        // 101 rows are fetched to detect a further page while returning at most 100.
        return new{items=rows.Take(100),hasMore=rows.Count>100};
    }
    /// <summary>
    /// A variant of 0 or less means none. Otherwise it must be exactly one row of this material and
    /// company.
    /// </summary>
    private async Task ValidateVariant(int material,int variant,SqlTransaction? t,CancellationToken ct){if(variant<=0)return;var rows=await Rows(t,"SELECT Id FROM dbo.MalzemeVaryantTablosu WITH(HOLDLOCK) WHERE Id=@v AND MalzemeId=@m AND SirketKodu=@c",ct,("@v",variant),("@m",material),("@c",context.Company));if(rows.Count!=1)throw new ErpAccessDeniedException();}
    /// <summary>
    /// The header's own material is appended as a line with Id 0. Only materials whose Turu is 2 or
    /// 3 are kept. A component takes the first active tree of its material, by Oncelik then Id.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> WorkRows(int id,ProductTreeSnapshot s,SqlTransaction? t,CancellationToken ct){var result=new List<Dictionary<string,object?>>();var quantity=N(s.Header,"Miktar");foreach(var line in s.Lines.Append(new(){["Id"]=0,["MalzemeId"]=I(s.Header,"AnaMalzemeId"),["BrutMiktar"]=quantity,["Brm"]=S(s.Header,"Birim"),["BrmSira"]=I(s.Header,"BirimSira"),["BrmCarpan"]=N(s.Header,"BirimCarpan")})){var m=await Material(I(line,"MalzemeId"),t,ct);if(I(m,"Turu") is not(2 or 3))continue;var route=I(line,"Id")==0?s.Header
            :(await Rows(t,"SELECT TOP(1) * FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@c AND AnaMalzemeId=@m AND Aktif=1 ORDER BY Oncelik,Id",ct,("@c",context.Company),("@m",I(line,"MalzemeId")))).SingleOrDefault();
            // A matching tree outside the caller's access aborts the whole list rather than being
            // skipped.
            if(route!=null&&!Allowed(route))throw new ErpAccessDeniedException();
            // Component quantities scale by the header quantity: BrutMiktar 2 with header Miktar
            // 10 gives 20. The header row keeps its own quantity.
            result.Add(new(){["id"]=I(line,"Id"),["treeId"]=route==null?0:I(route,"Id"),["treeName"]=route!=null?route.GetValueOrDefault("Adi"):null,["materialId"]=I(line,"MalzemeId"),["code"]=S(m,"Kodu"),["name"]=S(m,"Adi"),["quantity"]=I(line,"Id")==0?N(line,"BrutMiktar"):N(line,"BrutMiktar")*quantity,["unit"]=S(line,"Brm"),["sequence"]=I(line,"BrmSira"),["factor"]=N(line,"BrmCarpan"),["selected"]=false});
        }return result;}
    internal async Task<object> WorkOptions(int id,CancellationToken ct){
        var s=await Raw(id,null,ct);var items=await WorkRows(id,s,null,ct);
        // At most 10 non-defective warehouses become stock columns, with a null RehberSira sorted
        // last.
        var warehouses=await Rows(null,"SELECT TOP(10) ID,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c AND ISNULL(BozukUrunAmbari,0)=0 ORDER BY ISNULL(RehberSira,2147483647),ID",ct,("@c",context.Company));
        // MovementScope gets the command before its text is set and returns a filter appended to
        // the WHERE. Quantities are summed signed by GirisCikisKodu per warehouse code.
        foreach(var row in items){using var x=new SqlCommand("",connection);x.CommandTimeout=timeout;var scope=MaterialService.MovementScope(x,context.Access);x.CommandText="SELECT h.AmbarKodu,SUM(ISNULL(h.AnaMiktari,0)*ISNULL(h.GirisCikisKodu,0)) quantity FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND "+scope+" GROUP BY h.AmbarKodu";x.Parameters.AddWithValue("@c",context.Company);x.Parameters.AddWithValue("@m",I(row,"materialId"));var balances=await MaterialService.Read(x,ct);
            // stockN follows warehouse order. stock totals every warehouse found, including any
            // beyond the ten shown.
            for(int i=0;i<warehouses.Count;i++)row["stock"+i]=balances.Where(r=>S(r,"AmbarKodu")==S(warehouses[i],"AmbarKodu")).Sum(r=>N(r,"quantity"));row["stock"]=balances.Sum(r=>N(r,"quantity"));}
        return new{scope=context.Scope,version=SectoralDefinitionStore.Version(s),items,columns=warehouses.Select((r,i)=>new{key="stock"+i,label=S(r,"Adi")+" Stok"}),grades=await Rows(null,"SELECT Id id,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company))};
    }
}
