/*
 * Keeps the links between document detail rows in dbo.BelgeDetaylari, lot movement rows in
 * dbo.TBL_DEPO_LOTHAREKET and lot cards in dbo.TBL_DEPO_LOTURUNYERI consistent, using the caller's
 * connection and optional transaction. Read is the common entry point: it locks each line's
 * movement, checks it against the line and the lot card, and returns a map from detail ID to
 * movement. Delete, Transfer, PreservedConsignmentMovement and RebindOutgoing all build on that
 * map. Consignment ownership questions go to a LotConsignmentLinks that shares the same
 * connection, transaction, company and timeout. Broken links raise CardRuleException with 409, and
 * foreign or missing rows raise ErpAccessDeniedException.
 */
namespace Allevik.Platform.Server;

using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

internal sealed class LotDocumentGraphStore
{
    private readonly SqlConnection connection;
    private readonly SqlTransaction? transaction;
    private readonly string company;
    private readonly int timeout;
    /// <summary>
    /// Read compares each movement's Modul with this value. For module 1 the expected TUR is the
    /// line's GirisCikisKodu; for any other module it comes from DocumentLotRules.Direction of
    /// Turu. RebindOutgoing accepts only module 1.
    /// </summary>
    private readonly int module;
    private readonly LotConsignmentLinks consignmentLinks;

    public LotDocumentGraphStore(SqlConnection connection,SqlTransaction? transaction,string company,int timeout,int module=3)
    {
        this.connection=connection;
        this.transaction=transaction;
        this.company=company;
        this.timeout=timeout;
        this.module=module;
        consignmentLinks=new(this.connection,this.transaction,this.company,this.timeout);
    }
    /// <summary>
    /// A missing key or a null value reads as 0 here and in N; S returns an empty string instead.
    /// </summary>
    private static int I(Dictionary<string,object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);
    private static decimal N(Dictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0);
    private static string S(Dictionary<string,object?> row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
    private Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string name,object value)[] args)
        =>SqlRowReader.Read(connection,transaction,sql,timeout,ct,args);
    /// <summary>
    /// Returns true only for the BelgeDetayId column of dbo.TBL_DEPO_LOTHAREKET, the back-reference
    /// that Read expects from a movement to its detail. Its shape matches the predicates passed to
    /// SqlRecordReferenceGuard.DemandNone.
    /// </summary>
    internal static bool OwnReference(string schema,string table,string field)=>
        schema=="dbo"&&table=="TBL_DEPO_LOTHAREKET"&&field=="BelgeDetayId";
    internal async Task<Dictionary<int,Dictionary<string,object?>>> Read(IReadOnlyCollection<Dictionary<string,object?>> lines,CancellationToken ct)
    {
        Dictionary<int,Dictionary<string,object?>> result=[];
        // Sorting by LotId and then ID makes the row locks below be taken in a deterministic
        // order.
        foreach(var line in lines.OrderBy(l=>I(l,"LotId")).ThenBy(l=>I(l,"ID")))
        {
            var id=I(line,"ID");
            var lotId=I(line,"LotId");
            var moveId=I(line,"LotHareketId");
            var movements=await Rows("SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE BelgeDetayId=@detail OR (ID=@move AND @move>0)",ct,("@detail",id),("@move",moveId));
            // A line with no lot, no pointer and no back-reference is not lot-tracked, so it is
            // skipped before any card lookup.
            if(lotId==0&&moveId==0&&movements.Count==0)continue;
            var lot=await LotStore.DocumentCard(connection,transaction,lotId,company,timeout,ct)??throw new ErpAccessDeniedException();
            if(I(lot,"MalzemeID")!=I(line,"MalzemeId")||S(line,"SirketKodu")!=company)throw new ErpAccessDeniedException();
            // A lot without any movement is valid but left out of the result.
            if(moveId==0&&movements.Count==0)continue;
            // Count 0 here means LotHareketId is set but the row is gone; more than 1 means
            // duplicated links.
            if(movements.Count!=1)throw new CardRuleException("Lot hareketinin belge bağlantısı eksik veya yinelenmiş. Lot: "+lotId,409);
            var move=movements.Single();
            var owner=await consignmentLinks.Owner(line,move,ct);
            // A movement owned by another consignment detail is left out, so Delete and Transfer
            // never touch it through this line.
            if(owner>0&&owner!=id)continue;
            // Every back-reference must agree. For example, in module 1 a line with GirisCikisKodu
            // -1 needs a movement with TUR -1, Modul 1, the same lot, detail and document.
            if(I(move,"ID")!=moveId||I(move,"LOTURUNYERIID")!=lotId||I(move,"BelgeDetayId")!=id||I(move,"IlgiliFisId")!=I(line,"BelgeId")||
                I(move,"Modul")!=module||I(move,"TUR")!=(module==1?I(line,"GirisCikisKodu"):DocumentLotRules.Direction(I(line,"Turu"))))
                throw new CardRuleException("Lot hareketi belge kalemiyle uyuşmuyor. Kalem: "+id,409);
            await consignmentLinks.HasAliases(line,move,ct);
            result[id]=move;
        }
        return result;
    }
    internal async Task Delete(IReadOnlyCollection<Dictionary<string,object?>> lines,CancellationToken ct,bool preserveCards=false)
    {
        // A line that other details still reference through EmanetSevkId blocks the whole delete
        // before any movement is removed.
        foreach(var line in lines.OrderBy(l=>I(l,"ID")))
        {
            var children=await Rows("SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE EmanetSevkId=@source",ct,("@source",I(line,"ID")));
            if(children.Count>0)throw new CardRuleException("Kaynak kalem silinmeden önce bağlı emanet sevkiyatı geri alınmalıdır.",409);
        }
        var moves=await Read(lines,ct);
        foreach(var move in moves.Values)
        {
            // The reference check runs on the movement ID over columns named LotHareketId, with a
            // predicate that singles out dbo.BelgeDetaylari.LotHareketId.
            await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"TBL_DEPO_LOTHAREKET","ID",I(move,"ID"),
                ["LotHareketId"],
                (schema,table,field)=>schema=="dbo"&&table=="BelgeDetaylari"&&field=="LotHareketId",ct);
            await using var delete=new SqlCommand("DELETE dbo.TBL_DEPO_LOTHAREKET WHERE ID=@id",connection,transaction);delete.CommandTimeout=timeout;delete.Parameters.AddWithValue("@id",I(move,"ID"));
            // Any affected count other than 1 means the row vanished after Read locked it, so the
            // delete fails with 409.
            if(await delete.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Lot hareketi değişmiş.",409);
        }
        // With preserveCards, only the lot fields of lines that had a link are reset, and every
        // card stays in place.
        if(preserveCards)
        {
            foreach(var line in lines.Where(l=>I(l,"LotId")>0||I(l,"LotHareketId")>0))
                await SqlRecordWriter.Write(connection,transaction,"BelgeDetaylari","ID",I(line,"ID"),new Dictionary<string,object?>{
                    ["LotId"]=0,["LotHareketId"]=0,["LotYeniOlustu"]=false},timeout,ct);
            return;
        }
        // Each distinct card touched by a deleted movement is tried once, in ascending ID order.
        // All given line IDs count as removed details, so their own LotId references do not keep a
        // card alive.
        foreach(var card in moves.Values.Select(m=>I(m,"LOTURUNYERIID")).Distinct().Order()) await DeleteEmptyCard(card,lines.Select(l=>I(l,"ID")).ToArray(),ct);
    }
    internal Task<bool> HasConsignmentAliases(Dictionary<string,object?> source,Dictionary<string,object?> movement,CancellationToken ct)
        =>consignmentLinks.HasAliases(source,movement,ct);
    /// <summary>
    /// Returns the ID of the movement a detail may keep, or 0 in four cases: the detail ID is
    /// non-positive, the row is missing for this company, the row has no LotHareketId, or that
    /// movement no longer exists. Anything else that does not pass the checks throws.
    /// </summary>
    internal async Task<int> PreservedConsignmentMovement(int detail,int lot,CancellationToken ct)
    {
        if(detail<=0)return 0;
        var rows=await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",detail),("@company",company));
        var source=rows.SingleOrDefault();
        if(source==null||I(source,"LotHareketId")<=0) return 0;
        var movements=await Rows("SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",I(source,"LotHareketId")));
        if(movements.Count==0)return 0;
        var graph=await Read([source],ct);
        // TryGetValue fails when Read skipped the movement as owned by another detail. A changed
        // lot or missing consignment aliases also lead to the throw below.
        if(graph.TryGetValue(detail,out var movement)&&I(source,"LotId")==lot&&
            await HasConsignmentAliases(source,movement,ct))return I(movement,"ID");
        throw new CardRuleException("Önceki lot hareketi kaldırılmadı veya emanet sahipliği değişti. İşlem geri alındı.",409);
    }
    internal async Task DeleteEmptyCard(int lotId,int[] removedDetails,CancellationToken ct)
    {
        // A card keeps any movement, or any detail outside removedDetails, is left alone. Example:
        // with removedDetails [10,11], details 10 and 11 may reference it, but a detail 12 keeps
        // it.
        if((await Rows("SELECT TOP(1) ID FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@id",ct,("@id",lotId))).Count>0)return;
        var rows=await Rows("SELECT ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE LotId=@id",ct,("@id",lotId));
        if(rows.Any(d=>!removedDetails.Contains(I(d,"ID")))) return;
        try
        {
            await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"TBL_DEPO_LOTURUNYERI","ID",lotId,
                ["LotId","LotUrunYeriId","LOTURUNYERIID","URETILENLOTURUNYERIID"],
                (schema,table,field)=>schema=="dbo"&&((table=="BelgeDetaylari"&&field=="LotId")||(table=="TBL_DEPO_LOTURUNYERI"&&field=="ID")),ct);
        }
        catch(CardRuleException)
        {
            // Another current document/card still owns this generated lot.
            return;
        }
        // Deletes only a card of this company, or a card with a blank FIRMA whose material belongs
        // to this company. The affected count is not checked, so another company's card simply
        // stays.
        await using var command=new SqlCommand("DELETE dbo.TBL_DEPO_LOTURUNYERI WHERE ID=@id AND (FIRMA=@company OR ISNULL(FIRMA,'')=''"+
            " AND EXISTS(SELECT 1 FROM dbo.Malzemeler WHERE Malzemeler.MalzemeId=TBL_DEPO_LOTURUNYERI.MalzemeID"+
            " AND Malzemeler.SirketKodu=@company))",connection,transaction)
        {CommandTimeout=timeout};
        command.Parameters.AddWithValue("@id",lotId);
        command.Parameters.AddWithValue("@company",company);
        await command.ExecuteNonQueryAsync(ct);
    }
    internal async Task Transfer(Dictionary<string,object?> original,int targetDetail,int targetDocument,decimal quantity,Dictionary<string,object?> targetValues,CancellationToken ct)
    {
        // When the target is a different detail, its old pointer is cleared first. If that update
        // does not hit exactly one row of this company, ErpAccessDeniedException is raised.
        if(targetDetail!=I(original,"ID"))
        {
            await using var clear=new SqlCommand("UPDATE dbo.BelgeDetaylari SET LotHareketId=0 WHERE ID=@id AND SirketKodu=@company",connection,transaction);clear.CommandTimeout=timeout;
            clear.Parameters.AddWithValue("@id",targetDetail);
            clear.Parameters.AddWithValue("@company",company);
            if(await clear.ExecuteNonQueryAsync(ct)!=1)throw new ErpAccessDeniedException();
        }
        var moves=await Read([original],ct);
        if(moves.Count==0)return;
        var move=moves[I(original,"ID")];
        var total=N(move,"ANAMIKTAR");
        var totalBelge=N(original,"AnaMiktari");
        if(totalBelge<=0||quantity<=0||quantity>totalBelge)throw new ArgumentException("Aktarılacak lot belge miktarı geçersiz.");
        // Example: document quantity 10, transfer 4 and movement ANAMIKTAR 20 give ratio 0.4 and a
        // moved quantity of 8. Moving exactly 10 counts as full.
        var ratio=quantity/totalBelge;
        var full=quantity==totalBelge;
        quantity=quantity*total/totalBelge;
        if(quantity<0||quantity>total)throw new ArgumentException("Aktarılacak lot ana miktarı geçersiz.");
        // Column scales of the movement table drive exact, which is called with each computed
        // amount and its column name before it is written.
        var schema=await Rows("SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID('dbo.TBL_DEPO_LOTHAREKET')",ct);
        var exact=SqlDecimalPrecision.Checker(schema);
        exact(quantity,"ANAMIKTAR");
        // The copy drops ID, so it can either overwrite the existing row or be inserted as a new
        // one.
        var fields=new Dictionary<string,object?>(move);fields.Remove("ID");fields["ANAMIKTAR"]=quantity;fields["BelgeDetayId"]=targetDetail;fields["IlgiliFisId"]=targetDocument;
        // A partial move first reduces the source row. With the numbers above, 20 becomes 12, and
        // a ParcaAdeti of 5 is split into 2 moved and 3 kept.
        if(!full)
        {
            await SqlRecordWriter.Write(connection,transaction,"TBL_DEPO_LOTHAREKET","ID",I(move,"ID"),new(){["ANAMIKTAR"]=total-quantity},timeout,ct);
            if(fields.TryGetValue("ParcaAdeti",out var pieces)&&pieces!=null)
            {
                var movedPieces=N(move,"ParcaAdeti")*ratio;
                exact(movedPieces,"ParcaAdeti");
                fields["ParcaAdeti"]=movedPieces;
                await SqlRecordWriter.Write(connection,transaction,"TBL_DEPO_LOTHAREKET","ID",I(move,"ID"),new(){["ParcaAdeti"]=N(move,"ParcaAdeti")-movedPieces},timeout,ct);
            }
        }
        // A full move rewrites the existing row in place under its own ID. A partial move passes 0
        // and uses the returned ID of the inserted row.
        var id=await SqlRecordWriter.Write(connection,transaction,"TBL_DEPO_LOTHAREKET","ID",full?I(move,"ID"):0,fields,timeout,ct);
        // After a full move to another detail, the source detail must drop its pointer. After a
        // partial move it still points at the reduced row.
        if(full&&targetDetail!=I(original,"ID"))
            await SqlRecordWriter.Write(connection,transaction,"BelgeDetaylari","ID",I(original,"ID"),new(){["LotHareketId"]=0},timeout,ct);
        await SqlRecordWriter.Write(connection,transaction,"BelgeDetaylari","ID",targetDetail,new(){
            ["LotId"]=I(original,"LotId"),
            ["LotHareketId"]=id,
            ["LotYeniOlustu"]=original.GetValueOrDefault("LotYeniOlustu")??false},timeout,ct);
    }
    internal static decimal ReboundQuantity(Dictionary<string,object?>? original,Dictionary<string,object?>? movement,decimal baseQuantity)
    {
        // Scales baseQuantity by the ratio of the movement's ANAMIKTAR to the original's
        // AnaMiktari. Example: base 6, movement 20 and original 10 give 12. When either row is
        // null or AnaMiktari is non-positive, baseQuantity comes back unchanged.
        if(movement==null||original==null||N(original,"AnaMiktari")<=0)return baseQuantity;
        return baseQuantity*N(movement,"ANAMIKTAR")/N(original,"AnaMiktari");
    }
    internal async Task RebindOutgoing(Dictionary<string,object?>? original,int targetDetail,int targetDocument,int lotId,Dictionary<string,object?> targetValues,CancellationToken ct,
        bool balanceValidated=false)
    {
        // Only outgoing lines qualify: module 1, a positive lot and GirisCikisKodu -1.
        if(module!=1||lotId<=0||I(targetValues,"GirisCikisKodu")!=-1)throw new ArgumentException("Lot çıkış bağlantısı geçersiz.");
        var lot=await LotStore.DocumentCard(connection,transaction,lotId,company,timeout,ct)??throw new ErpAccessDeniedException();
        if(I(lot,"MalzemeID")!=I(targetValues,"MalzemeId")||S(targetValues,"SirketKodu")!=company)
            throw new ArgumentException("Seçilen lot kalemin malzemesine ait değil. Lot seçimini yenileyin.");
        Dictionary<string,object?>? move=null;
        // The existing movement is reused only when the original line pointed at the same lot;
        // otherwise a new movement is created.
        if(original!=null&&I(original,"LotId")==lotId) move=(await Read([original],ct)).GetValueOrDefault(I(original,"ID"));
        var quantity=ReboundQuantity(original,move,N(targetValues,"AnaMiktari"));
        if(!balanceValidated)
        {
            // The balance is the signed sum of ANAMIKTAR*TUR over the card, read with locks held.
            var balance=await Rows("SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) Balance FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@id",ct,("@id",lotId));
            // The balance is checked only for a new movement or a growing quantity. Example:
            // existing 8 and new 12 pass a change of -4.
            if(move==null||quantity>N(move,"ANAMIKTAR"))
                DocumentLotRules.CheckBalance(N(balance[0],"Balance"),(move==null?0:N(move,"ANAMIKTAR"))-quantity);
        }
        // A new movement takes its lot fields from the card; a reused one starts as a copy of the
        // existing row.
        var fields=move==null?new Dictionary<string,object?>{
            ["LOTNO"]=S(lot,"LOTNO"),["LOTURUNYERIID"]=lotId,["Modul"]=1,
            ["URUNKODU"]=S(lot,"URUNKODU"),["YUKLEMEFISTURU"]=0,["YUKLEMEID"]=0,
            ["EkleyenKullanici"]=S(targetValues,"EkleyenKullaniciAdiSoyadi"),["EkleyenTerminal"]="Web App"
        }:new Dictionary<string,object?>(move);
        fields.Remove("ID");fields["ANAMIKTAR"]=quantity;fields["BelgeDetayId"]=targetDetail;fields["IlgiliFisId"]=targetDocument;
        // The indexer throws KeyNotFoundException if targetValues has no Tarih entry.
        fields["TARIH"]=targetValues["Tarih"];
        fields["TUR"]=-1;
        fields["EKACIKLAMA"]=S(targetValues,"No")+" Numaralı "+S(targetValues,"Aciklama");
        // ParcaAdeti scales with quantity. Example: 5 pieces over 20 give 3 pieces for a quantity
        // of 12.
        if(move?.GetValueOrDefault("ParcaAdeti")!=null&&N(move,"ANAMIKTAR")>0)
            fields["ParcaAdeti"]=N(move,"ParcaAdeti")*quantity/N(move,"ANAMIKTAR");
        var columns=await SqlRecordSchema.Read(connection,transaction,"TBL_DEPO_LOTHAREKET",timeout,ct);
        SqlRecordSchema.Validate(columns,fields,move==null);
        var id=await SqlRecordWriter.Write(connection,transaction,"TBL_DEPO_LOTHAREKET","ID",move==null?0:I(move,"ID"),fields,timeout,ct);
        // A reused movement moves away from the original detail, so that detail is unlinked before
        // the target is linked.
        if(move!=null)
            await SqlRecordWriter.Write(connection,transaction,"BelgeDetaylari","ID",I(original!,"ID"),new(){
                ["LotId"]=0,["LotHareketId"]=0,["LotYeniOlustu"]=false},timeout,ct);
        await SqlRecordWriter.Write(connection,transaction,"BelgeDetaylari","ID",targetDetail,new(){
            ["LotId"]=lotId,["LotHareketId"]=id,["LotYeniOlustu"]=false},timeout,ct);
    }
}
