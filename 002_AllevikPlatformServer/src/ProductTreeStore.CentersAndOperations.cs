/*
 * Builds the production vouchers for a manufacturing run and serves or edits a product tree's
 * related data: cost history, production routes, line and operation hierarchies, cost-center
 * links, pasted operations and cascading operation removal. Reads go through Raw, Rows and
 * Material. Each editing method runs in a Serializable transaction and re-reads rows under
 * HOLDLOCK or UPDLOCK. SaveCenters and PasteOperations compare a Version hash against the token
 * the client received, rejecting stale edits with a 409 CardRuleException. Any failure rolls the
 * transaction back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

sealed partial class ProductTreeStore
{
    /// <summary>
    /// Creates one MalzemeFisleri header per voucher type: 25 and 26 always, and 27 only when some
    /// non-expense line has Waste above zero. Type 26 is dated BitisTarihi unless atVoucherDate is
    /// set, and its No omits the " Parti : " suffix. The totals dictionary is handed to the posting
    /// object, and whatever amounts it holds after all lines are added are written back as each
    /// header's Tutar in the last loop.
    /// </summary>
    async Task ProductionVouchers(SqlTransaction t, int production, Dictionary<string,object?> h, Dictionary<string,object?> warehouse, List<(TreeProductionLine Line,Dictionary<string,object?> Material,InvoiceUnit Unit,Dictionary<string,object?> Conversion,decimal Factor)> lines, bool atVoucherDate, CancellationToken ct)
    {
        Dictionary<int,int> headers=new();
        foreach(int type in lines.Any(r=>!r.Line.Expense&&r.Line.Waste>0m)?new[]{25,26,27}:new[]{25,26}) { object? date=type==26&&!atVoucherDate?h["BitisTarihi"]:h["Tarih"]; headers[type]=await ProductionWrite(t,"MalzemeFisleri","Id",0,new(){["No"]="Uretim"+S(h,"No")+(type==26?"":" Parti : "+S(h,"PartiNo")),["SirketKodu"]=context.Company,["BolumKodu"]=S(h,"BolumKodu"),["AmbarId"]=I(warehouse,"ID"),["Tarih"]=date,["Turu"]=type,["Durumu"]=0,["UretimId"]=production,["UrunAgaciIsEmriId"]=I(h,"IsEmriId"),["Aciklama"]=S(h,"No")+" Nolu Üretimden Oluşan "+(type==26?"Üretimden Giriş Fişi":type==25?"Sarf Fişi":"Fireler"),["EkleyenKullaniciId"]=context.UserId,["EkleyenKullaniciAdiSoyadi"]=context.Name+" · Web App",["EklemeZamani"]=DateTime.Now},ct); }
        Dictionary<int,decimal> totals=new(){{25,0m},{26,N(h,"ToplamTutar")},{27,0m}};
        // Every line is posted under its type's voucher with the entered quantity in Miktar and
        // the base quantity in AnaMiktari.
        var posting=new ProductionPosting{totals=totals,headers=headers,store=this,h=h,atVoucherDate=atVoucherDate,t=t,ct=ct};
        Task line(int type,int id,decimal q,InvoiceUnit u,decimal c,Dictionary<string,object?> w)=>posting.AddLine(type,id,q,u,c,w);
        // Expense lines are skipped. Each other line posts its Quantity under 25 and, if it has
        // waste, its Waste under 27, with a conversion factor of r.Factor times the unit's own
        // factor.
        foreach(var r in lines.Where(r=>!r.Line.Expense)) { await line(25,r.Line.MaterialId,r.Line.Quantity,r.Unit,r.Factor*r.Unit.Factor,r.Conversion); if(r.Line.Waste>0m) await line(27,r.Line.MaterialId,r.Line.Waste,r.Unit,r.Factor*r.Unit.Factor,r.Conversion); }
        // The produced item goes under 26 priced per unit as ToplamTutar/Miktar, so 1200 over 40
        // gives 30. A zero Miktar makes the decimal division throw.
        await line(26,I(h,"MalzemeId"),N(h,"Miktar"),new(I(h,"BrmSira"),S(h,"Brm"),N(h,"BrmCarpani")),N(h,"ToplamTutar")/N(h,"Miktar"),warehouse);
        foreach(var (type,id) in headers) await ProductionWrite(t,"MalzemeFisleri","Id",id,new(){["Tutar"]=totals[type]},ct);
    }

    /// <summary>
    /// The tree is loaded through Raw before kind is checked. Cost history needs CanPrices, route
    /// rows join line definitions belonging to the company or to no company, and any kind other
    /// than history, route, tree or operations throws ArgumentException.
    /// </summary>
    internal async Task<object> Related(int id,string kind,CancellationToken ct)
    {
        var s=await Raw(id,null,ct);
        if(kind=="history") { if(!context.CanPrices) throw new ErpAccessDeniedException(); return new {rows=await Rows(null,"SELECT * FROM dbo.UrunAgaciMaliyetGecmisi WHERE UrunAgaciId=@id ORDER BY GuncelBrmMaliyetZamani DESC,Id DESC",ct,("@id",id))}; }
        if(kind=="route") return new {rows=await Rows(null,"SELECT r.*,h.Kod,h.Adi FROM dbo.UrunAgacUretimHatti r LEFT JOIN dbo.UretimHatTanimlari h ON h.Id=r.HatId AND (h.SirketKodu=@c OR h.SirketKodu IS NULL) WHERE r.UrunAgacId=@id ORDER BY r.Sira,r.Id",ct,("@id",id),("@c",context.Company))}; if(kind is not ("tree" or "operations")) throw new ArgumentException("Ağaç görünümü geçersiz.");
        // Walks lines or operations depth-first from the roots, whose UstId is zero or less, each
        // child matched by its UstId text against the parent's Id. The seen set skips a row met
        // twice, which stops cycles, and rows whose parent is never reached are left out. Each
        // output row is a copy carrying TreeLevel and PathIds, so root 5 with child 9 yields "5"
        // then "5,9".
        var rows=new List<Dictionary<string,object?>>(); async Task add(ProductTreeSnapshot tree,int level,HashSet<int> seen,string path,string parent) { IEnumerable<Dictionary<string,object?>> list=kind=="operations"?tree.Operations:tree.Lines; foreach(var r in list.Where(x=>(I(x,"UstId")>0?I(x,"UstId").ToString():"")==parent).ToList()) { int d=I(r,"Id"); if(!seen.Add(d)) continue; string np=(level>0?path+",":"")+d; rows.Add(new(r){["TreeLevel"]=level,["PathIds"]=np}); await add(tree,level+1,seen,np,d.ToString()); } } await add(s,0,new(),"","");
        var m=await Material(I(s.Header,"AnaMalzemeId"),null,ct);
        return new {rows,header=new {start=s.Header.GetValueOrDefault("Tarih"),product=s.Header.GetValueOrDefault("Adi"),order=s.Header.GetValueOrDefault("No"),type=s.Header.GetValueOrDefault("AgacTipi"),text=s.Header.GetValueOrDefault("Aciklama"),code=m.GetValueOrDefault("Kodu"),name=m.GetValueOrDefault("Adi")}};
    }

    /// <summary>
    /// Needs CanPrices. Every company cost center is listed, marked selected if any link points to
    /// it, with rate the sum of those links' Oran. The token hashes the tree and its links for
    /// SaveCenters to check.
    /// </summary>
    internal async Task<object> Centers(int id,CancellationToken ct)
    { if(!context.CanPrices) throw new ErpAccessDeniedException(); var s=await Raw(id,null,ct); var links=await Rows(null,"SELECT * FROM dbo.UretimAgaciMasrafMerkeziBaglanti WHERE AgacId=@id ORDER BY Id",ct,("@id",id)); var all=await Rows(null,"SELECT Id,Kodu,Adi FROM dbo.MasrafMerkezleri WHERE SirketKodu=@c ORDER BY Kodu",ct,("@c",context.Company));
        return new {scope=context.Scope,token=SectoralDefinitionStore.Version(new{s,links}),rows=all.Select(c=>new{id=I(c,"Id"),code=S(c,"Kodu"),name=S(c,"Adi"),selected=links.Any(r=>I(r,"MasrafMerkeziId")==I(c,"Id")),rate=links.Where(r=>I(r,"MasrafMerkeziId")==I(c,"Id")).Sum(r=>N(r,"Oran"))})}; }
    /// <summary>
    /// Input is refused unless the scope matches, CanPrices holds and Selected is non-null, at most
    /// 10000 long, all positive and free of duplicates. Links are read under UPDLOCK and HOLDLOCK
    /// before the version check, and both selected ids and existing link targets must belong to the
    /// company. Unselected links are deleted and new ones inserted at Oran 100, and existing links
    /// keep their rate. The tree's modifier fields and the audit entry are then written before
    /// commit.
    /// </summary>
    internal async Task<object> SaveCenters(int id,RecipeCostCenters input,CancellationToken ct)
    { if(input.Scope!=context.Scope||!context.CanPrices||input.Selected==null||input.Selected.Length>10000||input.Selected.Any(v=>v<=0)||input.Selected.Distinct().Count()!=input.Selected.Length) throw new ErpAccessDeniedException(); await using var tr=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct); var t=(SqlTransaction)tr; try { var s=await Raw(id,t,ct);var links=await Rows(t,"SELECT * FROM dbo.UretimAgaciMasrafMerkeziBaglanti WITH(UPDLOCK,HOLDLOCK) WHERE AgacId=@id ORDER BY Id",ct,("@id",id)); if(SectoralDefinitionStore.Version(new{s,links})!=input.Version) throw new CardRuleException("Ürün ağacı veya masraf bağlantıları değişti. Yeniden açın.",409); var all=await Rows(t,"SELECT Id FROM dbo.MasrafMerkezleri WITH(HOLDLOCK) WHERE SirketKodu=@c",ct,("@c",context.Company));var allowed=all.Select(r=>I(r,"Id")).ToHashSet(); if(input.Selected.Any(v=>!allowed.Contains(v))||links.Any(r=>!allowed.Contains(I(r,"MasrafMerkeziId")))) throw new ErpAccessDeniedException(); foreach(var p in links.Where(r=>!input.Selected.Contains(I(r,"MasrafMerkeziId")))) await Execute(t,"DELETE dbo.UretimAgaciMasrafMerkeziBaglanti WHERE Id=@id AND AgacId=@tree",ct,("@id",I(p,"Id")),("@tree",id)); foreach(int add in input.Selected.Where(v=>!links.Any(r=>I(r,"MasrafMerkeziId")==v))) await Write(t,"UretimAgaciMasrafMerkeziBaglanti",0,new(){["AgacId"]=id,["MasrafMerkeziId"]=add,["Oran"]=100m},ct); await Write(t,"UrunAgaclari",id,new(){["Degistiren"]=context.Login,["DegistirenAdiSoyadi"]=context.Name+" · Web App",["DegistirmeTarihi"]=DateTime.Now},ct); await Audit(t,id,s.Header,"Masraf Merkezi Bağlantıları",ct); await t.CommitAsync(ct); return new{ok=true}; }catch{await t.RollbackAsync();throw;} }

    /// <summary>
    /// Both source and target versions must match the client's tokens. Every source operation is
    /// appended to the target, leaving the target's own operations in place. AgacDetayId, UstId and
    /// UstMalzemeId are zeroed, so pasted operations arrive as roots tied to no line.
    /// </summary>
    internal async Task<object> PasteOperations(int id,TreeOperationsPaste input,CancellationToken ct)
    { await using var tr=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct); var t=(SqlTransaction)tr; try{ var source=await Raw(input.SourceId,t,ct);var target=await Raw(id,t,ct); if(SectoralDefinitionStore.Version(source)!=input.SourceVersion||SectoralDefinitionStore.Version(target)!=input.Version) throw new CardRuleException("Kaynak veya hedef ürün ağacı değişti. Yeniden seçin.",409); foreach(var rowValue in source.Operations){var row=Fields(rowValue,ProductTrees.Operations);row["Agacıd"]=id;row["EkleyenKullanici"]=context.Name+" · Web App";row["EklemeTarihi"]=DateTime.Now;row["AgacDetayId"]=0;row["UstId"]=0;row["UstMalzemeId"]=0;await Write(t,"UrunAgacOperasyonlari",0,row,ct);} await Audit(t,id,target.Header,"Operasyon Yapıştır",ct);await t.CommitAsync(ct); return new{ok=true}; }catch{await t.RollbackAsync();throw;} }

    /// <summary>
    /// An empty selection returns before the confirmation check, and otherwise confirm must be set
    /// or a 409 is raised. The do-loop adds descendants until a pass adds nothing: selecting 3,
    /// with 7 under 3 and 8 under 7, also removes 7 and 8. Any id outside this tree is refused, and
    /// Single throws if the header is not the company's. Each removed row is logged before its
    /// images, documents and row are deleted. Last, for each removed OperasyonId,
    /// TuketimOperasyonId is cleared on detail lines only when no remaining operation in the tree
    /// still uses it.
    /// </summary>
    async Task RemoveOperations(SqlTransaction t,int tree,int[] selected,bool confirm,CancellationToken ct)
    { if(selected.Length==0)return; if(!confirm) throw new CardRuleException("Bağlı operasyonlar ve teknik dosyaları da silinecek. Silmeyi onaylayın.",409); var all=await Rows(t,"SELECT * FROM dbo.UrunAgacOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE [Agacıd]=@id",ct,("@id",tree));var ids=selected.ToHashSet();bool a;do{a=false;foreach(var r in all) if(ids.Contains(I(r,"UstId"))&&ids.Add(I(r,"Id")))a=true;}while(a); if(ids.Any(id=>!all.Any(r=>I(r,"Id")==id))) throw new ErpAccessDeniedException(); var h=(await Rows(t,"SELECT No,Adi FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",tree),("@c",context.Company))).Single(); foreach(var id in ids) { var row=all.Single(r=>I(r,"Id")==id);var op=(await Rows(t,"SELECT No,Adi FROM dbo.UretimOperasyonlari WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",I(row,"OperasyonId")),("@c",context.Company))).SingleOrDefault();await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,3,1,tree,"Ürün Ağacı Operasyonu Sil",false,ct,true,null,ErpBusinessLog.Card(h.GetValueOrDefault("No"),h.GetValueOrDefault("Adi"),ErpBusinessLog.Fields(("Operasyon Kodu",op?.GetValueOrDefault("No")),("Operasyon Adı",op?.GetValueOrDefault("Adi")),("Açıklama",row.GetValueOrDefault("Aciklama")))),null,null);await Execute(t,"DELETE dbo.UrunAgaciOperasyonResimleri WHERE UrunAgacOperasyonId=@id; DELETE dbo.UrunAgaciOperasyonDokumanBelge WHERE UrunAgacOperasyonId=@id; DELETE dbo.UrunAgacOperasyonlari WHERE Id=@id AND [Agacıd]=@tree",ct,("@id",id),("@tree",tree)); } foreach(int op in all.Where(r=>ids.Contains(I(r,"Id"))).Select(r=>I(r,"OperasyonId")).Where(v=>v>0).Distinct()) await Execute(t,"UPDATE dbo.UrunAgaciDetaylari SET TuketimOperasyonId=NULL WHERE AgacId=@tree AND TuketimOperasyonId=@op AND NOT EXISTS(SELECT 1 FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@tree AND OperasyonId=@op)",ct,("@tree",tree),("@op",op));}
    /// <summary>
    /// Each line dictionary is enriched in place with its material's code, name and invoice units.
    /// Routes, route materials and route operations are then read under HOLDLOCK, in the order
    /// given by each query.
    /// </summary>
    async Task<object> RouteSnapshot(int id,SqlTransaction? t,CancellationToken ct)
    { var tree=await Raw(id,t,ct); foreach(var line in tree.Lines){var m=await Material(I(line,"MalzemeId"),t,ct);line["MKodu"]=m.GetValueOrDefault("Kodu");line["MAdi"]=m.GetValueOrDefault("Adi");line["units"]=InvoiceUnits.Read(m);} List<Dictionary<string,object?>> routes=await Rows(t,"SELECT * FROM dbo.UrunAgacUretimHatti WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY Sira,Id",ct,("@id",id)),materials=await Rows(t,"SELECT * FROM dbo.UrunAgacUretimHattiMalzemeGc WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY Id",ct,("@id",id));
        // The result bundles the enriched tree with the route, route material and route operation
        // rows.
        foreach(int m in materials.Select(r=>I(r,"MalzemeId")).Where(v=>v>0).Distinct()) await Material(m,t,ct); return new{tree,routes,materials,operations=await Rows(t,"SELECT * FROM dbo.UrunAgacUretimHattiOperasyon WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY Id",ct,("@id",id))}; }
}
