/*
 * Saves the lines and operations of one product tree inside a caller's SQL transaction, and treats
 * the submitted arrays as the full new state. Each method first checks the input and matches rows
 * that have an id to the stored rows. It then writes rows in order of hierarchy depth, so that a
 * parent's database id is known before its children are written. Stored rows that were not
 * resubmitted are deleted afterwards.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    async Task SaveLines(SqlTransaction t, int id, RecipeRowWrite[]? input, Dictionary<string,object?>[] old, CancellationToken ct, Dictionary<string,object?>[]? copyLines = null, bool confirmLinkedDelete = false, bool allowDuplicateLines = false, bool existingTree = false, string mode = "standard")
    {
        if(input==null)return;
        // Rows with Id 0 are new, so only nonzero ids must be unique. Any null row or null Values
        // rejects the whole batch.
        if(input.Length>10000 || input.Any(r=>r==null || r.Values==null) || input.GroupBy(r=>r.Id).Any(g=>g.Key!=0 && g.Count()>1))throw new ArgumentException("Ağaç kalemlerini kontrol edin.");
        // Each new row gets a negative id, int.MinValue plus its index, which cannot clash with a
        // stored id. Row 3 gets int.MinValue+3, and children can refer to that id as their parent.
        var source=input.Select((r,i)=>{var originalId=r.Id==0?int.MinValue+i:r.Id;Dictionary<string,object?>? o;
            // A positive id that is not among this tree's stored lines is treated as access
            // denied, not as a new row. The same holds for a CopyLineId that is not among
            // copyLines.
            if(r.Id>0)o=old.SingleOrDefault(o=>I(o,"Id")==r.Id)??throw new ErpAccessDeniedException();
            else if(r.CopyLineId>0)o=copyLines?.SingleOrDefault(o=>I(o,"Id")==r.CopyLineId)??throw new ErpAccessDeniedException();
            else o=null;return (id:originalId,old:o,next:(Dictionary<string,object?>)ProductionDefinitions.Parse(ProductTrees.Lines,r.Values));}).ToArray();
        var rows=source.Select(r=>(r.id,r.old,r.next,merged:Merge(r.old,r.next))).ToArray();
        var depths=ProductTrees.HierarchyDepths(rows.Select(r=>(r.id,I(r.merged,"UstAgacDetayId"))));
        foreach(var r in rows.Where(r=>r.old==null))
        {
            // Only new rows are checked, against every other row with the same material under the
            // same parent. A duplicate service at the top level is always rejected with 400. Other
            // duplicates get 409 unless the caller has confirmed them.
            if(rows.Any(other=>other.id!=r.id && I(other.merged,"MalzemeId")==I(r.merged,"MalzemeId") && I(other.merged,"UstAgacDetayId")==I(r.merged,"UstAgacDetayId")))
            {
                if(r.merged.GetValueOrDefault("HizmetKalemi") is bool service && service && I(r.merged,"UstAgacDetayId")==0)throw new CardRuleException("Aynı seviyede bu hizmet zaten eklenmiş.",400);
                if(!allowDuplicateLines)throw new CardRuleException("Malzeme aynı konumda zaten var. Yinelenen kalemi eklemeyi onaylayın.",409);
            }
        }
        var ids=new Dictionary<int,int>();
        // Rows are processed in ascending depth, so ids[parent] below already holds the parent's
        // written id when a child needs it.
        foreach(var r in rows.OrderBy(r=>depths[r.id]))
        {
            Dictionary<string,object?> v=Fields(r.merged,ProductTrees.Lines);
            int mid=I(v,"MalzemeId");Dictionary<string,object?> m=await Material(mid,t,ct);
            string scope=v.GetValueOrDefault("HizmetKalemi") is bool isService && isService ? "services" : mode=="route" ? "route-materials" : "materials";
            // The material type is checked only when the line is new, its material changed, or its
            // service flag flipped. Existing lines with a type that is no longer allowed can still
            // be saved unchanged.
            if((r.old==null || I(r.old,"MalzemeId")!=mid || (r.old.GetValueOrDefault("HizmetKalemi") is bool oldService && oldService)!=(v.GetValueOrDefault("HizmetKalemi") is bool newService && newService)) && !ProductTrees.AllowsMaterial(scope,I(m,"Turu")))throw new ArgumentException("Kalem malzeme/hizmet türünü kontrol edin.");
            // An inactive material may be added only to an existing tree, and only in route mode
            // or as a service line.
            if(r.old==null && m.GetValueOrDefault("Aktif") is not true && !(existingTree && (mode=="route" || v.GetValueOrDefault("HizmetKalemi") is true)))throw new ArgumentException("Pasif malzeme yeni kaleme eklenemez.");
            // BrmSira 0 is treated as sequence 1, and a missing BrmCarpan is passed as null rather
            // than 0.
            int brmSira=I(v,"BrmSira");Allevik.Platform.Application.InvoiceUnit brm=Allevik.Platform.Application.InvoiceUnits.Resolve(m,new(0,mid,S(v,"Brm"),N(v,"BrutMiktar"),0,0,[],"",brmSira==0?1:brmSira,v.GetValueOrDefault("BrmCarpan")==null?null:N(v,"BrmCarpan")));
            v["Brm"]=brm.Name;v["BrmSira"]=brm.Sequence;v["BrmCarpan"]=brm.Factor;v["FireMiktar"]=ProductTrees.Waste(N(v,"BrutMiktar"),N(v,"NetMiktar"));
            v["HizmetTutar"]=N(v,"BrutMiktar")*N(v,"HizmetFiyat");
            if(!context.CanPrices && r.next.ContainsKey("HizmetFiyat"))throw new ErpAccessDeniedException();
            // Without price rights, an existing line keeps its stored price, and the amount is
            // recomputed from the new gross quantity. Gross 5 at a stored price of 2 gives 10.
            if(!context.CanPrices && r.old!=null){v["HizmetFiyat"]=r.old.GetValueOrDefault("HizmetFiyat");v["HizmetTutar"]=N(v,"BrutMiktar")*N(r.old,"HizmetFiyat");}
            // GCKod must be -1, 0 or 1 unless it equals the stored value, so older out-of-range
            // codes survive an edit.
            if(I(v,"GCKod")!=-1 && I(v,"GCKod")!=0 && I(v,"GCKod")!=1 && (r.old==null || I(v,"GCKod")!=I(r.old,"GCKod")))throw new ArgumentException("Girdi/çıktı türü geçersiz.");
            // An out-of-range supply code is allowed only if it is unchanged, and its stored text
            // is kept. Otherwise the text is taken from the Supply table.
            int supply=I(v,"KarsilamaSekli");if(supply<0 || supply>=ProductTrees.Supply.Length){if(r.old==null || I(r.old,"KarsilamaSekli")!=supply)throw new ArgumentException("Karşılama şekli geçersiz.");v["KarsilamaSekliYazi"]=r.old.GetValueOrDefault("KarsilamaSekliYazi");}else v["KarsilamaSekliYazi"]=ProductTrees.Supply[supply];
            await Ref(t,"MalzemeAmbarlari","AmbarKodu",v.GetValueOrDefault("AmbarKodu"),ct);
            await Ref(t,"IsIstasyonlari","Id",v.GetValueOrDefault("IsIstasyonId"),ct);await Ref(t,"UretimKaliteKontrolKriterleri","Id",v.GetValueOrDefault("KaliteKontrolId"),ct);
            await ValidateVariant(mid,I(v,"VaryantMalzemeTabloId"),t,ct);
            // The consumption operation must belong to this tree. HOLDLOCK keeps the matched
            // operation row locked until the transaction ends.
            if(I(v,"TuketimOperasyonId")>0 && (await Rows(t,"SELECT Id FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@id AND OperasyonId=@op",ct,("@id",id),("@op",I(v,"TuketimOperasyonId")))).Count==0)throw new ArgumentException("Tüketim operasyonu bu ağaca ait değil.");
            // The parent id is changed from its submitted id to its written id, and the parent's
            // material is copied into the child. An id of 0 is passed to Write for new and copied
            // lines.
            int parent=I(v,"UstAgacDetayId");v["UstAgacDetayId"]=parent==0?0:ids[parent];v["UstMalzemeId"]=parent==0?0:I(rows.Single(p=>p.id==parent).merged,"MalzemeId");v["AgacId"]=id;ids[r.id]=await Write(t,"UrunAgaciDetaylari",r.id>0?r.id:0,v,ct);
        }
        // Stored lines whose ids were not written in this save are removed. Their linked
        // operations go first, then a log entry is written, then the line is deleted.
        foreach(var r in old.Where(o=>!ids.ContainsKey(I(o,"Id"))))
        {
            var v=r;var operationRows=await Rows(t,"SELECT Id FROM dbo.UrunAgacOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE [Agacıd]=@a AND AgacDetayId=@id",ct,("@a",id),("@id",I(v,"Id")));
            await RemoveOperations(t,id,operationRows.Select(r=>I(r,"Id")).ToArray(),confirmLinkedDelete,ct);
            var m=await Material(I(v,"MalzemeId"),t,ct);await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,3,1,id,"Ürün Ağacı Kalemi Sil",false,ct,details:ErpBusinessLog.Card(m.GetValueOrDefault("Kodu"),m.GetValueOrDefault("Adi"),v.GetValueOrDefault("Aciklama")));
            await Execute(t,"DELETE dbo.UrunAgaciDetaylari WHERE Id=@id AND AgacId=@a",ct,("@id",I(v,"Id")),("@a",id));
        }
    }
    async Task SaveOperations(SqlTransaction t, int id, RecipeRowWrite[]? input, Dictionary<string,object?>[] old, CancellationToken ct, bool confirmLinkedDelete = false)
    {
        if(input==null)return;
        if(input.Length>10000 || input.Any(r=>r==null || r.Values==null) || input.GroupBy(r=>r.Id).Any(g=>g.Key!=0 && g.Count()>1))throw new ArgumentException("Operasyonları kontrol edin.");
        // As with lines, a positive id that is not stored for this tree counts as access denied.
        // New operations get negative placeholder ids.
        var source=input.Select((r,i)=>{var originalId=r.Id==0?int.MinValue+i:r.Id;var prior=r.Id>0?old.SingleOrDefault(o=>I(o,"Id")==r.Id)??throw new ErpAccessDeniedException():null;
            return (id:originalId,next:Merge(prior,(Dictionary<string,object?>)ProductionDefinitions.Parse(ProductTrees.Operations,r.Values)));}).ToArray();
        var depths=ProductTrees.HierarchyDepths(source.Select(r=>(r.id,I(r.next,"UstId"))));var ids=new Dictionary<int,int>();
        foreach(var r in source.OrderBy(r=>depths[r.id]))
        {
            var v=Fields(r.next,ProductTrees.Operations);
            await Ref(t,"UretimOperasyonlari","Id",v.GetValueOrDefault("OperasyonId"),ct);
            await Ref(t,"Makineler","Id",v.GetValueOrDefault("OzelMakineId"),ct);
            await Ref(t,"IsIstasyonlari","Id",v.GetValueOrDefault("IsIstasyonId"),ct);
            // A line reference must point to exactly one line of this tree.
            if(I(v,"AgacDetayId")>0 && (await Rows(t,"SELECT Id FROM dbo.UrunAgaciDetaylari WHERE Id=@d AND AgacId=@a",ct,("@d",I(v,"AgacDetayId")),("@a",id))).Count!=1)throw new ErpAccessDeniedException();
            // Edits set the editor name and date, and inserts set the creator name and date. UstId
            // is changed to the parent's written id, which exists because of the depth ordering.
            v["Agacıd"]=id;v[r.id>0?"DuzenleyenKullanici":"EkleyenKullanici"]=context.Name+" · Web App";v[r.id>0?"DuzenlemeTarihi":"EklemeTarihi"]=DateTime.Now;v["UstId"]=I(v,"UstId")==0?0:ids[I(v,"UstId")];ids[r.id]=await Write(t,"UrunAgacOperasyonlari",r.id>0?r.id:0,v,ct);
        }
        // Operations that were not resubmitted go through RemoveOperations, which receives the
        // same confirmLinkedDelete flag.
        await RemoveOperations(t,id,old.Where(o=>!ids.ContainsKey(I(o,"Id"))).Select(r=>I(r,"Id")).ToArray(),confirmLinkedDelete,ct);
    }
    /// <summary>
    /// Creates an attachment helper for operation files on this store's connection, inside the
    /// given transaction when one is passed.
    /// </summary>
    ErpCardAttachments OperationFiles(SqlTransaction? t = null)=>new(connection,t,timeout,OperationFilesSchema);
}
