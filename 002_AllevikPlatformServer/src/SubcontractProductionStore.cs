/*
 * Reads and writes subcontract production tracking records (dbo.FasonTakibi) and their dispatch
 * and return movements (dbo.FasonHareketleri) for one company and user context. Every read first
 * locks the header, its movements and each referenced material, customer, warehouse, operation and
 * work order, and checks them against the user's access scope, so data from another company or
 * outside the user's scope is never shown. List, Open, RecordInfo and Save each run inside one
 * serializable transaction. Save compares the client's version token with a freshly locked
 * Snapshot, applies one action, recomputes the state, writes the header and adds an audit log
 * entry before commit.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using AllevikRules = Allevik.Platform.Application.SubcontractProductionRules;
namespace Allevik.Platform.Server;
/// <summary>
/// Holds one open connection plus the caller's company, scope, price right and access codes; the
/// transactions below are started on this shared connection and committed before each method
/// returns.
/// </summary>
internal sealed class SubcontractProductionStore(SqlConnection connection, ProductionDocumentContext context,int timeout)
{
 private readonly SqlConnection _connection=connection;
 private readonly ProductionDocumentContext _context=context;
 private readonly int _timeout=timeout;
 /// <summary>
 /// Save compares this scope token with the one the client sends back, so a screen opened under
 /// another user or company session is rejected.
 /// </summary>
 internal string ScopeValue=>_context.Scope;
 internal bool CanPrices=>_context.CanPrices;
 /// <summary>
 /// Column readers shared with ProductionRecipeStore; they let missing or null columns be read as
 /// plain values by the comparisons and sums below.
 /// </summary>
 private static int I(IReadOnlyDictionary<string,object>r,string k)=>ProductionRecipeStore.I(r,k);
 private static decimal N(IReadOnlyDictionary<string,object>r,string k)=>ProductionRecipeStore.N(r,k);
 private static string S(IReadOnlyDictionary<string,object>r,string k)=>ProductionRecipeStore.S(r,k);
 /// <summary>
 /// Passing a null transaction, as Options does, runs the query outside any transaction.
 /// </summary>
 private Task<List<Dictionary<string,object>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params(string Name,object? Value)[] args)=>SqlRowReader.Read(_connection,t,sql,_timeout,ct,args);
 /// <summary>
 /// A row passes when its YetkiKodu and BolumKodu fall inside the user's authorization codes and
 /// departments, or when the user is unrestricted.
 /// </summary>
 private bool Allowed(IReadOnlyDictionary<string,object>r)=>Allevik.Platform.Application.MaterialCardRules.InScope(_context.Access.Unrestricted,_context.Access.Codes,_context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"));
 private async Task<Dictionary<string,object>>Reference(string table,string key,int id,SqlTransaction t,CancellationToken ct)
 {
  // The tracking header itself gets UPDLOCK so two saves of the same record queue up instead of
  // deadlocking; other tables only get HOLDLOCK. A missing row and a row of another company both
  // throw the same access-denied error, so the caller cannot tell them apart.
  string hint=table=="FasonTakibi"?"UPDLOCK,HOLDLOCK":"HOLDLOCK";var rows=await Rows(t,$"SELECT * FROM dbo.[{table}] WITH({hint}) WHERE [{key}]=@id AND SirketKodu=@c",ct,("@id",id),("@c",_context.Company));var r=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
  // Customers also fail when their Turu type is in the user's hidden-types set.
  if(!Allowed(r)||(table=="Cariler"&&_context.Access.HiddenTypes.Contains((short)I(r,"Turu"))))throw new ErpAccessDeniedException();return r;
 }
 private async Task<Dictionary<string,object>>ExistingReference(string table,string key,int id,SqlTransaction t,CancellationToken ct)
 {
  // Checks existence without the company filter: no row at all returns an empty dictionary, so
  // dangling ids are tolerated, while a row that exists under another company or outside scope
  // still throws through Reference.
  var rows=await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id",ct,("@id",id));return rows.Count==0?new(): await Reference(table,key,id,t,ct);
 }
 /// <summary>
 /// Builds the locked snapshot that every display and write of a single record starts from.
 /// </summary>
 internal async Task<Snapshot>Read(int id,SqlTransaction t,CancellationToken ct)
 {
  // The loaded references are thrown away; these calls exist only to lock the linked rows and to
  // throw if any of them is out of scope.
  var h=await Reference("FasonTakibi","Id",id,t,ct);await ExistingReference("Malzemeler","MalzemeId",I(h,"MalzemeId"),t,ct);
  // Optional links are checked only when their id is above zero.
  if(I(h,"CariId")>0)await ExistingReference("Cariler","CariId",I(h,"CariId"),t,ct);if(I(h,"AmbarId")>0)await ExistingReference("MalzemeAmbarlari","ID",I(h,"AmbarId"),t,ct);if(I(h,"OperasyonId")>0)await ExistingReference("UretimOperasyonlari","Id",I(h,"OperasyonId"),t,ct);if(I(h,"AnaUrunAgaciIsEmriId")>0)await ExistingReference("UrunAgacIsemirleri","Id",I(h,"AnaUrunAgaciIsEmriId"),t,ct);
  var all=await Rows(t,"SELECT * FROM dbo.FasonHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE FasonTakipId=@id ORDER BY Id",ct,("@id",id));
  // One foreign or out-of-scope movement denies the whole record rather than hiding that movement.
  foreach(var m in all)if(S(m,"SirketKodu")!=_context.Company||!Allowed(m))throw new ErpAccessDeniedException();return new(h,all);
 }
 /// <summary>
 /// Adds the codes, names and totals the screen shows to a copy of the header. With references null
 /// each link is fetched and authorized one by one, as in Open; List passes preloaded rows instead.
 /// </summary>
 private async Task<Dictionary<string,object>>Display(Snapshot s,SqlTransaction t,CancellationToken ct,Dictionary<string,Dictionary<int,Dictionary<string,object>>>? references=null)
 {
  async Task<Dictionary<string,object>>BatchReference(string table,string key,int id)=>references==null?await ExistingReference(table,key,id,t,ct):references[table].GetValueOrDefault(id)??new();
  // The code column differs per table: No for work orders and operations, AmbarKodu for
  // warehouses, Kodu for customers. A zero or unknown id gives empty strings.
  var x=new Dictionary<string,object>(s.Header);var material=await BatchReference("Malzemeler","MalzemeId",I(x,"MalzemeId"));x["MalzemeKodu"]=S(material,"Kodu");x["MalzemeAdi"]=S(material,"Adi");foreach(var(table,key,id,code,name)in new[]{("Cariler","CariId",I(x,"CariId"),"CariKodu","CariAdi"),("MalzemeAmbarlari","ID",I(x,"AmbarId"),"AmbarKodu","AmbarAdi"),("UretimOperasyonlari","Id",I(x,"OperasyonId"),"OperasyonNo","OperasyonAdi"),("UrunAgacIsemirleri","Id",I(x,"AnaUrunAgaciIsEmriId"),"IsEmriNo","IsEmriAdi")}){var r=id>0?await BatchReference(table,key,id):new();x[code]=S(r,table=="UrunAgacIsemirleri"||table=="UretimOperasyonlari"?"No":table=="MalzemeAmbarlari"?"AmbarKodu":"Kodu");x[name]=S(r,"Adi");}
  // GirisCikisKodu -1 marks goods sent out and 1 goods coming back; movements with any other code
  // count toward neither total.
  x["ToplamCikanMiktar"]=s.Movements.Where(r=>I(r,"GirisCikisKodu")==-1).Sum(r=>N(r,"AnaMiktar"));x["ToplamGirenMiktar"]=s.Movements.Where(r=>I(r,"GirisCikisKodu")==1).Sum(r=>N(r,"AnaMiktar"));
  // Remaining quantity only subtracts what came back: AnaMiktar 100 with 60 sent and 40 returned
  // gives KalanMiktar 60. Users without the price right get neither the unit price nor the total.
  x["KalanMiktar"]=N(x,"AnaMiktar")-N(x,"ToplamGirenMiktar");x["ToplamTutar"]=N(x,"AnaMiktar")*N(x,"DovizliBirimFiyat");x["version"]=s.Version;x["id"]=x["Id"];if(!_context.CanPrices){x.Remove("DovizliBirimFiyat");x.Remove("ToplamTutar");}return x;
 }
 internal async Task<object>List(int state,CancellationToken ct)
 {if(state<0||state>6)throw new ArgumentException("Geçersiz durum filtresi.");await using DbTransaction tx=await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;
  // The scope subquery repeats the list filter so the batch queries below cover exactly the listed
  // headers.
  const string scope="SELECT Id FROM dbo.FasonTakibi WHERE SirketKodu=@c AND (@state=6 OR Durumu=@state)";var rows=await Rows(t,"SELECT * FROM dbo.FasonTakibi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND (@state=6 OR Durumu=@state) ORDER BY Id DESC",ct,("@c",_context.Company),("@state",state));var result=new List<object>();
  // Authorize every joined record before display.
  var references=new Dictionary<string,Dictionary<int,Dictionary<string,object>>>();var links=new[]{("Malzemeler","MalzemeId","MalzemeId"),("Cariler","CariId","CariId"),("MalzemeAmbarlari","ID","AmbarId"),("UretimOperasyonlari","Id","OperasyonId"),("UrunAgacIsemirleri","Id","AnaUrunAgaciIsEmriId")};
  foreach(var(table,key,column)in links){var related=await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}] IN(SELECT [{column}] FROM dbo.FasonTakibi WHERE Id IN({scope}))",ct,("@c",_context.Company),("@state",state));references[table]=related.ToDictionary(r=>I(r,key));}
  var moves=await Rows(t,$"SELECT * FROM dbo.FasonHareketleri WITH(HOLDLOCK) WHERE FasonTakipId IN({scope}) ORDER BY Id",ct,("@c",_context.Company),("@state",state));
  var byParent=moves.GroupBy(r=>I(r,"FasonTakipId")).ToDictionary(g=>g.Key,g=>g.ToList());
  // Unlike Read, an out-of-scope header, a link from another company or outside scope, or a hidden
  // customer type silently drops the row instead of failing the whole list. A link id with no row
  // is tolerated.
  foreach(var r in rows){if(!Allowed(r))continue;bool blocked=false;foreach(var(table,_, column)in links){var reference=references[table].GetValueOrDefault(I(r,column));if(reference!=null&&(S(reference,"SirketKodu")!=_context.Company||!Allowed(reference)||(table=="Cariler"&&_context.Access.HiddenTypes.Contains((short)I(reference,"Turu")))))blocked=true;}
   // Headers without movements get an empty list, so their totals are zero.
   if(blocked)continue;var all=byParent.GetValueOrDefault(I(r,"Id"))??[];if(all.Any(m=>S(m,"SirketKodu")!=_context.Company||!Allowed(m)))continue;result.Add(await Display(new(r,all),t,ct,references));}
  await tx.CommitAsync(ct);return result;
 }
 internal async Task<object>Open(int id,CancellationToken ct)
 {
  // Displayed totals and the next quantities must come from one isolated
  // movement snapshot, so re-read/display with the open transaction.
  await using var tx=await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;var s=await Read(id,t,ct);var display=await Display(s,t,ct);var moves=s.Movements.Select(r=>{var row=new Dictionary<string,object>(r){["id"]=r["Id"],["GirisCikisYazi"]=I(r,"GirisCikisKodu")==1?"Giriş":I(r,"GirisCikisKodu")==-1?"Çıkış":"",["Giren"]=I(r,"GirisCikisKodu")==1?r.GetValueOrDefault("AnaMiktar"):null,["Cikan"]=I(r,"GirisCikisKodu")==-1?r.GetValueOrDefault("AnaMiktar"):null};return row;}).OrderByDescending(r=>r.GetValueOrDefault("Tarih")).ThenByDescending(r=>I(r,"Id")).ToArray();await tx.CommitAsync(ct);
  // Remaining dispatch and return quantities come from the shared rules using the same snapshot
  // sums that Save later checks against.
  return new{scope=_context.Scope,version=s.Version,header=display,movements=moves,sent=s.Sent,returned=s.Returned,waste=s.Waste,dispatchRemaining=AllevikRules.DispatchRemaining(N(s.Header,"AnaMiktar"),s.Sent,s.Returned),returnRemaining=AllevikRules.ReturnRemaining(s.Sent,s.Returned,s.Waste)};
 }
 private async Task<int>Write(SqlTransaction t,string table,int id,Dictionary<string,object>v,CancellationToken ct)
 {var schema=await SqlRecordSchema.Read(_connection,t,table,_timeout,ct);SqlRecordSchema.Validate(schema,v,id==0);return await SqlRecordWriter.Write(_connection,t,table,"Id",id,v,_timeout,ct);}
 /// <summary>
 /// Insert stamps fill the Ekleyen columns and update stamps the Degistiren columns, using local
 /// server time.
 /// </summary>
 private void Stamp(Dictionary<string,object>v,bool create=false){v[create?"Ekleyen":"Degistiren"]=_context.Login;v[create?"EkleyenAdiSoyadi":"DegistirenAdiSoyadi"]=_context.Name+" · Web App";v[create?"EklemeTarihi":"DegistirmeTarihi"]=DateTime.Now;}
 /// <summary>
 /// Writes one business log entry. With deleted set, date, document number, type, quantity, unit,
 /// description and amount come from that movement, while the tracking number and price still come
 /// from the header.
 /// </summary>
 private async Task Audit(SqlTransaction t,Snapshot s,string action,CancellationToken ct,Dictionary<string,object>? deleted=null)
 {
  var mat=await ExistingReference("Malzemeler","MalzemeId",I(s.Header,"MalzemeId"),t,ct);var customer=I(s.Header,"CariId")>0?await ExistingReference("Cariler","CariId",I(s.Header,"CariId"),t,ct):new();
  // Labels the amount with the central bank code, falling back to the numeric currency id when the
  // currency row is missing or its code is blank.
  var currency=(await Rows(t,"SELECT [MerkezBankasıKodu] Code FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",I(s.Header,"DovizTuru")))).SingleOrDefault();var code=currency==null||string.IsNullOrWhiteSpace(S(currency,"Code"))?"Döviz türü "+I(s.Header,"DovizTuru"):S(currency,"Code");var h=deleted??s.Header;
  // The two numbers passed here are the same module and program values RecordInfo filters the Log
  // table by; the entry counts as a creation only for the Yeni takip action.
  await ErpBusinessLog.Write(_connection,t,_timeout,_context.Company,_context.UserId,_context.Name,9,17,I(s.Header,"Id"),"Fason Üretim Takibi · "+action,action=="Yeni takip",ct,deleted!=null,null,ErpBusinessLog.Fields(
   ("Tarih",h.GetValueOrDefault(deleted==null?"EklemeTarihi":"Tarih")),("No",S(s.Header,"No")),("Evrak No",S(h,"EvrakNo")),("Tür",deleted==null?"Fason Takibi":S(h,"HareketTuruYazi")),
   ("Malzeme",ErpBusinessLog.RecordName(S(mat,"Kodu"),S(mat,"Adi"))),("Cari",ErpBusinessLog.RecordName(S(customer,"Kodu"),S(customer,"Adi"))),("Miktar",N(h,"Miktar")),("Birim",S(h,"Birim")),
   ("Tutar ("+code+")",N(h,"AnaMiktar")*N(s.Header,"DovizliBirimFiyat")),("Açıklama",S(h,"Aciklama"))));
 }
 internal async Task<object>Options(CancellationToken ct)
 {
  // Operations with a null Aktif count as active; rows outside the user's scope are left out.
  var ops=(await Rows(null,"SELECT * FROM dbo.UretimOperasyonlari WHERE SirketKodu=@c AND ISNULL(Aktif,1)=1 ORDER BY Adi",ct,("@c",_context.Company))).Where(Allowed).Select(r=>new{id=I(r,"Id"),label=S(r,"No")+" · "+S(r,"Adi")});
  var warehouses=(await Rows(null,"SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY Adi",ct,("@c",_context.Company))).Where(Allowed).Select(r=>new{id=I(r,"ID"),label=S(r,"AmbarKodu")+" · "+S(r,"Adi")});
  // Currencies are not scope-filtered and not tied to the company.
  var currencies=await Rows(null,"SELECT DovizTuru id,CONCAT(MerkezBankasıKodu,N' · ',Aciklama) name FROM dbo.Dovizturleri ORDER BY DovizTuru",ct);
  return new{operations=ops,warehouses,currencies};
 }
 internal async Task<object>Lookup(string kind,string search,int page,CancellationToken ct,int size=100,string sort="code",bool descending=false,string? filters=null)
 {
  // Caps search length, page number and page size before any SQL is built.
  if(search.Length>100||page is<1 or>100000||size is<1 or>100)throw new ArgumentException("Geçersiz arama/sayfa.");
  bool materials=kind=="materials";if(!materials&&kind!="customers")throw new ArgumentException("Geçersiz seçim türü.");
  var table=materials?"Malzemeler":"Cariler";using var command=new SqlCommand("",_connection){CommandTimeout=_timeout};
  // Adds the access-scope predicate for alias m to the command; its SQL fragment is spliced into
  // the WHERE below.
  string m=MaterialService.Scope(command,_context.Access,"m");
  // Hidden customer types are numeric values joined straight into the SQL; materials ignore them.
  string scope=materials||_context.Access.HiddenTypes.Count==0?"":" AND m.Turu NOT IN("+string.Join(',',_context.Access.HiddenTypes)+")";
  // Client headers decide the page/filter/sort shape, but every SQL identifier and
  // comparison remains fixed per grid via an explicit allow-list.
  var allowed=(materials?new[]{"code","name","Brm","Kategori","AltKategori","Marka"}:new[]{"code","name"}).ToDictionary(k=>k,_=>"text");
  // The sort name is later bracketed into ORDER BY, so it must be one of the allow-listed columns.
  if(!allowed.ContainsKey(sort))throw new ArgumentException("Geçersiz sıralama.");
  string extra=materials?",m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori":"";
  // An empty search matches everything; otherwise the text must occur in the code and name joined
  // by a space. Customers must also be active.
  string cte="WITH source AS(SELECT m.*,m.["+(materials?"MalzemeId":"CariId")+"] id,m.Kodu code,m.Adi name"+extra+" "+
   "FROM dbo.["+table+"] m "+
   "WHERE m.SirketKodu=@c AND "+m+scope+ " "+(materials?"":"AND m.Aktif=1")+" AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0)) ";
  // Builds the client filters as a WHERE fragment, limited to the allow-listed columns.
  string where=GridSqlFilters.Build(filters,command,allowed);
  command.Parameters.AddWithValue("@c",_context.Company);command.Parameters.AddWithValue("@search",search);
  // The same command runs twice: first this count over the whole filtered set, then the page
  // query, which keeps the earlier parameters.
  command.CommandText=cte+"SELECT COUNT_BIG(*) FROM source WHERE "+where;
  long total=Convert.ToInt64(await command.ExecuteScalarAsync(ct));
  // Page 3 with size 50 skips 100 rows; ordering also by id keeps pages stable when sort values
  // repeat.
  command.Parameters.AddWithValue("@offset",(page-1)*size);command.Parameters.AddWithValue("@size",size);
  command.CommandText=cte+$"SELECT * FROM source WHERE {where} ORDER BY [{sort}] {(descending?"DESC":"ASC")},id OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY";
  // Customers get empty unit and category fields and no units, so both kinds share one row shape.
  var rows=await MaterialService.Read(command,ct);return new{items=rows.Take(100).Select(r=>new Dictionary<string,object?>{["id"]=r["id"],["code"]=r["code"],["name"]=r["name"],["Brm"]=materials?S(r,"Brm1"):"",["Kategori"]=materials?S(r,"Kategorikodu"):"",["AltKategori"]=materials?S(r,"AltKategorikodu"):"",["Marka"]=materials?S(r,"Marka"):"",["units"]=materials?InvoiceUnits.Read(r):Array.Empty<Allevik.Platform.Application.InvoiceUnit>()}),total,page};
 }
 internal async Task<object>RecordInfo(int id,int page,string search,CancellationToken ct)
 {
  // Page and search limits mirror Lookup.
  if(page<1||page>100000||search.Length>100)throw new ArgumentException("Geçersiz geçmiş filtresi.");await using var tx=await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;
  // Read runs first so the user must be allowed to see the record before its log entries are
  // listed.
  var s=await Read(id,t,ct);var rows=await Rows(t,"SELECT * FROM dbo.Log WHERE SirketKodu=@c AND ModuleNo=9 AND ProgramNo=17 AND KayitId=@id AND Header LIKE N'Web App · Fason Üretim Takibi · %' ORDER BY Tarih DESC,Id DESC",ct,("@c",_context.Company),("@id",id));
  // Without the price right, the details text is excluded from the search as well, so amounts
  // cannot be found by searching for them.
  var matched=rows.Where(r=>search==""||(S(r,"Header")+" "+S(r,"KullaniciAdiSoyadi")+(_context.CanPrices?" "+S(r,"Details"):"")).Contains(search,StringComparison.CurrentCultureIgnoreCase)).ToArray();
  // Pages hold 50 entries; details are replaced by a notice when the user lacks the price right.
  var items=matched.Skip((page-1)*50).Take(50).Select(r=>new{id=I(r,"Id"),date=r.GetValueOrDefault("Tarih"),header=S(r,"Header"),user=S(r,"KullaniciAdiSoyadi"),detail=_context.CanPrices?S(r,"Details"):"Tutar içerebilen işlem detayı için yetkiniz bulunmuyor."}).ToArray();await tx.CommitAsync(ct);
  // Total counts only the matched entries; truncated is always true.
  return new{createdByName=S(s.Header,"EkleyenAdiSoyadi"),createdAt=s.Header.GetValueOrDefault("EklemeTarihi"),updatedByName=S(s.Header,"DegistirenAdiSoyadi"),updatedAt=s.Header.GetValueOrDefault("DegistirmeTarihi"),items,total=matched.Length,truncated=true};
 }
 internal async Task<object>Save(SubcontractProductionWrite input,CancellationToken ct)
 {if(input.Scope!=_context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);await using DbTransaction tx=await _connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;
  // Creating needs Id 0 and a positive quantity.
  if(input.Action=="new"){if(input.Id!=0)throw new ArgumentException("Yeni kayıt kimliği geçersiz.");if(input.Quantity<=0)throw new ArgumentException("Miktar sıfırdan büyük olmalıdır.");
   // The requested unit is resolved against the material's units through an invoice line built
   // only for that purpose.
   var material=await Reference("Malzemeler","MalzemeId",input.MaterialId,t,ct);var unit=InvoiceUnits.Resolve(material,new InvoiceLineInput(0,input.MaterialId,input.Unit,input.Quantity,0m,0m,Array.Empty<decimal>(),"",input.UnitSequence,input.UnitFactor,null,null,null,0,null,null,null,null,null,null,null,null,null));
   // An operation is rejected as inactive only when Aktif is explicitly false; a null value
   // passes.
   if(input.OperationId>0){var operation=await Reference("UretimOperasyonlari","Id",input.OperationId,t,ct);if(operation.GetValueOrDefault("Aktif") is bool active&&!active)throw new ArgumentException("Operasyon aktif değil.");}
   if(input.WarehouseId>0)await Reference("MalzemeAmbarlari","ID",input.WarehouseId,t,ct);
   // The new record takes the department from the operational policy, so that department must be
   // inside the user's scope.
   var department=S(_context.Policy,"OperationalDepartment");if(!Allowed(new Dictionary<string,object>{{"BolumKodu",department}}))throw new ErpAccessDeniedException();
   // Generated numbers have one-second resolution, so two creations in the same second get the
   // same number and the second fails the duplicate check.
   string no=string.IsNullOrWhiteSpace(input.No)?"MAN-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"):input.No.Trim();
   // The range lock under serializable isolation keeps two concurrent saves from both claiming the
   // same number.
   var duplicate=await Rows(t,"SELECT Id FROM dbo.FasonTakibi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@no",ct,("@c",_context.Company),("@no",no));if(duplicate.Count>0)throw new CardRuleException("Bu fason takip numarası zaten kullanılıyor.",409);
   // New records start unplanned: no customer, state 0, currency 1 and price 0. AnaMiktar is in
   // the base unit, so 5 units of factor 12 store 60.
   var v=new Dictionary<string,object>{{"SirketKodu",_context.Company},{"BolumKodu",department},{"No",no},{"MalzemeId",input.MaterialId},{"OperasyonId",input.OperationId>0?input.OperationId:null},{"CariId",0},{"Durumu",0},{"DurumYazi",AllevikRules.State(0)},{"Miktar",input.Quantity},{"Birim",unit.Name},{"BirimSira",unit.Sequence},{"BirimCarpan",unit.Factor},{"AnaMiktar",input.Quantity*unit.Factor},{"DovizTuru",1},{"DovizliBirimFiyat",0m},{"AmbarId",input.WarehouseId},{"AnaUrunAgaciIsEmriId",null},{"AnaUrunAgaciIsEmriIdOperasyonId",null},{"Aciklama",input.Description},{"PlanlananTermin",input.Date?.Date}};Stamp(v,true);
   int id=await Write(t,"FasonTakibi",0,v,ct);v["Id"]=id;await Audit(t,new(v,[]),"Yeni takip",ct);await tx.CommitAsync(ct);return new{id,message="Fason takip kaydı oluşturuldu."};
  }
  // Version mismatch means the header or its movements changed since the client loaded them, so
  // nothing is written.
  var s=await Read(input.Id,t,ct);if(s.Version!=input.Version)throw new CardRuleException("Fason kaydı veya hareketleri değişti. Yeniden yükleyin.",409);var h=s.Header;var values=new Dictionary<string,object>();
  switch(input.Action){
   case "description":values["Aciklama"]=input.Description;break;
   // The customer must have Aktif exactly true; a null value fails, unlike operations. The date
   // may be at most 100 days in the past. An unknown currency is still accepted when it equals the
   // one already stored. Price is written only when sent and only with the price right.
   case "plan":{var customer=await Reference("Cariler","CariId",input.CustomerId,t,ct);bool activeCustomer=customer.GetValueOrDefault("Aktif") is bool isActive&&isActive;if(!activeCustomer)throw new ArgumentException("Aktif cari hesap seçiniz.");if(input.Date is not{}||input.Date.Value.Date<DateTime.Today.AddDays(-100))throw new ArgumentException("Planlanan termin tarihini giriniz.");var currencies=await Rows(t,"SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",input.Currency));if(currencies.Count!=1&&input.Currency!=I(h,"DovizTuru"))throw new ArgumentException("Döviz türü bulunamadı.");values["CariId"]=input.CustomerId;values["PlanlananTermin"]=input.Date.Value.Date;values["DovizTuru"]=input.Currency;if(input.Price is not null){if(!_context.CanPrices)throw new ErpAccessDeniedException();values["DovizliBirimFiyat"]=input.Price;}values["Durumu"]=1;break;}
   case "dispatch":case "return":
    // The allowed states for movements are enforced by the shared rules before any input checks.
    AllevikRules.MovementAllowed(I(h,"Durumu"));if(input.Date is not{}||input.Quantity<=0||string.IsNullOrWhiteSpace(input.DocumentNo))throw new ArgumentException("Tarih, pozitif miktar ve evrak no gereklidir.");
    // A header without a unit name and with sequence 0 or 1 uses factor 1; otherwise the stored
    // factor, or 1 when it is null. Quantity 3 with factor 12 moves 36 base units.
    decimal belowFactor=string.IsNullOrWhiteSpace(S(h,"Birim"))&&I(h,"BirimSira") is 0 or 1?1m:(h.GetValueOrDefault("BirimCarpan")==null?1m:N(h,"BirimCarpan"));if(belowFactor<=0)throw new ArgumentException("Kayıtlı birim çarpanı geçersiz.");
    bool returning=input.Action=="return";decimal primary=input.Quantity*belowFactor;
    // Returns must fit what is still out; a dispatch above the remaining quantity needs the excess
    // confirmation, otherwise 409.
    if(returning)AllevikRules.ValidateReturn(s.Sent,s.Returned,primary);
    else if(primary>AllevikRules.DispatchRemaining(N(h,"AnaMiktar"),s.Sent,s.Returned)&&!input.ExcessConfirmed)throw new CardRuleException("Sevk miktarı kalan miktardan fazladır; fazla sevk onayı gereklidir.",409);
    // Returns are type 2 and incoming, dispatches type 1 and outgoing, matching the Snapshot sums
    // and the Display totals. Sequence 0 is stored as 1.
    var movement=new Dictionary<string,object>{{"SirketKodu",_context.Company},{"BolumKodu",S(h,"BolumKodu")},{"FasonTakipId",input.Id},{"HareketTuru",returning?2:1},{"HareketTuruYazi",returning?"Fasondan Gelen":"Fason İşleme Sevk"},{"Tarih",input.Date.Value.Date},{"EvrakNo",input.DocumentNo.Trim()},{"GirisCikisKodu",returning?1:-1},{"Miktar",input.Quantity},{"BirimSira",I(h,"BirimSira")==0?1:I(h,"BirimSira")},{"Birim",S(h,"Birim")},{"BirimCarpan",belowFactor},{"AnaMiktar",primary},{"Faturalandi",false}};
    // Waste and its reason are recorded only on returns.
    if(returning){movement["Aciklama"]=input.Description.Trim();movement["FireMiktari"]=input.Waste;movement["FireNedeni"]=input.WasteReason.Trim();}
    // A dispatch sets state 2; a return sets 4 when nothing remains to come back after adding this
    // return and its waste, else 3.
    Stamp(movement,true);await Write(t,"FasonHareketleri",0,movement,ct);values["Durumu"]=returning?(AllevikRules.ReturnRemaining(s.Sent,s.Returned+primary,s.Waste+input.Waste)<=0?4:3):2;break;
   // The movement must be in the locked snapshot, be a dispatch or return, and not be invoiced.
   // The DELETE is also bound to this parent and company, and any count other than 1 aborts the
   // save.
   case "delete-movement":if(!input.Confirmed)throw new ArgumentException("Hareket silme onayı gereklidir.");var target=s.Movements.SingleOrDefault(r=>I(r,"Id")==input.MovementId)??throw new CardRuleException("Hareket bulunamadı.",409);if(I(target,"HareketTuru") is not(1 or 2))throw new ArgumentException("Yalnız sevk ve gelen hareketleri silinebilir.");if(target.GetValueOrDefault("Faturalandi") is bool invoiced&&invoiced)throw new ArgumentException("Faturalanmış hareket silinemez.");using(var delete=new SqlCommand("DELETE dbo.FasonHareketleri WHERE Id=@id AND FasonTakipId=@parent AND SirketKodu=@c",_connection,t){CommandTimeout=_timeout}){delete.Parameters.AddWithValue("@id",input.MovementId);delete.Parameters.AddWithValue("@parent",input.Id);delete.Parameters.AddWithValue("@c",_context.Company);int changed=await delete.ExecuteNonQueryAsync(ct);if(changed!=1)throw new CardRuleException("Hareket değişti.",409);}
    // The movement's own log entry is written before it leaves the list; removing it then makes
    // Sent, Returned and Waste exclude it when the state is recomputed. The common audit at the
    // end adds a second entry for the header.
    await Audit(t,s,"Hareket silindi",ct,target);s.Movements.Remove(target);values["Durumu"]=AllevikRules.AfterDelete(I(h,"CariId"),s.Sent,s.Returned,s.Waste);break;
   case "complete":case "unplan":case "cancel":case "manual":case "restore":
    // The target state comes from the shared rules, which also get the movement count and the
    // requested state; unplan also clears the customer, price, currency and due date set by plan.
    if(!input.Confirmed)throw new ArgumentException("İşlem onayı gereklidir.");values["Durumu"]=AllevikRules.Command(input.Action,I(h,"Durumu"),s.Movements.Count,input.State);if(input.Action=="unplan"){values["DovizliBirimFiyat"]=0m;values["DovizTuru"]=1;values["PlanlananTermin"]=null;values["CariId"]=0;}break;
   default:throw new ArgumentException("Desteklenmeyen fason işlemi.");}
  // DurumYazi is kept in step with Durumu. The audit uses the snapshot read before this write, so
  // header fields in the log show the values as read.
  if(values.ContainsKey("Durumu"))values["DurumYazi"]=AllevikRules.State(I(values,"Durumu"));Stamp(values);await Write(t,"FasonTakibi",input.Id,values,ct);await Audit(t,s,input.Action,ct);await tx.CommitAsync(ct);return new{id=input.Id,message="Fason işlemi kaydedildi."};
 }
 /// <summary>
 /// Snapshot sums run over its current Movements list: dispatches of 60 and 40 plus one return of
 /// 70 with 5 waste give Sent 100, Returned 70 and Waste 5. Version is the token Save compares with
 /// the client's copy.
 /// </summary>
 internal sealed record Snapshot(Dictionary<string,object> Header,List<Dictionary<string,object>> Movements){internal string Version=>SectoralDefinitionStore.Version(this);internal decimal Sent=>Movements.Where(r=>I(r,"HareketTuru")==1).Sum(r=>N(r,"AnaMiktar"));internal decimal Returned=>Movements.Where(r=>I(r,"HareketTuru")==2).Sum(r=>N(r,"AnaMiktar"));internal decimal Waste=>Movements.Where(r=>I(r,"HareketTuru")==2).Sum(r=>N(r,"FireMiktari"));}
}
