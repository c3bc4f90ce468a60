/*
 * Runs automatic special-account closing, which pairs debit and credit customer movements, and
 * stores the closing parameters it uses. Options and SaveOptions read and write the single
 * parameter row, guarded by a version token that the client sends back. Run is called twice with
 * the same input: first as a preview (execute false), which returns a version hash over everything
 * it read, then to execute, which is refused unless that hash still matches. The whole scope is
 * read and checked inside one serializable transaction with range locks. Per card,
 * AutomaticSpecialClosingRules.Build works out the changes, and only then are movements, link rows
 * and the business log written.
 */
namespace Allevik.Platform.Server;

using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>
/// Holds one open connection and the caller's session. canHidden decides whether movements flagged
/// GizliBelge are seen, and timeout is applied to every command this class issues.
/// </summary>
sealed class AutomaticSpecialClosingStore(Microsoft.Data.SqlClient.SqlConnection connection, BankContext context, bool canHidden, int timeout)
{
    SqlConnection db = connection;
    BankContext session = context;
    bool showHidden = canHidden;
    int commandTimeout = timeout;
    static int I(Dictionary<string, object> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    static decimal N(Dictionary<string, object> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0);
    static decimal? D(Dictionary<string, object> r, string k) => r.GetValueOrDefault(k) is null ? null : Convert.ToDecimal(r[k]);
    /// <summary>
    /// Card-level access check. With unrestricted access every card passes. Otherwise the card's
    /// Turu must not be a hidden type, and an empty YetkiKodu or BolumKodu counts as no
    /// restriction, while a non-empty one must be in the session's codes or departments.
    /// </summary>
    bool Allowed(Dictionary<string, object> r) => session.Access.Unrestricted || !session.Access.HiddenTypes.Contains((short)I(r, "Turu")) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))) || session.Access.Codes.Contains(Convert.ToString(r["YetkiKodu"]))) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) || session.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])));
    /// <summary>
    /// Movement-level check, unlike Allowed: outside unrestricted access the movement's BolumKodu
    /// must be in the session departments even when it is empty. Movements flagged GizliBelge are
    /// dropped unless this store was built with canHidden.
    /// </summary>
    bool Visible(Dictionary<string, object> r) => (showHidden || r.GetValueOrDefault("GizliBelge") is not true) && (session.Access.Unrestricted || session.Access.Departments.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu"))));
    Task<List<Dictionary<string,object>>> Read(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] values) => SqlRowReader.Read(db,t,sql,commandTimeout,ct,values.Prepend(("@company",session.Company)).ToArray());
    /// <summary>
    /// Reads active project codes (Durumu=0) and the parameter row in one serializable transaction,
    /// so the options and their version token come from a consistent snapshot.
    /// </summary>
    internal async Task<AutomaticSpecialClosingSettings> Options(CancellationToken ct)
    {
        using var transaction=(SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var projects=await Read(transaction,"SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id",ct);
        var rows=await Read(transaction,"SELECT * FROM dbo.CariOzelHesapParametre WITH(HOLDLOCK) ORDER BY Id",ct);
        // Only the first parameter row by Id feeds the options, but the version is hashed over all
        // rows, so a change to any row invalidates the token.
        var result=new AutomaticSpecialClosingSettings(projects.Cast<object>().ToArray(),From(rows.FirstOrDefault()),ParameterVersion(rows));
        await transaction.CommitAsync(ct);return result;
    }
    /// <summary>
    /// With no parameter row, or a flag that is not exactly boolean true, each option comes out
    /// false.
    /// </summary>
    static Allevik.Platform.Application.AutomaticSpecialClosingOptions From(Dictionary<string,object>? p)=>new(p?.GetValueOrDefault("BorcAlacakIliskisiKur") is true,p?.GetValueOrDefault("GizliBelgeAyir") is true,p?.GetValueOrDefault("KapatmadanOnceKapatmaSifirla") is true,p?.GetValueOrDefault("ProjeKoduAyir") is true,p?.GetValueOrDefault("SatisTemsilciAyir") is true,p?.GetValueOrDefault("YaslandirmaVadeyeGore") is true);
    /// <summary>
    /// Optimistic save: UPDLOCK with HOLDLOCK keeps the parameter rows locked from the version
    /// check through the write, so two concurrent saves with the same token cannot both pass.
    /// </summary>
    internal async Task<object> SaveOptions(Allevik.Platform.Application.AutomaticSpecialClosingOptions options,string version,CancellationToken ct)
    {
        using var transaction=(SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var rows=await Read(transaction,"SELECT * FROM dbo.CariOzelHesapParametre WITH(UPDLOCK,HOLDLOCK) ORDER BY Id",ct);
        // A token from Options or OptionsVersion that no longer matches the current rows gives a
        // 409, telling the user to reopen the screen.
        if(version!=ParameterVersion(rows))throw new Allevik.Platform.Application.CardRuleException("Kapatma parametreleri değişti. Ekranı yeniden açın.",409);
        var values=new Dictionary<string,object?>{["BorcAlacakIliskisiKur"]=options.Related,["GizliBelgeAyir"]=options.SeparateHidden,["KapatmadanOnceKapatmaSifirla"]=options.ResetBefore,["ProjeKoduAyir"]=options.SeparateProject,["SatisTemsilciAyir"]=options.SeparateSalesperson,["YaslandirmaVadeyeGore"]=options.ByDue};
        // Updates the first row by Id, or passes id 0 when the table is empty, which Write treats
        // as an insert.
        await Write(transaction,"CariOzelHesapParametre","Id",rows.Count==0?0:I(rows[0],"Id"),values,ct);
        await ErpBusinessLog.Write(db,transaction,commandTimeout,session.Company,session.UserId,session.UserName,2,13,0,"Otomatik özel hesap kapatma parametreleri",false,ct);
        // The version returned is recomputed from the rows as written, inside the same
        // transaction, so the client can save again without reopening.
        var next=await Read(transaction,"SELECT * FROM dbo.CariOzelHesapParametre ORDER BY Id",ct);await transaction.CommitAsync(ct);return new{version=ParameterVersion(next)};
    }
    /// <summary>
    /// Reads without a transaction, so the token reflects committed data at the moment of the call.
    /// </summary>
    internal async Task<string> OptionsVersion(CancellationToken ct)=>ParameterVersion(await Read(null,"SELECT * FROM dbo.CariOzelHesapParametre ORDER BY Id",ct));
    /// <summary>
    /// The token also covers company, company id and user id, so a token issued to one user or
    /// company never matches for another.
    /// </summary>
    string ParameterVersion(object rows)=>CashCardStore.Version(new{session.Company,session.CompanyId,session.UserId,rows});
    /// <summary>
    /// Loads the table schema, passes each decimal value through SqlRecordSchema.ComputedDecimal,
    /// then validates. id 0 flags an insert to the validator and is passed to SqlRecordWriter as
    /// the key.
    /// </summary>
    async Task<int> Write(SqlTransaction t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct){var schema=await SqlRecordSchema.Read(db,t,table,commandTimeout,ct);foreach(var f in values.Keys.ToArray())if(values[f] is decimal d)values[f]=SqlRecordSchema.ComputedDecimal(schema,f,d);SqlRecordSchema.Validate(schema,values,id==0);return await SqlRecordWriter.Write(db,t,table,key,id,values,commandTimeout,ct);}
    /// <summary>
    /// execute false builds the preview; execute true repeats the same reads and, if the version
    /// matches, writes. Both commit, which releases the range locks taken during the reads.
    /// </summary>
    internal async Task<object> Run(AutomaticSpecialClosingCommand input,bool execute,CancellationToken ct)
    {
        var f=input.Filter??throw new Allevik.Platform.Application.CardRuleException("Kapatma filtreleri eksik.");
        // CustomerId 0 means every eligible card. A ProjectId, when given, must be positive, and
        // Action must be "close" or "reset".
        if(f.CustomerId<0||(f.ProjectId is <=0)||f.Action is not("close" or "reset"))throw new Allevik.Platform.Application.CardRuleException("Kapatma kapsamı geçersiz.");
        using var transaction=(SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // TOP(10001) reads one row past the limit so the next line can detect overflow. Reset
        // ignores customer and project and takes every card whose HesapKapatmaTipi is 0 or null.
        // Close takes exactly the given card when CustomerId is set, whatever its closing type,
        // otherwise type-0 cards, optionally limited to one project.
        var cards=await Read(transaction,"SELECT TOP(10001) c.* FROM dbo.Cariler c WITH(UPDLOCK,HOLDLOCK) WHERE c.SirketKodu=@company AND ((@reset=1 AND ISNULL(c.HesapKapatmaTipi,0)=0) OR (@reset=0 AND ((@id>0 AND c.CariId=@id) OR (@id=0 AND ISNULL(c.HesapKapatmaTipi,0)=0 AND (@project IS NULL OR c.ProjeId=@project))))) ORDER BY c.Kodu,c.CariId",ct,("@reset",f.Action=="reset"),("@id",f.CustomerId),("@project",f.ProjectId));
        // The limit is checked before the access filter, so the cap applies to the whole matched
        // set and not only to cards the user may see.
        if(cards.Count>10000)throw new Allevik.Platform.Application.CardRuleException("Cari sayısı işlem sınırını aşıyor; kısmi kayıt yapılmadı.",409);
        cards=cards.Where(Allowed).ToList();
        // Closing a single card needs exactly that card left after the access filter; a missing
        // card and a forbidden one both end in the same access-denied error.
        if(f.Action=="close"&&f.CustomerId>0&&cards.Count!=1)throw new ErpAccessDeniedException();
        // A project filter used for an all-customer close must name an active project of this
        // company, held with HOLDLOCK until the transaction ends.
        if(f.Action=="close"&&f.CustomerId==0&&f.ProjectId is {} project&&(await Read(transaction,"SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Id=@id AND Durumu=0",ct,("@id",project))).Count!=1)throw new Allevik.Platform.Application.CardRuleException("Aktif cari proje kodu seçin.");
        // Loads every movement of the selected cards, with display labels for type and module and
        // a HasDepartment flag, under UPDLOCK and HOLDLOCK. Card ids travel as one XML parameter,
        // and TOP(100001) again reads one row past the limit.
        var rows=await Read(transaction,SqlXmlList.Materialize("@customers")+$"SELECT TOP(100001) h.*,c.Kodu CKodu,c.Adi CAdi,d.MerkezBankasıKodu DovizTuruYazi,p.Kodu ProjeKodu,p.Adi ProjeAdi,s.Kodu PKodu,s.Adi PAdi,CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END TuruSozel,CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 10 THEN N'Demirbaş' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' WHEN 26 THEN N'CRM' WHEN 31 THEN N'Dental Klinik' WHEN 38 THEN N'Dekont' ELSE N'' END HareketModulSozel,{CustomerMovementSqlPresentation.Foreign("Borc","DovizTuru","DovizTutar")} DovizBorc,{CustomerMovementSqlPresentation.Foreign("Alacak","DovizTuru","DovizTutar")} DovizAlacak,CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.Bolumler b WHERE b.SirketKodu=h.SirketKodu AND b.BolumKodu=h.BolumKodu) THEN 1 ELSE 0 END AS bit) HasDepartment FROM dbo.CariHareketleri h WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=h.SirketKodu LEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=h.PlasiyerId AND s.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company AND EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@customers")} WHERE CONVERT(int,xmlValues.value)=h.CariId) ORDER BY h.ID",ct,("@customers",SqlXmlList.Serialize(cards.Select(r=>I(r,"CariId")))));
        // A repeated movement ID means a join multiplied a row. Like overflow, it aborts the whole
        // run with nothing written.
        if(rows.Count>100000||rows.Select(r=>I(r,"ID")).Distinct().Count()!=rows.Count)throw new Allevik.Platform.Application.CardRuleException("Hareket sınırı veya tekrarlanan kart ilişkisi var; kısmi kayıt yapılmadı.",409);
        // Keeps only movements of cards that passed Allowed and are visible. visibleIds is used
        // later to refuse undoing links whose other side the user cannot see.
        var ids=cards.Select(r=>I(r,"CariId")).ToHashSet();rows=rows.Where(r=>ids.Contains(I(r,"CariId"))&&Visible(r)).ToList();var visibleIds=rows.Select(r=>I(r,"ID")).ToHashSet();
        // Besides this company's links, this also reads links from other companies that point at
        // this company's movements, so the checks below can reject such cross-company links.
        var links=await Read(transaction,"SELECT o.* FROM dbo.CariOzelHesap o WITH(UPDLOCK,HOLDLOCK) WHERE o.SirketKodu=@company OR EXISTS(SELECT 1 FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND (h.ID=o.CariHareketBorcId OR h.ID=o.CariHareketAlacakId)) ORDER BY o.Id",ct);
        // Purchase invoices in dispute with payment blocked; Movement marks matching invoice
        // movements as locked.
        var blocks=await Read(transaction,"SELECT BelgeId FROM dbo.AlisFaturaUyusmazlik WITH(HOLDLOCK) WHERE SirketKodu=@company AND OdemeBloklu=1",ct);var blocked=blocks.Select(r=>I(r,"BelgeId")).ToHashSet();
        // Date-lock periods for module 2 or for all modules (-1); writes and link changes inside a
        // period are refused.
        var locks=await Read(transaction,"SELECT * FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(2,-1)",ct);
        // The preview token hashes session, access, hidden flag, filter and every row set read
        // above. A change to any card, movement, link, block or lock between preview and execution
        // changes it.
        var version=CashCardStore.Version(new{session.Company,session.CompanyId,session.UserId,session.Access,hidden=showHidden,f,cards,rows,links,blocks,locks});
        // Execution needs both explicit confirmation and the exact token the preview returned,
        // otherwise 409 and nothing is written.
        if(execute&&(!input.Confirmed||input.Version!=version))throw new Allevik.Platform.Application.CardRuleException("Kapatma kapsamı, hareketler veya bağlantılar değişti. Önizlemeyi yenileyin.",409);
        // Turns a row into the rule engine's movement record. A null DovizTuru stays null rather
        // than 0, and the locked flag is true only for module 3, types 21 to 24, whose document is
        // payment-blocked.
        Allevik.Platform.Application.AutomaticClosingMovement Movement(Dictionary<string,object> r){
            int id=I(r,"ID");decimal debit=N(r,"Borc"),credit=N(r,"Alacak"),amount=N(r,"Tutar");decimal? foreign=D(r,"DovizTutar");int? cur=r.GetValueOrDefault("DovizTuru") is null?null:I(r,"DovizTuru");decimal? rate=D(r,"DovizKuru");var date=r.GetValueOrDefault("Tarih") as DateTime?;
            // A dateless movement cannot be ordered or checked against lock periods, so it aborts
            // the run. Because Eligible calls Movement on every scoped row, one such row stops all
            // cards.
            if(date is not {} transactionDate)throw new Allevik.Platform.Application.CardRuleException("Tarihsiz cari hareketi var; işlem yapılmadı.",409);
            var due=r.GetValueOrDefault("Vade") as DateTime?;decimal? open=D(r,"AcikTutar"),special=D(r,"AcikTutarOzelHesap");bool hidden=r.GetValueOrDefault("GizliBelge") is true;
            bool locked=I(r,"HareketModul")==3&&I(r,"Turu") is >=21 and <=24&&blocked.Contains(I(r,"HareketBelgeId"));
            return new Allevik.Platform.Application.AutomaticClosingMovement(id,debit,credit,amount,foreign,cur,rate,transactionDate,due,open,special,hidden,locked,r.GetValueOrDefault("HasDepartment") is true&&I(r,"GirisCikisKodu")!=0&&(N(r,"Borc")>0||N(r,"Alacak")>0));}
        // Defers to the rule record's own Eligible property.
        bool Eligible(Dictionary<string,object> r)=>Movement(r).Eligible;
        var output=new List<Dictionary<string,object?>>();var customers=new List<object>();int changed=0,linkCount=0,removed=0;
        foreach(var card in cards){
            // Cards with no visible movements are skipped and do not appear in the customers
            // summary.
            var customer=I(card,"CariId");var scoped=rows.Where(r=>I(r,"CariId")==customer).ToArray();if(scoped.Length==0)continue;
            var byId=scoped.ToDictionary(r=>I(r,"ID"));
            // Missing options mean every option is off.
            var o=f.Options??new Allevik.Platform.Application.AutomaticSpecialClosingOptions(false,false,false,false,false,false);
            // Copies each eligible row and fills gaps for grid ordering. A null due date takes the
            // transaction date, and a null open amount takes Tutar when Related is on, else 0. The
            // special open amount then falls back to Tutar or to that open amount. The Onceki
            // fields keep the stored values, nulls included.
            var selection=scoped.Where(Eligible).Select(r=>
            {
                var a=new Dictionary<string,object>(r);
                a["Vade"]??=a["Tarih"];
                a["AcikTutar"]??=o.Related?N(r,"Tutar"):0m;
                a["AcikTutarOzelHesap"]??=o.Related?N(r,"Tutar"):a["AcikTutar"];
                a["OncekiAcikTutar"]=r["AcikTutar"];
                a["OncekiOzelTutar"]=r["AcikTutarOzelHesap"];
                return a;
            }).OrderBy(r=>o.ByDue?Convert.ToDateTime(r["Vade"]):Convert.ToDateTime(r["Tarih"])).ThenBy(r=>I(r,"ID")).ToArray();
            // Splits the selection into debit (Borc>0) or credit (Alacak>0) rows, applies the
            // client's grid sort, search and filters through GridRecordQuery.Apply, and returns
            // the IDs in that order. A row with both amounts positive appears on both sides.
            int[] Records(bool debit,Allevik.Platform.Application.AutomaticClosingGridView? view)=>Allevik.Platform.Application.GridRecordQuery.Apply(selection.Where(r=>N(r,debit?"Borc":"Alacak")>0),GridFields,view?.Sort,view?.Descending??false,view?.Search,view?.Filters).Select(r=>I(r,"ID")).ToArray();
            // The client's grid views shape the record order only when closing with Related on;
            // reset or non-related closes use the default order.
            int[] debitRecords=Records(true,f.Action=="close"&&o.Related?f.DebitView:null);
            int[] creditRecords=Records(false,f.Action=="close"&&o.Related?f.CreditView:null);
            var debitIds=debitRecords.ToHashSet();var creditIds=creditRecords.ToHashSet();
            // Existing links of this card that touch any selected movement on either side; they go
            // to Build as the links already in place.
            var cs=links.Where(l=>I(l,"CariId")==customer&&(debitIds.Contains(I(l,"CariHareketBorcId"))||creditIds.Contains(I(l,"CariHareketAlacakId")))).ToArray();
            // When closing resets links first, every such link must have both movements within
            // this card's visible rows and belong to the session company, or nothing is undone.
            if(f.Action=="close"&&o.Related&&o.ResetBefore&&cs.Any(l=>!byId.ContainsKey(I(l,"CariHareketBorcId"))||!byId.ContainsKey(I(l,"CariHareketAlacakId"))||Convert.ToString(l["SirketKodu"])!=session.Company))throw new Allevik.Platform.Application.CardRuleException("Geri alınacak bağlantının iki hareketi de şirket/cari erişim kapsamında olmalı.",409);
            // Only movements in the selected debit or credit lists are eligible for the rules,
            // overriding the record's own flag. The card's currency goes along as null when the
            // card has none.
            var plan=Allevik.Platform.Application.AutomaticSpecialClosingRules.Build(scoped.Select(r=>Movement(r) with{Eligible=debitIds.Contains(I(r,"ID"))||creditIds.Contains(I(r,"ID"))}).ToArray(),card.GetValueOrDefault("DovizTuru") is null?null:I(card,"DovizTuru"),f,debitRecords,creditRecords,cs.Select(l=>new Allevik.Platform.Application.AutomaticClosingLink(I(l,"CariHareketBorcId"),I(l,"CariHareketAlacakId"),N(l,"Tutar"),D(l,"DovizliTutar"))).ToArray());
            var writes=new List<(int Id,Dictionary<string,object?> Values)>();
            foreach(var change in plan.Changes){
                var original=byId[change.Id];var values=new Dictionary<string,object?>();
                // Closing may change the open amount and due date, while reset touches only the
                // special open amount and foreign amount. A field is written only when its new
                // value differs from the stored one.
                if(f.Action=="close"){void Add(string field,object value){if(!object.Equals(original.GetValueOrDefault(field),value))values[field]=value;}Add("AcikTutar",change.Open);Add("Vade",change.Due);}
                void AddSpecial(string field,object value){if(!object.Equals(original.GetValueOrDefault(field),value))values[field]=value;}AddSpecial("AcikTutarOzelHesap",change.SpecialOpen);AddSpecial("DovizTutar",change.Foreign);
                if(values.Count>0){
                    // A change that writes something, carries a due date and has a transaction
                    // date inside any lock period aborts the whole run with a 409.
                    if(locks.Any(l=>change.Due!=default&&Convert.ToDateTime(l["Baslangic"])<=Convert.ToDateTime(original["Tarih"])&&Convert.ToDateTime(l["Bitis"])>=Convert.ToDateTime(original["Tarih"])))throw new Allevik.Platform.Application.CardRuleException("Cari işlem tarihi kilitli; kapatma yapılmadı.",409);
                    writes.Add((change.Id,values));
                }
                // Every planned change gets a preview row, even when nothing differs: the stored
                // row plus id, the prior open amounts and any new values laid over it.
                var preview=new Dictionary<string,object?>(original){["id"]=change.Id,["OncekiAcikTutar"]=original.GetValueOrDefault("AcikTutar"),["OncekiOzelTutar"]=original.GetValueOrDefault("AcikTutarOzelHesap")};
                foreach(var value in values)preview[value.Key]=value.Value;output.Add(preview);
            }
            // When the plan deletes links, reset removes every link of the card, while close
            // removes only links touching a selected movement.
            var deletions=plan.DeleteLinks?links.Where(l=>I(l,"CariId")==customer&&(f.Action=="reset"||debitIds.Contains(I(l,"CariHareketBorcId"))||creditIds.Contains(I(l,"CariHareketAlacakId")))).ToArray():Array.Empty<Dictionary<string,object>>();
            // Refuses when any link of another company points at this card or its movements, since
            // deleting only this company's links would leave it behind.
            if(plan.DeleteLinks&&links.Any(r=>Convert.ToString(r.GetValueOrDefault("SirketKodu"))!=session.Company&&(I(r,"CariId")==customer||byId.ContainsKey(I(r,"CariHareketBorcId"))||byId.ContainsKey(I(r,"CariHareketAlacakId")))))throw new Allevik.Platform.Application.CardRuleException("Kapatma bağlantısının şirket kapsamı uyuşmuyor.",409);
            // Each link to delete must have both movements visible to the user and inside this
            // card.
            if(deletions.Any(l=>!visibleIds.Contains(I(l,"CariHareketBorcId"))||!visibleIds.Contains(I(l,"CariHareketAlacakId"))||!byId.ContainsKey(I(l,"CariHareketBorcId"))||!byId.ContainsKey(I(l,"CariHareketAlacakId"))))throw new Allevik.Platform.Application.CardRuleException("Kapatma bağlantısının iki hareketi de erişim kapsamında olmalı; geri alma yapılmadı.",409);
            // A link filed under another card but pointing at this card's movements also blocks
            // deletion, since removing this card's links would not clear it.
            if(plan.DeleteLinks&&links.Any(r=>I(r,"CariId")!=customer&&(byId.ContainsKey(I(r,"CariHareketBorcId"))||byId.ContainsKey(I(r,"CariHareketAlacakId")))))throw new Allevik.Platform.Application.CardRuleException("Kapatma bağlantısının cari kapsamı uyuşmuyor.",409);
            // Each movement touched by a deleted or newly created link is checked against the lock
            // periods, so links never change around a locked date.
            foreach(var id in deletions.SelectMany(l=>new[]{I(l,"CariHareketBorcId"),I(l,"CariHareketAlacakId")}).Concat(plan.Links.SelectMany(l=>new[]{l.DebitId,l.CreditId})).Distinct())if(locks.Any(l=>Convert.ToDateTime(l["Baslangic"])<=Convert.ToDateTime(byId[id]["Tarih"])&&Convert.ToDateTime(l["Bitis"])>=Convert.ToDateTime(byId[id]["Tarih"])))throw new Allevik.Platform.Application.CardRuleException("Cari işlem tarihi kilitli; bağlantılar değiştirilmedi.",409);
            // Totals are counted in preview too, so the preview reports what execution would do.
            changed+=writes.Count;linkCount+=plan.Links.Length;removed+=deletions.Length;
            customers.Add(new{CustomerId=customer,CustomerCode=card.GetValueOrDefault("Kodu"),CustomerName=card.GetValueOrDefault("Adi"),Changed=writes.Count,Linked=plan.Links.Length,Removed=deletions.Length});
            // All checks for this card have passed before any write. If a later card throws, the
            // transaction is disposed uncommitted, so earlier cards' writes are rolled back.
            if(!execute)continue;
            foreach(var write in writes)await Write(transaction,"CariHareketleri","ID",write.Id,write.Values,ct);
            // The company condition in the DELETE scopes the delete to the session company,
            // whatever the link row holds.
            foreach(var d in deletions){await using var c=new SqlCommand("DELETE dbo.CariOzelHesap WHERE Id=@id AND SirketKodu=@company",db,transaction){CommandTimeout=commandTimeout};c.Parameters.AddWithValue("@id",I(d,"Id"));c.Parameters.AddWithValue("@company",session.Company);await c.ExecuteNonQueryAsync(ct);}
            // New link rows take department, rate and currency from the credit movement; id 0
            // makes Write insert.
            foreach(var l in plan.Links){var credit=byId[l.CreditId];await Write(transaction,"CariOzelHesap","Id",0,new(){["SirketKodu"]=session.Company,["BolumKodu"]=credit["BolumKodu"],["CariId"]=customer,["CariHareketBorcId"]=l.DebitId,["CariHareketAlacakId"]=l.CreditId,["Tutar"]=l.Amount,["DovizKuru"]=credit["DovizKuru"],["DovizTuru"]=credit["DovizTuru"],["DovizliTutar"]=l.Foreign},ct);}
            // Writes one business-log entry per card that had any write, link or deletion, with
            // the action and the three counts.
            if((writes.Count+plan.Links.Length+deletions.Length)>0)await ErpBusinessLog.Write(db,transaction,commandTimeout,session.Company,session.UserId,session.UserName,2,13,customer,$"Otomatik özel hesap {f.Action} · {writes.Count} hareket · {plan.Links.Length} bağlantı · {deletions.Length} geri alma",false,ct);
        }
        await transaction.CommitAsync(ct);return new{version,movements=output,customers,changed,linked=linkCount,removed,executed=execute};
    }
    /// <summary>
    /// Maps each grid column to "number" or "text" for GridRecordQuery. Sorting, searching and
    /// filtering use only these names, the Onceki fields included.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> GridFields="ID,Borc,Alacak,Tutar,AcikTutar,AcikTutarOzelHesap,DovizTutar,DovizKuru,DovizBorc,DovizAlacak,DovizliBakiye,PlasiyerId,Turu,HareketModul,HareketBelgeId,OncekiAcikTutar,OncekiOzelTutar".Split(',').Select(f=>new KeyValuePair<string,string>(f,"number")).Concat("Tarih,Vade,No,CKodu,CAdi,Aciklama,PKodu,PAdi,TuruSozel,HareketModulSozel,DovizTuruYazi,GizliBelge,ProjeKodu,ProjeAdi,OdemePlanlandi,OdemePlanlananTarih".Split(',').Select(f=>new KeyValuePair<string,string>(f,"text"))).ToDictionary(p=>p.Key,p=>p.Value);
}
