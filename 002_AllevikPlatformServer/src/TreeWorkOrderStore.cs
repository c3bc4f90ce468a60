/*
 * Serves production work orders built from product trees over one shared SqlConnection, scoped to
 * the caller's company and access rules held in the ProductionDocumentContext. Most entry points
 * open a Serializable transaction and read rows through Reference, which throws
 * ErpAccessDeniedException for a row that is missing or out of scope. They then compare a version
 * token against the one the client saw, and write and audit inside the same transaction before
 * committing. Order analysis runs from open order lines to their active trees, then to the stock
 * figures per line. A confirmed selection then creates one work order per line. Work orders are
 * then listed, opened, edited, commanded, fed operation entries, completed and printed, each
 * through a Snapshot of the order and its dependent rows.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
/// <summary>
/// The primary constructor captures the connection, context and command timeout used by every query
/// here. Complete is the only method that runs inside a transaction it is given instead of one it
/// opens.
/// </summary>
internal sealed class TreeWorkOrderStore(SqlConnection connection, ProductionDocumentContext context, int timeout) {
    internal string ScopeValue => context.Scope;
    internal bool IsAdmin => context.Admin;
    /// <summary>
    /// True only when the policy value is a boxed bool true; a missing key or any other value type,
    /// such as the string "true", gives false.
    /// </summary>
    internal bool ColorRows => context.Policy.GetValueOrDefault("ProductionColorRows") is true;
    /// <summary>
    /// Each access builds a new ProductTreeStore on the same connection. Its context is rebuilt
    /// field by field from this one, with several boolean slots fixed to false, so the tree store
    /// does not share this store's context instance.
    /// </summary>
    private ProductTreeStore Trees => new(connection, new(context.Company, context.UserId, context.Login, context.Name, context.Scope, context.Access, context.Admin, false, context.CanPrices, false, context.Policy, false), timeout);
    private async Task<(Dictionary<string,object?>,Dictionary<string,object?>)> OrderDetail(int id,SqlTransaction t,CancellationToken ct){var d=await Reference("SiparisDetaylari","ID",id,t,ct);var h=await Reference("Siparisler","SiparisId",I(d,"SiparisId"),t,ct);await Reference("Malzemeler","MalzemeId",I(d,"MalzemeId"),t,ct);if(I(h,"CariId")>0)await Reference("Cariler","CariId",I(h,"CariId"),t,ct);bool action=I(h,"Turu")==2&&I(h,"Durumu")==0&&h.GetValueOrDefault("Birlestirilmis") is not true;action=action&&I(h,"GerceklesmeDurumu")is 0 or 2;action=action&&(d.GetValueOrDefault("KalemSevkIptal") is not true)&&N(d,"Miktar")>N(d,"GerceklesenMiktar");if(!action)throw new CardRuleException("Sipariş kalemi iş emri analizi için uygun değil. Listeyi yenileyin.",409);return (d,h);}
    /// <summary>
    /// Picks the first active tree for the material, ordering by Oncelik with null read as 0 and
    /// then by Id, and returns 0 when none exists. HOLDLOCK keeps the range locked so a tree
    /// activated concurrently cannot change the choice before commit.
    /// </summary>
    private async Task<int> ActiveTree(int material,SqlTransaction t,CancellationToken ct)
        {var rows=await Rows(t,"SELECT TOP(1) Id FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@c AND AnaMalzemeId=@m AND Aktif=1 ORDER BY ISNULL(Oncelik,0),Id",ct,("@c",context.Company),("@m",material));var row=rows.SingleOrDefault();return row==null?0:I(row,"Id");}
    internal async Task<object> Analysis(CancellationToken ct)
    {await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var items=new List<Dictionary<string,object?>>();
        // The WHERE clause restates the rules of OrderDetail, so rows found here normally pass
        // them again. Ordering by order and then line keeps the list stable.
        foreach(var d in await Rows(t,"SELECT d.ID FROM dbo.SiparisDetaylari d JOIN dbo.Siparisler h ON h.SiparisId=d.SiparisId AND h.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@c AND h.Turu=2 AND h.Durumu=0 AND ISNULL(h.Birlestirilmis,0)=0 AND ISNULL(h.GerceklesmeDurumu,0) IN(0,2) AND d.Miktar>d.GerceklesenMiktar AND ISNULL(d.KalemSevkIptal,0)=0 ORDER BY h.SiparisId,d.ID",ct,("@c",context.Company)))
        {
            // Only access denial skips a line. A CardRuleException from OrderDetail is not caught
            // and ends the whole analysis.
            Dictionary<string,object?> detail,order;try{(detail,order)=await OrderDetail(I(d,"ID"),t,ct);}catch(ErpAccessDeniedException){continue;}
            // Lines whose material Turu is neither 2 nor 3 are left out of the analysis.
            var material=await Reference("Malzemeler","MalzemeId",I(detail,"MalzemeId"),t,ct);if(I(material,"Turu") is not (2 or 3))continue;
            // A line without an active tree still appears with UrunAgaciId 0 and a null tree name.
            // A line whose tree exists but is out of scope is dropped entirely.
            int tree=await ActiveTree(I(detail,"MalzemeId"),t,ct);Dictionary<string,object?>? treeRow=null;if(tree>0){try{treeRow=await Reference("UrunAgaclari","Id",tree,t,ct);}catch(ErpAccessDeniedException){continue;}}
            // Id carries the order id, so lines of one order share it and DetayId tells them
            // apart. Quantities are what remains: Miktar 10 with GerceklesenMiktar 4 gives 6, and
            // the main-unit amount is computed the same way.
            var row=new Dictionary<string,object?>{["Id"]=I(order,"SiparisId"),["DetayId"]=I(detail,"ID"),["Turu"]="Alınan Siparişler",["TurKodu"]=1,["CariId"]=I(order,"CariId"),["SiparisId"]=I(order,"SiparisId"),["Tarih"]=order.GetValueOrDefault("Tarih"),["No"]=S(order,"No"),["MKodu"]=S(material,"Kodu"),["MAdi"]=S(material,"Adi"),["Brm"]=S(detail,"Brm"),["Miktar"]=N(detail,"Miktar")-N(detail,"GerceklesenMiktar"),["AnaMiktar"]=N(detail,"AnaMiktari")-N(detail,"GerceklesenAnaMiktar"),["IstenilenTeslimTarihi"]=order.GetValueOrDefault("IstenilenTeslimTarihi"),["Aciklama"]=S(order,"Aciklama"),["BelgeNo"]=S(order,"BelgeNo"),["UrunAgaciId"]=tree,["UrunAgaciAdi"]=treeRow?.GetValueOrDefault("Adi"),["SevkDurumu"]=I(order,"GerceklesmeDurumu")==2?"Kısmen Sevk Edildi":"Bekliyor"};
            // Brut is added only for users allowed to see prices. The salesperson lookup has no
            // scope check and yields a null name when no row matches. EmirDurumu reads the
            // earliest work order for this order line and reports it as ordered only when its
            // AnaMiktari is above zero.
            if (context.CanPrices) row["Brut"] = order.GetValueOrDefault("Brut");if(I(order,"CariId")>0){var c=await Reference("Cariler","CariId",I(order,"CariId"),t,ct);row["CariKodu"]=S(c,"Kodu");row["CariAdi"]=S(c,"Adi");}var pl=(await Rows(t,"SELECT Adi FROM dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@c",ct,("@id",I(order,"PlasiyerId")),("@c",context.Company))).SingleOrDefault();row["PlasiyerAdi"]=pl?.GetValueOrDefault("Adi");var existing=(await Rows(t,"SELECT TOP(1) AnaMiktari FROM dbo.UrunAgacIsemirleri WHERE SirketKodu=@c AND SiparisId=@o AND SiparisDetayId=@d ORDER BY Id",ct,("@c",context.Company),("@o",I(order,"SiparisId")),("@d",I(detail,"ID")))).FirstOrDefault();row["EmirDurumu"]=existing!=null && N(existing,"AnaMiktari")>0?"Emir Verilmiş.":"Bekliyor";items.Add(row);
        }await t.CommitAsync(ct);return new{context.Scope,items};
    }
    /// <summary>
    /// Builds the analysis for one order line. It re-validates the line, loads its active tree, and
    /// turns each tree line plus the main product into a selectable item. It also gathers the work
    /// orders that already exist for the line; CreateFromAnalysis and AnalysisImage depend on this
    /// same read.
    /// </summary>
    private async Task<AnalysisSnapshot> AnalysisRead(int detail,SqlTransaction t,CancellationToken ct)
    {
        // A line with no active tree cannot be analysed, and this is reported as a 409 instead of
        // an empty list.
        var(d,h)=await OrderDetail(detail,t,ct);int id=await ActiveTree(I(d,"MalzemeId"),t,ct);if(id==0)throw new CardRuleException("Bu malzemenin aktif ürün ağacı yok.",409);
        // quantity is the remaining main-unit amount of the order line; it scales each tree line's
        // gross quantity below.
        var tree=await Trees.Raw(id,t,ct);decimal quantity=N(d,"AnaMiktari")-N(d,"GerceklesenAnaMiktar");var items=new List<Dictionary<string,object?>>();
        var main=new Dictionary<string,object?>{["Id"]=0,["MalzemeId"]=I(tree.Header,"AnaMalzemeId"),["BrutMiktar"]=N(tree.Header,"Miktar"),["Brm"]=S(tree.Header,"Birim"),["BrmSira"]=I(tree.Header,"BirimSira"),["BrmCarpan"]=N(tree.Header,"BirimCarpan")};
        // The main row is appended after the tree lines, so it is processed and listed last.
        foreach(var line in tree.Lines.Append(main))
        {
            // Lines whose material is out of scope throw and fail the whole analysis. Materials of
            // other types are silently left out.
            var m=await Reference("Malzemeler","MalzemeId",I(line,"MalzemeId"),t,ct);if(I(m,"Turu") is not (2 or 3))continue;
            // The main row reuses the tree already found. Each component looks up its own active
            // tree, and only components with one can become work orders.
            int linked=I(line,"Id")==0?id:await ActiveTree(I(line,"MalzemeId"),t,ct);Dictionary<string,object?>? linkedRow=linked>0?await Reference("UrunAgaclari","Id",linked,t,ct):null;
            // Quantities scale by the remaining amount: BrutMiktar 2.5 with 10 remaining gives 25.
            // A stored sequence of 0 becomes 1, and a factor of 0 or less becomes 1.
            items.Add(new Dictionary<string,object?>{["id"]=I(line,"Id"),["materialId"]=I(line,"MalzemeId"),["treeId"]=linked,["treeName"]=linkedRow?.GetValueOrDefault("Adi"),["mainTreeName"]=S(tree.Header,"Adi"),["materialType"]=I(m,"Turu"),["code"]=S(m,"Kodu"),["name"]=S(m,"Adi"),["quantity"]=N(line,"BrutMiktar")*quantity,["unit"]=S(line,"Brm"),["sequence"]=I(line,"BrmSira")==0?1:I(line,"BrmSira"),["factor"]=N(line,"BrmCarpan")>0?N(line,"BrmCarpan"):1m,["selected"]=false});
        }
        // Existing work orders for the line are locked and feed the version. Creating another work
        // order in between makes a later CreateFromAnalysis fail its version check.
        var existing=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleri WITH(HOLDLOCK) WHERE SirketKodu=@c AND SiparisDetayId=@d ORDER BY Id",ct,("@c",context.Company),("@d",detail));
        return new AnalysisSnapshot(d,h,tree,items,existing);
    }
    internal async Task<object> Analyze(int detail,CancellationToken ct)
    {
        // The warehouse list takes at most 10 warehouses, excluding defective-goods warehouses, in
        // RehberSira order with null sorted last. Each becomes a stockN column.
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await AnalysisRead(detail,t,ct);var warehouses=await Rows(t,"SELECT TOP(10) ID,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c AND ISNULL(BozukUrunAmbari,0)=0 ORDER BY ISNULL(RehberSira,2147483647),ID",ct,("@c",context.Company));ProductionStockReader stockReader=new(connection,context.Company,context.Access,context.Policy,timeout,false);
        foreach(var r in s.Items){
            // MovementScope receives the command before its text is set, and its returned
            // condition is spliced into the WHERE clause. Net stock per warehouse is the sum of
            // AnaMiktari times GirisCikisKodu. The default warehouse is the tree's AmbarId, else
            // the one with RehberSira 1, else the lowest ID. With sums A 5, B 3 and an empty code
            // 2, and default A, stock is 5 and otherStock is 3.
            using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT h.AmbarKodu,SUM(h.AnaMiktari*h.GirisCikisKodu) n FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND "+scope+" GROUP BY h.AmbarKodu";q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@m",I(r,"materialId"));var stocks=await MaterialService.Read(q,ct);var defaultRows=await Rows(t,"SELECT TOP(1) AmbarKodu FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY CASE WHEN ID=@w THEN 0 WHEN RehberSira=1 THEN 1 ELSE 2 END,ID",ct,("@c",context.Company),("@w",I(s.Tree.Header,"AmbarId")));var defaultRow=defaultRows.FirstOrDefault();var code=defaultRow==null?"":S(defaultRow,"AmbarKodu");r["stock"]=stocks.Where(p=>S(p,"AmbarKodu")==code).Sum(p=>N(p,"n"));r["otherStock"]=stocks.Where(p=>S(p,"AmbarKodu")!=""&&S(p,"AmbarKodu")!=code).Sum(p=>N(p,"n"));for(int i=0;i<warehouses.Count;i++)r["stock"+i]=stocks.Where(p=>S(p,"AmbarKodu")==S(warehouses[i],"AmbarKodu")).Sum(p=>N(p,"n"));var existing=s.Existing.FirstOrDefault(e=>I(e,"MalzemeId")==I(r,"materialId"));r["ordered"]=existing?.GetValueOrDefault("AnaMiktari");
        }
        // The quality criteria list is returned with the analysis, so the client can choose the
        // QualityId sent to CreateFromAnalysis.
        var quality=await Rows(t,"SELECT Id id,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company));await t.CommitAsync(ct);
        // Version is returned so the later create call can detect changes. The stocks array labels
        // each stockN key with the warehouse name.
        return new{scope=context.Scope,s.Version,items=s.Items,materialId=I(s.Tree.Header,"AnaMalzemeId"),stocks=warehouses.Select((r,i)=>new{key="stock"+i,label=S(r,"Adi")+" Stok"}),quality};
    }
    internal async Task<object> AnalysisImage(int detail,int material,CancellationToken ct)
    {
        // The material must be one of the analysis items for this order line. Otherwise access is
        // denied, so images can only be fetched through an analysis the user may see.
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await AnalysisRead(detail,t,ct);if(!s.Items.Any(r=>I(r,"materialId")==material))throw new ErpAccessDeniedException();
        await Reference("Malzemeler","MalzemeId",material,t,ct);
        // A company-specific image or one with no company is accepted, and the lowest ID wins.
        var rows=await Rows(t,"SELECT TOP(1) img1 FROM dbo.MalzemeResimleri WHERE MalzemeId=@id AND (SirketKodu=@c OR SirketKodu IS NULL OR SirketKodu='') ORDER BY ID",ct,("@id",material),("@c",context.Company));
        byte[]? image=rows.FirstOrDefault()?.GetValueOrDefault("img1") as byte[];
        // The MIME type is chosen from the first byte alone. An image of 3 bytes or fewer, or one
        // whose first byte is not listed, gives an empty type.
        string mime=image is{Length:>3}? image[0]switch{0x89=>"image/png",0xFF=>"image/jpeg",0x47=>"image/gif",0x42=>"image/bmp",0x52=>"image/webp",_=>""}:"";
        await t.CommitAsync(ct);
        // When the type is empty the image is returned as null, even if bytes were found.
        return new{image=mime==""?null:Convert.ToBase64String(image!),mime};
    }
    internal async Task<object> CreateFromAnalysis(int detail,TreeAnalysisWrite input,CancellationToken ct)
    {
        // The client must send 1 to 1000 selections with distinct line ids, and a timing of 0 to
        // 2. Timing indexes the three-element description array when the values are built.
        Scope(input.Scope);if(input.Selected is null||input.Selected.Length is>1000 or 0||input.Selected.Select(k=>k.LineId).Distinct().Count()!=input.Selected.Length||input.Timing is<0 or>2)throw new ArgumentException("İş emri seçimlerini kontrol edin.");
        // The analysis is rebuilt inside the creating transaction and its version must equal the
        // one the client analysed. Otherwise nothing is created.
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await AnalysisRead(detail,t,ct);if(s.Version!=input.Version)throw new CardRuleException("Sipariş, ürün ağacı veya iş emirleri değişti. Analizi yenileyin.",409);var ids=new List<int>();
        foreach(var selected in input.Selected)
        {
            // Quantity is parsed with the invariant culture and NumberStyles.Number, so "1,234.5"
            // reads as 1234.5. Zero, negative or unparsable text is rejected.
            var line=s.Items.SingleOrDefault(l=>I(l,"id")==selected.LineId)??throw new ErpAccessDeniedException();if(I(line,"treeId")==0)throw new CardRuleException("Seçili malzemenin aktif ürün ağacı yok.",409);if(!decimal.TryParse(selected.Quantity,NumberStyles.Number,CultureInfo.InvariantCulture,out var quantity)||quantity<=0)throw new ArgumentException("Miktar sıfırdan büyük olmalıdır.");
            // InvoiceUnits.Resolve turns the line's unit, sequence and factor into the unit
            // written on the order. A positive QualityId from the client overrides the tree's own
            // quality set, and the chosen set is scope-checked. One timestamp serves both Tarih
            // and EklemeZamani.
            var tree=await Trees.Raw(I(line,"treeId"),t,ct);var material=await Reference("Malzemeler","MalzemeId",I(line,"materialId"),t,ct);var unit=InvoiceUnits.Resolve(material,new InvoiceLineInput(0,I(line,"materialId"),S(line,"unit"),quantity,0,0,[],"",I(line,"sequence"),N(line,"factor")));var quality=input.QualityId>0?input.QualityId:I(tree.Header,"SonUrunKaliteKontrolSetiId");if(quality>0)await Reference("UretimKaliteKontrolKriterleri","Id",quality,t,ct);var now=DateTime.Now;
            // AnaMiktari is the entered quantity times the unit factor, for example 5 × 12 = 60. A
            // serial or lot is required when the client asks for it or any of three material flags
            // is true. AnaUrunAgacId is always the analysed main tree, even for the main product
            // row.
            var values=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["MalzemeId"]=I(line,"materialId"),["Aciklama"]=input.Description,["AnaMiktari"]=quantity*unit.Factor,["Miktar"]=quantity,["Brm"]=unit.Name,["BrmSira"]=unit.Sequence,["BrmCarpani"]=unit.Factor,["Tarih"]=now,["UrunAgaciId"]=I(line,"treeId"),["Durumu"]=0,["AnaUrunAgacId"]=I(s.Tree.Header,"Id"),["Acil"]=input.Urgent,["ZamanAtamasiTuru"]=input.Timing,["ZamanAtamasiAciklama"]=new[]{"Acil İşlemlerden Sonra","Normal Zaman","Hemen"}[input.Timing],["SeriliLotOlusacak"]=input.SerialLot||material.GetValueOrDefault("LotTakibi") is true||material.GetValueOrDefault("TeknikServisTakipli") is true||material.GetValueOrDefault("SeriNoZorunlu") is true,["KaliteKontrolVar"]=input.Quality||quality>0,["KaliteKontrolDinamikId"]=quality>0?quality:null,["SiparisDetayId"]=detail,["SiparisId"]=I(s.Order,"SiparisId"),["CariId"]=I(s.Order,"CariId"),["TalepId"]=0,["PlanlamaId"]=0,["EklemeZamani"]=now,["EkleyenKullaniciAdi"]=context.Name+" · Web App",["EkleyenKullaniciId"]=context.UserId};
            // A writer is created per selection with the order's BolumKodu. Its material callback
            // goes through Reference, so components it touches are scope-checked in this
            // transaction.
            var generated=await new ProductTreeWorkOrderWriter(connection,new(context.Company,context.UserId,context.Name,context.Login,S(s.Order,"BolumKodu")),timeout).Create(t,values,tree.Header,async mid=>await Reference("Malzemeler","MalzemeId",mid,t,ct),true,ct);
            // Each created work order gets its own business log entry. All of them commit together
            // at the end, or none do.
            ids.Add(generated);await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,9,1,generated,"Siparişten Ürün Ağacı İş Emri Ekle",true,ct,false,null,ErpBusinessLog.Fields(("Sipariş No",S(s.Order,"No")),("Malzeme Kodu",S(material,"Kodu")),("Miktar",quantity),("Açıklama",input.Description)));
        }await t.CommitAsync(ct);return new{ids};
    }
    internal async Task<object> Command(TreeWorkOrderCommand input,CancellationToken ct)
    {
        Scope(input.Scope);var action=input.Action;
        // The action must be one of the listed commands. Selections must number 1 to 1000, with
        // positive, distinct ids.
        if(action is not ("approve" or "unapprove" or "approve-selected" or "start" or "pause" or "start-selected" or "cancel" or "delete" or "mark-complete" or "delete-selected")||input.Selected is null||input.Selected.Length is>1000 or 0||input.Selected.Any(s=>s.Id<=0)||input.Selected.Select(s=>s.Id).Distinct().Count()!=input.Selected.Length)throw new ArgumentException("İş emri komutunu ve seçimini kontrol edin.");
        // Commands without the "-selected" suffix act on exactly one work order. The suffixed
        // forms accept 1 to 1000.
        if(!input.Action.EndsWith("-selected") && input.Selected.Length!=1)throw new ArgumentException("Bu komut için tek iş emri seçin.");
        // Only the bulk approval form is limited to administrators here.
        if(input.Action=="approve-selected"&&!context.Admin)throw new ErpAccessDeniedException();
        // Both delete forms require the client's explicit confirmation flag.
        if(input.Action.StartsWith("delete")&&!input.Confirmed)throw new ArgumentException("Silme onayı gerekiyor.");
        var results=new List<object>();
        foreach(var selected in input.Selected!){
        // Each work order gets its own transaction. An item that succeeds stays committed even
        // when a later item fails.
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try{
        // Every item is re-read and version-checked before the suffix is stripped. DemandState
        // then receives the current Durumu with the bare command, so bulk and single forms share
        // one rule set.
        var s=await Read(selected.Id,t,ct);Check(s,selected.Version);var h=s.Header;var command=input.Action.Replace("-selected","");TreeWorkOrderRules.DemandState(I(h,"Durumu"),command);var now=DateTime.Now;var values=new Dictionary<string,object?>();
        // Deletion requires ownership, no subcontract movements, no productions or operation
        // productions, and no MalzemeFisleri rows pointing at the order. The audit is written
        // before the delete statements run. Child rows go first and the header last, limited to
        // the caller's company.
        switch(command){case"delete":Own(s);if(s.SubcontractMovements.Count>0)throw new CardRuleException("İlgili fason işleminde hareket var. Önce fason takibini kontrol edin.",409);bool used=s.Productions.Count>0||s.OperationProductions.Count>0;if(!used)used=(await Rows(t,"SELECT Id FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id",ct,("@id",selected.Id))).Count>0;if(used)throw new CardRuleException("Bağlı üretim veya operasyon üretimi bulunan iş emri silinemez.",409);await Audit(t,s,"Sil",ct,true);await Exec(t,"DELETE dbo.UrunAgacIsemirDetaylari WHERE UrunAgaciIsEmriId=@id; DELETE dbo.UrunAgacIsemirleriOperasyonlari WHERE UrunAgaciIsEmriId=@id; DELETE dbo.FasonTakibi WHERE AnaUrunAgaciIsEmriId=@id; DELETE dbo.UrunAgacIsemirleri WHERE Id=@id AND SirketKodu=@c",ct,("@id",selected.Id),("@c",context.Company));break;
        // Unapproving clears the approver id to 0 and the name to "", but still stamps
        // OnaylamaZamani with the current time.
        case"approve":case"unapprove":values["OnaylayanKullaniciId"]=command=="approve"?context.UserId:0;values["OnaylayanAdiSoyadi"]=command=="approve"?context.Name+" · Web App":"";values["OnaylamaZamani"]=now;break;
        case"start":values["Durumu"]=1;values["BaslamaZamani"]=now;break;
        // Pausing sets status 3 and folds the time since BaslamaZamani into ToplamDakika through
        // TreeWorkOrderRules.Elapsed.
        case"pause":values["Durumu"]=3;values["BitirmeZamani"]=now;values["ToplamDakika"]=TreeWorkOrderRules.Elapsed(N(h,"ToplamDakika"),h.GetValueOrDefault("BaslamaZamani") as DateTime?,now);break;
        case"cancel":values["Durumu"]=4;break;case"mark-complete":values["Durumu"]=2;values["BitirmeZamani"]=now;break;}
        // Delete has already audited and removed the rows, so only the other commands write the
        // collected values and audit with the action text as sent.
        if(command!="delete"){await Write(t,"UrunAgacIsemirleri","Id",selected.Id,values,ct);await Audit(t,s,input.Action,ct);}await t.CommitAsync(ct);results.Add(new{id=selected.Id,ok=true,message=""});
        }catch(CardRuleException ex) when(input.Selected.Length>1){await t.RollbackAsync();results.Add(new{id=selected.Id,ok=false,message=ex.Message});}
catch(ErpAccessDeniedException) when (input.Selected.Length>1){await t.RollbackAsync(CancellationToken.None);results.Add(new{id=selected.Id,ok=false,message="Bu iş emri için yetkiniz yok."});}}return new{results};
    }
    /// <summary>
    /// Lists the material slips of types 25, 26 and 27 that point at the work order, one row per
    /// detail line. The LEFT JOIN yields a row with empty detail columns for a slip that has no
    /// lines.
    /// </summary>
    internal async Task<object> Movements(int id,CancellationToken ct)
    {await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,t,ct);var rows=await Rows(t,"SELECT f.Id FisId,f.No FisNo,f.Tarih,f.Turu,f.Aciklama FisAciklama,d.ID Id,d.MalzemeId,d.AmbarKodu,d.Miktar,d.Brm,d.AnaMiktari,d.GirisCikisKodu,d.Aciklama,m.Kodu MKodu,m.Adi MAdi,op.Adi OperasyonAdi,o.SiraNo OperasyonNo FROM dbo.MalzemeFisleri f WITH(HOLDLOCK) LEFT JOIN dbo.BelgeDetaylari d WITH(HOLDLOCK) ON d.BelgeId=f.Id AND d.Turu=f.Turu AND d.SirketKodu=@c LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@c LEFT JOIN dbo.UrunAgacIsemirleriOperasyonlari o ON o.Id=f.UrunAgaciOperasyonIsEmriId AND o.UrunAgaciIsEmriId=@id LEFT JOIN dbo.UretimOperasyonlari op ON op.Id=o.OperasyonId AND (op.SirketKodu=@c OR op.SirketKodu IS NULL) WHERE f.UrunAgaciIsEmriId=@id AND f.SirketKodu=@c AND f.Turu IN(25,26,27) ORDER BY f.Tarih,f.Id,d.ID",ct,("@id",id),("@c",context.Company));
        // Each row's material and slip are re-checked for scope. Types 25 and 27 report Miktar as
        // outgoing, type 26 as incoming, and every row gets the label the code assigns to its
        // type.
        foreach(var r in rows){if(I(r,"MalzemeId")>0)await Reference("Malzemeler","MalzemeId",I(r,"MalzemeId"),t,ct);await Reference("MalzemeFisleri","Id",I(r,"FisId"),t,ct);r["Giren"]=I(r,"Turu")==26?N(r,"Miktar"):0m;r["Cikan"]=I(r,"Turu") is 25 or 27?N(r,"Miktar"):0m;r["TurYazi"]=I(r,"Turu") switch{25=>"Sarf Fişi",26=>"Üretimden Giriş Fişi",27=>"Fire Fişi",_=>""};}await t.CommitAsync(ct);return new{no=S(s.Header,"No"),rows};
    }
    /// <summary>
    /// Runs inside the caller's transaction. It also denies access when the work order's
    /// UrunAgaciId differs from the tree the caller names. It then sets status 2 and the finish
    /// time, and accumulates ToplamDakika as the pause command does.
    /// </summary>
    internal async Task Complete(int id,string version,int tree,SqlTransaction t,CancellationToken ct)
    {var s=await Read(id,t,ct);Check(s,version);TreeWorkOrderRules.DemandState(I(s.Header,"Durumu"),"complete");if(I(s.Header,"UrunAgaciId")!=tree)throw new ErpAccessDeniedException();var now=DateTime.Now;await Write(t,"UrunAgacIsemirleri","Id",id,new Dictionary<string,object?>{["Durumu"]=2,["BitirmeZamani"]=now,["ToplamDakika"]=TreeWorkOrderRules.Elapsed(N(s.Header,"ToplamDakika"),s.Header.GetValueOrDefault("BaslamaZamani") as DateTime?,now)},ct);await Audit(t,s,"Üretimi Tamamla",ct);}
    /// <summary>
    /// I, N and S read an int, decimal or string column from a row through ProductionRecipeStore.
    /// </summary>
    private static int I(IReadOnlyDictionary<string,object?> r,string k) => ProductionRecipeStore.I(r,k);
    private static decimal N(IReadOnlyDictionary<string,object?> r,string k) => ProductionRecipeStore.N(r,k);
    private static string S(IReadOnlyDictionary<string,object?> r,string k) => ProductionRecipeStore.S(r,k);
    /// <summary>
    /// Runs a query in the given transaction with this store's timeout and returns each row as a
    /// column-name dictionary.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction t,string sql,CancellationToken ct,params(string,object?)[] args) => SqlRowReader.Read(connection,t,sql,timeout,ct,args);
    /// <summary>
    /// Null argument values are sent as DBNull.Value, since ADO.NET rejects a parameter whose value
    /// is a CLR null.
    /// </summary>
    private async Task Exec(SqlTransaction t,string sql,CancellationToken ct,params(string,object?)[] args) {using var q=new SqlCommand(sql,connection,t){CommandTimeout=timeout};foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// The values are validated against the table's schema, read in the same transaction, with id 0
    /// marking a new record. EnterOperations collects the int result of an insert as a created id.
    /// </summary>
    private async Task<int> Write(SqlTransaction t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,table,timeout,ct),values,id==0);return await SqlRecordWriter.Write(connection,t,table,key,id,values,timeout,ct);}
    /// <summary>
    /// The client's scope string must equal the session's. A mismatch means the user or company
    /// changed since the screen was loaded.
    /// </summary>
    private void Scope(string value){if(value!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);}
    /// <summary>
    /// Applies the user's access codes and departments to a row's YetkiKodu and BolumKodu.
    /// </summary>
    private bool Allowed(IReadOnlyDictionary<string,object?> row)=>MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(row,"YetkiKodu"),S(row,"BolumKodu"));
    /// <summary>
    /// table and key are interpolated into the statement, and every call in this class passes fixed
    /// literals for them; id and company go in as parameters. A missing row and an out-of-scope row
    /// raise the same ErpAccessDeniedException. Customers are also denied when their Turu is in the
    /// user's hidden types.
    /// </summary>
    private async Task<Dictionary<string,object?>> Reference(string table,string key,int id,SqlTransaction t,CancellationToken ct)
    {var row=(await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allowed(row)||table=="Cariler"&&context.Access.HiddenTypes.Contains((short)I(row,"Turu")))throw new ErpAccessDeniedException();return row;}
    /// <summary>
    /// Builds the Snapshot for one work order. Read first scope-checks every record the header
    /// refers to, then loads the child collections whose contents make up the version token.
    /// </summary>
    internal async Task<Snapshot> Read(int id,SqlTransaction t,CancellationToken ct)
    {
        // The header and its material are always checked. The tree, parent tree, customer, order,
        // request and planning references are checked only when their id is positive. Planning
        // also checks its own material and requesting customer.
        var h=await Reference("UrunAgacIsemirleri","Id",id,t,ct);await Reference("Malzemeler","MalzemeId",I(h,"MalzemeId"),t,ct);foreach(var f in new[]{"UrunAgaciId","AnaUrunAgacId"})if(I(h,f)>0)await Reference("UrunAgaclari","Id",I(h,f),t,ct);if(I(h,"CariId")>0)await Reference("Cariler","CariId",I(h,"CariId"),t,ct);if(I(h,"SiparisId")>0)await Reference("Siparisler","SiparisId",I(h,"SiparisId"),t,ct);if(I(h,"TalepId")>0)await Reference("Talepler","Id",I(h,"TalepId"),t,ct);if(I(h,"PlanlamaId")>0){var p=await Reference("UretimPlanlama","Id",I(h,"PlanlamaId"),t,ct);if(I(p,"MalzemeId")>0)await Reference("Malzemeler","MalzemeId",I(p,"MalzemeId"),t,ct);if(I(p,"IsteyenCariId")>0)await Reference("Cariler","CariId",I(p,"IsteyenCariId"),t,ct);}
        // Detail rows are not filtered by company. Each one's material is scope-checked instead.
        var details=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirDetaylari WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));foreach(var r in details)if(I(r,"MalzemeId")>0)await Reference("Malzemeler","MalzemeId",I(r,"MalzemeId"),t,ct);
        var ops=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));
        var productions=await Rows(t,"SELECT * FROM dbo.Uretimler WITH(HOLDLOCK) WHERE IsEmriId=@id AND UrunAgaci=1 ORDER BY UretimId",ct,("@id",id));var entries=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WITH(HOLDLOCK) WHERE UrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));var subs=await Rows(t,"SELECT * FROM dbo.FasonTakibi WITH(HOLDLOCK) WHERE AnaUrunAgaciIsEmriId=@id ORDER BY Id",ct,("@id",id));
        // Operations, productions, operation entries and subcontract rows must all belong to the
        // caller's company and pass Allowed. One failing row denies the whole work order.
        // Subcontract movements are reached through FasonTakibi.
        if(ops.Concat(productions).Concat(entries).Concat(subs).Any(r=>S(r,"SirketKodu")!=context.Company||!Allowed(r)))throw new ErpAccessDeniedException();var by=await Rows(t,"SELECT m.* FROM dbo.FasonHareketleri m WITH(HOLDLOCK) JOIN dbo.FasonTakibi f WITH(HOLDLOCK) ON f.Id=m.FasonTakipId WHERE f.AnaUrunAgaciIsEmriId=@id ORDER BY m.Id",ct,("@id",id));
        return new Snapshot(h,details,ops,productions,entries,subs,by);
    }
    /// <summary>
    /// Administrators and work orders with no recorded creator pass. Anyone else must be the user
    /// who created the order, or the call fails with a 403.
    /// </summary>
    private void Own(Snapshot s){if(!context.Admin&&s.Header.GetValueOrDefault("EkleyenKullaniciId") is not null&&I(s.Header,"EkleyenKullaniciId")!=context.UserId)throw new CardRuleException("Akış gereği yalnız kendi eklediğiniz iş emirlerini düzenleyebilir veya silebilirsiniz.",403);}
    /// <summary>
    /// Compares the snapshot's version with the one the client loaded. Any change to the header or
    /// its child rows since then gives a 409.
    /// </summary>
    private static void Check(Snapshot s,string version){if(s.Version!=version)throw new CardRuleException("İş emri veya bağlı kayıtları değişti. Yeniden yükleyin.",409);}
    /// <summary>
    /// Logs the action against the work order with its date, number, material, quantity, unit and
    /// description. The deleted flag marks the delete entry.
    /// </summary>
    private async Task Audit(SqlTransaction t,Snapshot s,string action,CancellationToken ct,bool deleted=false){var m=await Reference("Malzemeler","MalzemeId",I(s.Header,"MalzemeId"),t,ct);await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,9,1,I(s.Header,"Id"),"Ürün Ağacı İş Emri · "+action,false,ct,deleted,null,ErpBusinessLog.Fields(("Tarih",s.Header.GetValueOrDefault("Tarih")),("No",S(s.Header,"No")),("Tür","Ürün Ağacı İş Emri"),("Malzeme Kodu",S(m,"Kodu")),("Malzeme Adı",S(m,"Adi")),("Miktar",N(s.Header,"Miktar")),("Birim",S(s.Header,"Brm")),("Açıklama",S(s.Header,"Aciklama"))));}
    /// <summary>
    /// Returns the editable header fields with the version that Edit must send back. Brm is shown
    /// here but is not among the fields Edit accepts.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct){await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,t,ct);Own(s);var fields=new[]{"Tarih","TerminTarihi","No","Aciklama","Miktar","Brm"}.ToDictionary(k=>k,k=>s.Header.GetValueOrDefault(k));await t.CommitAsync(ct);return new{scope=context.Scope,s.Version,fields};}
    /// <summary>
    /// ProductionDefinitions.Parse converts the client's values by the declared field types. When
    /// No is not being changed, the stored number is used for the uniqueness check.
    /// </summary>
    internal async Task<object> Edit(TreeWorkOrderEdit input,CancellationToken ct){Scope(input.Scope);if(input.Values is null)throw new ArgumentException("İş emri alanları gerekli.");await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(input.Id,t,ct);Check(s,input.Version);Own(s);var fields=new[]{new ProductionField("Tarih","Tarih","date"),new ProductionField("TerminTarihi","Termin Tarihi","date"),new ProductionField("No","No","text"),new ProductionField("Aciklama","Açıklama","text"),new ProductionField("Miktar","Miktar","decimal")};var values=ProductionDefinitions.Parse(fields,input.Values);var number=values.GetValueOrDefault("No")??s.Header.GetValueOrDefault("No");
        // UPDLOCK and HOLDLOCK keep another transaction from taking the same number before commit.
        // When Miktar changes, AnaMiktari is recomputed with the stored unit: 4 with factor 6
        // gives 24. A stored sequence of 0 counts as 1, and a null factor is passed as null.
        var same=await Rows(t,"SELECT Id FROM dbo.UrunAgacIsemirleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@no AND Id<>@id",ct,("@c",context.Company),("@no",number),("@id",input.Id));if(same.Count>0)throw new CardRuleException("Bu numaralı iş emri mevcut.",409);if(values.ContainsKey("Miktar")){var m=await Reference("Malzemeler","MalzemeId",I(s.Header,"MalzemeId"),t,ct);var unit=InvoiceUnits.Resolve(m,new InvoiceLineInput(0,I(s.Header,"MalzemeId"),S(s.Header,"Brm"),N(values,"Miktar"),0,0,[],"",I(s.Header,"BrmSira")==0?1:I(s.Header,"BrmSira"),s.Header.GetValueOrDefault("BrmCarpani") is null?null:N(s.Header,"BrmCarpani")));values["AnaMiktari"]=N(values,"Miktar")*unit.Factor;}
        await Write(t,"UrunAgacIsemirleri","Id",input.Id,values,ct);
        await Audit(t,s,"Düzenle",ct);
        await t.CommitAsync(ct);return new{input.Id};
    }
    /// <summary>
    /// Matches is evaluated once with status 0 before the transaction opens, and its result is not
    /// used. The list then starts from every work order of the company.
    /// </summary>
    internal async Task<object> List(int filter,CancellationToken ct){TreeWorkOrderRules.Matches(0,filter);await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var orders=await Rows(t,"SELECT Id,Durumu FROM dbo.UrunAgacIsemirleri WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company));var result=new List<Dictionary<string,object?>>();
        // The status filter is applied from the cheap Id/Durumu query before the full Read. Orders
        // the user may not see are skipped, not reported.
        foreach(var o in orders)
        {if(!TreeWorkOrderRules.Matches(I(o,"Durumu"),filter))continue;Snapshot s;try{s=await Read(I(o,"Id"),t,ct);}catch(ErpAccessDeniedException){continue;}var h=s.Header;var item=new[]{"Id","Tarih","No","Aciklama","Miktar","Brm","TerminTarihi","SiparisId","TalepId","OnaylayanAdiSoyadi","OnaylamaZamani","OnaylayanKullaniciId","OnayliTerminZamani","TerminOnaylayan","CariId","UrunAgaciId","AnaUrunAgacId"}.ToDictionary(k=>k,k=>h.GetValueOrDefault(k));
// The snapshot version is returned with each row, so later commands can be version-checked.
var m=await Reference("Malzemeler","MalzemeId",I(h,"MalzemeId"),t,ct);item["MKodu"]=S(m,"Kodu");item["MAdi"]=S(m,"Adi");item["DurumKodu"]=I(h,"Durumu");item["DurumuYazi"]=TreeWorkOrderRules.Status(I(h,"Durumu"));item["AltEmir"]=I(h,"AnaUrunAgacId")>0;item["Onaylandi"]=I(h,"OnaylayanKullaniciId")>0;item["version"]=s.Version;
        Dictionary<string,object?>? tree=null;if(I(h,"UrunAgaciId")>0)tree=await Reference("UrunAgaclari","Id",I(h,"UrunAgaciId"),t,ct);item["UrunAgaciAdi"]=tree?.GetValueOrDefault("Adi");
        // A tree with no serial behaviour value shows an empty text, as does any value the switch
        // does not list.
        item["UrunAgaciSeriDavranimiYazi"]=tree?.GetValueOrDefault("UretimSeriDavranimi") is null?"":I(tree!,"UretimSeriDavranimi") switch{0=>"Otomatik Seri No Oluştur",1=>"Mevcut Seriden Seçip Seriye Üretecek",2=>"Sarfdan Gelen Seri Taşınacak",_=>""};
        object? parent="";if(I(h,"AnaUrunAgacId")>0)parent=(await Reference("UrunAgaclari","Id",I(h,"AnaUrunAgacId"),t,ct)).GetValueOrDefault("Adi");item["AnaUrunAgacAdi"]=parent;
        // Adds CariAdi and CariKodu for the customer, and No and Tarih under the Siparis or Talep
        // prefix for the order and request.
        foreach(var(id,table,key,prefix)in new[]{("CariId","Cariler","CariId","Cari"),("SiparisId","Siparisler","SiparisId","Siparis"),("TalepId","Talepler","Id","Talep")}) if(I(h,id)>0){var r=await Reference(table,key,I(h,id),t,ct);foreach(var k in prefix=="Cari"?new[]{"Adi","Kodu"}:new[]{"No","Tarih"})item[prefix+k]=r.GetValueOrDefault(k);}
        // Planned operation quantity is the operation count times AnaMiktari: 3 operations × 50 =
        // 150. Completion compares that with the summed completed quantities. Planning fields and
        // the planned material and customer are added only when PlanlamaId is positive.
        item["ToplamOperasyonMiktari"]=s.Operations.Count*N(h,"AnaMiktari");item["TamamlananOperasyonMiktari"]=s.OperationProductions.Sum(p=>N(p,"TamamlananMiktar"));item["OperasyonTamamlanmaOran"]=TreeWorkOrderRules.Completion(N(item,"ToplamOperasyonMiktari"),N(item,"TamamlananOperasyonMiktari"));if(I(h,"PlanlamaId")>0){var p=await Reference("UretimPlanlama","Id",I(h,"PlanlamaId"),t,ct);foreach(var k in new[]{"Id","No","Tarih","Aciklama"})item["Planlama"+k]=p.GetValueOrDefault(k);item["PlanlamaMiktari"]=p.GetValueOrDefault("Miktar");foreach(var(id,table,key,prefix)in new[]{("MalzemeId","Malzemeler","MalzemeId","PlanlananMalzeme"),("IsteyenCariId","Cariler","CariId","PlanlananCari")}) if(I(p,id)>0){var r=await Reference(table,key,I(p,id),t,ct);item[prefix+"Kodu"]=r.GetValueOrDefault("Kodu");item[prefix+"Adi"]=r.GetValueOrDefault("Adi");}}
        result.Add(item);
        }await t.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Delegates to ProductionDocumentStore's operational list, filtered to this work order,
    /// without a transaction of its own.
    /// </summary>
    internal async Task<object> OperationProductions(int id,CancellationToken ct)
    {var store=new ProductionDocumentStore(connection,context,timeout,false);var items=await store.OperationalList("all",id,ct);return new{items,scope=context.Scope};}
    /// <summary>
    /// Before delegating the delete, the entry must belong both to this work order and to the
    /// caller's company. That check runs outside any transaction.
    /// </summary>
    internal async Task<object> DeleteOperationProduction(int id,ProductionDocumentCommand input,CancellationToken ct)
    {var owner=await Rows(null,"SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WHERE Id=@entry AND UrunAgaciIsEmriId=@order AND SirketKodu=@c",ct,("@entry",input.Id),("@order",id),("@c",context.Company));if(owner.Count!=1)throw new ErpAccessDeniedException();var store=new ProductionDocumentStore(connection,context,timeout,false);return await store.OperationalDelete(input,ct);}
    /// <summary>
    /// balance starts at the order's main quantity and is reduced by each operation's waste as the
    /// operations are walked in order.
    /// </summary>
    internal async Task<object> Operations(int id,CancellationToken ct){await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,t,ct);var items=new List<Dictionary<string,object?>>();decimal balance=N(s.Header,"AnaMiktari");
        // Operations run by SiraNo, then Id. Each row shows the balance entering it, then
        // subtracts its waste. Kalan is balance minus completed, and only the first operation adds
        // its waste back. With 100 entering, op1 done 60 and waste 5 gives Kalan 40; op2 done 30
        // and waste 2 then enters 95 and gives Kalan 63.
        foreach(var o in s.Operations.OrderBy(o=>N(o,"SiraNo")).ThenBy(o=>I(o,"Id"))){var op=(await Rows(t,"SELECT No,Adi FROM dbo.UretimOperasyonlari WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",I(o,"OperasyonId")),("@c",context.Company))).SingleOrDefault()??new Dictionary<string,object?>();var row=new[]{"Id","OperasyonId","SiraNo","HazirlikSuresiDk","IslemSuresiDk","Aciklama"}.ToDictionary(k=>k,k=>o.GetValueOrDefault(k));foreach(var pair in op)row[pair.Key]=pair.Value;var e=s.OperationProductions.Where(p=>I(p,"UrunAgacIsemirleriOperasyonId")==I(o,"Id"));row["IslemMiktari"]=balance;row["Tamamlanan"]=e.Sum(p=>N(p,"TamamlananMiktar"));row["FireMiktari"]=e.Sum(p=>N(p,"FireMiktari"));balance-=N(row,"FireMiktari");row["Kalan"]=balance-N(row,"Tamamlanan")+(items.Count==0?N(row,"FireMiktari"):0);items.Add(row);}var machines=await Rows(t,"SELECT Id,Kodu,Adi,HazirlikSuresiDk FROM dbo.Makineler WHERE SirketKodu=@c OR SirketKodu IS NULL ORDER BY Kodu",ct,("@c",context.Company));var links=await Rows(t,"SELECT l.OperasyonId,l.MakineTezgahId FROM dbo.UretimOperasyonMakineTezgahBaglanti l JOIN dbo.Makineler m ON m.Id=l.MakineTezgahId WHERE m.SirketKodu=@c OR m.SirketKodu IS NULL",ct,("@c",context.Company));var people=await Rows(t,"SELECT * FROM dbo.Personel WHERE SirketKodu=@c ORDER BY Kodu",ct,("@c",context.Company));var personnel=people.Where(Allowed).Select(p=>new{id=I(p,"PersonelId"),code=S(p,"Kodu"),name=S(p,"Adi")}).ToArray();await t.CommitAsync(ct);return new{scope=context.Scope,s.Version,no=S(s.Header,"No"),status=I(s.Header,"Durumu"),items,machines,links,personnel};}
    /// <summary>
    /// Entries must number 1 to 1000, be non-null with a positive quantity, and carry a set date.
    /// The work order's status must allow operation entry.
    /// </summary>
    internal async Task<object> EnterOperations(int id,TreeOperationWrite input,CancellationToken ct)
    {Scope(input.Scope);if(input.Entries is null||input.Entries.Length is>1000 or 0||input.Date==default||input.Entries.Any(r=>r is null||r.Quantity<=0))throw new ArgumentException("Operasyon, tarih ve sıfırdan büyük üretim miktarı girin.");await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,t,ct);Check(s,input.Version);TreeWorkOrderRules.DemandState(I(s.Header,"Durumu"),"operation-entry");var ids=new List<int>();
        // Each entry's operation must belong to this work order and its machine must exist for the
        // company or globally. Personnel are scope-checked only when given. Real minutes are unit
        // minutes times quantity: 2.5 × 40 = 100.
        foreach(var r in input.Entries){var op=s.Operations.SingleOrDefault(o=>I(o,"Id")==r.Operation)??throw new ErpAccessDeniedException();var machine=await Rows(t,"SELECT Id FROM dbo.Makineler WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",r.Machine),("@c",context.Company));if(machine.Count!=1)throw new ErpAccessDeniedException();if(r.Personnel>0)await Reference("Personel","PersonelId",r.Personnel,t,ct);ids.Add(await Write(t,"UrunAgacIsemirleriOperasyonlariUretimleri","Id",0,new Dictionary<string,object?>{["SirketKodu"]=context.Company,["Tarih"]=input.Date,["TamamlananMiktar"]=r.Quantity,["HazirlikSuresiDk"]=r.Preparation,["Aciklama"]="",["Fason"]=op.GetValueOrDefault("Fason"),["GercekSureDk"]=r.UnitMinutes*r.Quantity,["MakineTezgahId"]=r.Machine,["OperasyonId"]=I(op,"OperasyonId"),["PersonelId"]=r.Personnel,["UrunAgaciId"]=I(op,"UrunAgaciId"),["UrunAgaciIsEmriId"]=id,["UrunAgacIsemirleriOperasyonId"]=r.Operation,["KullaniciId"]=context.UserId,["FireMiktari"]=r.Waste,["FireNedeni"]=r.WasteReason},ct));}
        // StartWaiting moves a waiting order (status 0 in the snapshot) to status 1 and stamps its
        // start. One audit entry covers all entries.
        if(input.StartWaiting&&I(s.Header,"Durumu")==0)await Write(t,"UrunAgacIsemirleri","Id",id,new Dictionary<string,object?>{["Durumu"]=1,["BaslamaZamani"]=DateTime.Now},ct);await Audit(t,s,"Operasyon Tamamlama Girişi",ct);await t.CommitAsync(ct);return new{ids};
    }
    internal async Task<ReportDataSnapshot> Print(int id,bool operations,CancellationToken ct)
    {
        // Operations print mode needs at least one operation. A missing customer or order becomes
        // an empty dictionary so the header fields below stay blank or null.
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,t,ct);if(operations&&s.Operations.Count==0)throw new CardRuleException("İş emrinde ürün ağacına ait operasyon yok.",409);var h=s.Header;var m=await Reference("Malzemeler","MalzemeId",I(h,"MalzemeId"),t,ct);Dictionary<string,object?> c;if(I(h,"CariId")>0)c=await Reference("Cariler","CariId",I(h,"CariId"),t,ct);else c=new();Dictionary<string,object?> d;if(I(h,"SiparisId")>0)d=await Reference("Siparisler","SiparisId",I(h,"SiparisId"),t,ct);else d=new();
        // One flat header row combines work order, material, unit, customer and order fields.
        // Customer fields default to "", while order fields stay null when there is no order.
        var header=new[]{"Aciklama","AnaMiktari","Acil","CariId","KaliteKontrolVar","KaliteKontrolDinamikId","ZamanAtamasiTuru","ZamanAtamasiAciklama","EklemeZamani","EkleyenKullaniciAdi","EkleyenKullaniciId","OnaylamaZamani","OnaylayanAdiSoyadi","OnayliTerminZamani","Brm","BrmCarpani","BrmSira","Durumu","MalzemeId","Miktar","No","SirketKodu","Tarih","Id"}.ToDictionary(k=>k,k=>h.GetValueOrDefault(k));header["MalzemeAdi"]=S(m,"Adi");header["MalzemeKodu"]=S(m,"Kodu");header["Birim"]=S(h,"Brm");header["KalemMiktar"]=N(h,"Miktar");foreach(var k in new[]{"Brm1","Brm2","Brm3","Brm1BrutKg","Brm1NetKg","Brm2BrutKg","Brm2NetKg"})header["Malzeme"+k]=m.GetValueOrDefault(k);foreach(var i in new[]{2,3,4})header["MalzemeBrmCarpan"+i]=m.GetValueOrDefault("Brm"+i+"Carpan");header["KoliIcı"]=m.GetValueOrDefault("Brm2Carpan");foreach(var k in new[]{"Kodu","Adi","Adres","Il","Ilce","Ulke"})header["Cari"+k]=c.GetValueOrDefault(k)??"";foreach(var(k,v)in new[]{("SiparisNo","No"),("SiparisTarihi","Tarih"),("SiparisIstenilenZaman","TerminTarihi"),("SiparisAciklama","Aciklama"),("SiparisBelgeNo","BelgeNo"),("SiparisOzelKod","Ozelkod")})header[k]=d.GetValueOrDefault(v);
        // Without operations the report has the header row alone. Otherwise each operation in
        // SiraNo order gets a copy of the header with shared keys such as Aciklama, Tarih and Id
        // overwritten. Per-minute cost is included only for users who may see prices.
        var rows=new List<Dictionary<string,object?>>();if(!operations)rows.Add(header);else foreach(var o in s.Operations.OrderBy(o=>N(o,"SiraNo")).ThenBy(o=>I(o,"Id"))){var row=new Dictionary<string,object?>(header);foreach(var k in new[]{"Aciklama","HazirlikSuresiDk","SiraNo","OperasyonId","IslemSuresiDk","GercekSureDk","SirketKodu","Tarih","Id"})row[k]=o.GetValueOrDefault(k);var opRows=await Rows(t,"SELECT Adi,Aciklama,No,DkBasiMaliyet FROM dbo.UretimOperasyonlari WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",I(o,"OperasyonId")),("@c",context.Company));var op=opRows.SingleOrDefault()??throw new ErpAccessDeniedException();foreach(var k in new[]{"Adi","Aciklama","No"})row["Operasyon"+k]=op.GetValueOrDefault(k);row["OperasyonDkMaliyet"]=context.CanPrices?op.GetValueOrDefault("DkBasiMaliyet"):null;rows.Add(row);}
        
        // Columns are the union of keys across rows. Each column is typed by its first non-null
        // value, and a column that is null in every row becomes a string.
        var columns=rows.SelectMany(r=>r.Keys).Distinct().Select(key=>new ReportDataColumn(key,rows.Select(r=>r.GetValueOrDefault(key)).FirstOrDefault(v=>v is not null) switch{DateTime=>"dateTime",bool=>"boolean",short or int or long=>"int",decimal or double=>"decimal",_=>"string"})).ToArray();
        await t.CommitAsync(ct);
        // The report name depends on the print mode, and both modes use a single Table1 in the
        // NewDataSet data set.
        return new ReportDataSnapshot("NewDataSet","Table1",operations?"XtraReportTreeOperationsWeb":"XtraReportTreeWorkOrderWeb",[new("Table1",columns,rows)]);
    }
    /// <summary>
    /// Version is derived from the whole snapshot, header and all child collections, so a change to
    /// any of them fails Check.
    /// </summary>
    internal sealed record Snapshot(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Details,List<Dictionary<string,object?>> Operations,List<Dictionary<string,object?>> Productions,List<Dictionary<string,object?>> OperationProductions,List<Dictionary<string,object?>> Subcontracts,List<Dictionary<string,object?>> SubcontractMovements){internal string Version=>SectoralDefinitionStore.Version(this);}
    /// <summary>
    /// The version covers the order line, its header, the tree and the existing work orders. Items
    /// are left out because they are built from those and from reference rows.
    /// </summary>
    private sealed record AnalysisSnapshot(Dictionary<string,object?> Detail,Dictionary<string,object?> Order,ProductTreeSnapshot Tree,List<Dictionary<string,object?>> Items,List<Dictionary<string,object?>> Existing){internal string Version=>SectoralDefinitionStore.Version(new{Detail,Order,Tree,Existing});}
}
