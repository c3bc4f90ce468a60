/*
 * Creates production work orders for chosen lines of a product tree inside one serializable
 * transaction, and holds helpers for building cost data. Work validates the request and checks the
 * tree version. For each selected line it resolves the unit and quality set, then writes one work
 * order through ProductTreeWorkOrderWriter. It then stamps the tree as modified, audits and
 * commits, rolling back if anything throws. LoadGraph recursively gathers a material's simple
 * recipe and operations into a cost graph, and AddRate caches currency rates by day and currency.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed partial class ProductTreeStore
{
 internal async Task<object?> Work(int id,TreeWorkRequest input,CancellationToken ct)
 {
  // Rejects another scope, an empty selection, more than 10000 selections, repeated line ids, and
  // a timing outside 0 to 2, since timing later indexes a three-entry description array.
  if(input.Scope!=context.Scope||input.Selected==null||input.Selected.Length==0||input.Selected.Length>10000
   ||input.Selected.Select(r=>r.LineId).Distinct().Count()!=input.Selected.Length
   ||input.Timing is<0 or>2)throw new ArgumentException("İş emri seçimlerini kontrol edin.");
  var db=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  using var t=(SqlTransaction)db;
  try{
   var root=await Raw(id,t,ct);
   // The version the client saw must match the stored tree, so orders are never built from a tree
   // that changed after the list was opened.
   if(SectoralDefinitionStore.Version(root)!=input.Version)throw new CardRuleException("Ürün ağacı değişti. İş emri listesini yeniden açın.");
   var rows=await WorkRows(id,root,t,ct);var result=new List<int>();
   foreach(var selected in input.Selected){
    // A line id missing from the tree's work rows raises access denied rather than a validation
    // error.
    var row=rows.SingleOrDefault(r=>I(r,"id")==selected.LineId)??throw new ErpAccessDeniedException();
    if(I(row,"treeId")==0)throw new CardRuleException("Seçili malzemenin aktif ürün ağacı yok.");
    // Invariant culture means "2.5" parses while "2,5" does not; zero or negative quantities are
    // refused.
    if(!decimal.TryParse(selected.Quantity,NumberStyles.Number,CultureInfo.InvariantCulture,out var quantity)||quantity<=0)throw new ArgumentException("İş emri miktarı sıfırdan büyük olmalıdır.");
    var source=await Raw(I(row,"treeId"),t,ct);
    var item=await Material(I(row,"materialId"),t,ct);
    // A stored sequence of 0 is sent as 1, and a non-positive factor is sent as null.
    var unit=InvoiceUnits.Resolve(item,new InvoiceLineInput(0,I(row,"materialId"),S(row,"unit"),quantity,0m,0m,Array.Empty<decimal>(),"",I(row,"sequence")==0?1:I(row,"sequence"),N(row,"factor")>0?N(row,"factor"):(decimal?)null,null,null,null,0,null,null,null,null,null,null,null,null,null));
    // A request quality id of zero or less falls back to the source tree header's end-product set.
    var qualityId=input.QualityId>0?input.QualityId:I(source.Header,"SonUrunKaliteKontrolSetiId");
    await Ref(t,"UretimKaliteKontrolKriterleri","Id",qualityId,ct);
    var now=DateTime.Now;
    // AnaMiktari is the base-unit amount, e.g. quantity 3 with factor 12 gives 36. Serial lots are
    // also forced when the material has lot, technical-service or serial-number tracking.
    var values=new Dictionary<string,object?>{{"SirketKodu",context.Company},{"MalzemeId",I(row,"materialId")},{"Aciklama",input.Description},{"AnaMiktari",quantity*unit.Factor},{"Miktar",quantity},{"Brm",unit.Name},{"BrmSira",unit.Sequence},{"BrmCarpani",unit.Factor},{"Tarih",now},{"UrunAgaciId",I(row,"treeId")},{"Durumu",0},{"AnaUrunAgacId",id},{"Acil",input.Urgent},{"ZamanAtamasiTuru",input.Timing},{"ZamanAtamasiAciklama",new[]{"Acil İşlemlerden Sonra","Normal Zaman","Hemen"}[input.Timing]},{"SeriliLotOlusacak",input.SerialLot||item.GetValueOrDefault("LotTakibi")is true||item.GetValueOrDefault("TeknikServisTakipli")is true||item.GetValueOrDefault("SeriNoZorunlu")is true},{"KaliteKontrolVar",input.Quality||qualityId>0},{"KaliteKontrolDinamikId",qualityId>0?qualityId:null},{"PlanlamaId",0},{"EklemeZamani",now},{"EkleyenKullaniciAdi",context.Name+" · Web App"},{"EkleyenKullaniciId",context.UserId}};
    result.Add(await new ProductTreeWorkOrderWriter(connection,new ProductTreeWorkContext(context.Company,context.UserId,context.Name,context.Login,S(root.Header,"BolumKodu")),timeout).Create(t,values,source.Header,async mid=>{await Material(mid,t,ct);},true,ct));
   }
   // The parent tree's change stamp is written only after every order succeeds.
   await Write(t,"UrunAgaclari",id,new Dictionary<string,object?>{{"Degistiren",context.Login},{"DegistirenAdiSoyadi",context.Name+" · Web App"},{"DegistirmeTarihi",DateTime.Now}},ct);
   await Audit(t,id,root.Header,"İş Emri Oluştur",ct);await t.CommitAsync(ct);return new{ids=result};
  }catch{await t.RollbackAsync(CancellationToken.None);throw;}
 }
 static readonly ErpCardAttachmentSchema OperationFilesSchema=new("UrunAgaciOperasyonResimleri","UrunAgaciOperasyonDokumanBelge","UrunAgacOperasyonId",false,false,"operasyon-resim");
 /// <summary>
 /// Round-trips through JSON, so row column names must match T's property names.
 /// </summary>
 internal static T FromRow<T>(Dictionary<string, object?> row)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(row))!;
 internal static decimal? OptionalDecimal(Dictionary<string,object?>r,string field)=>r.GetValueOrDefault(field) is not { } value?null:Convert.ToDecimal(value);
 internal static decimal? DecimalOrNull(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key) is not { } value?null:Convert.ToDecimal(value);
 async Task AddRate(DateTime date,int currency,ProductTreeCostEngine.Prices prices,SqlTransaction t,CancellationToken ct)
 {
  var key=(date.Date,currency);
  // Only the first call for a given day and currency reads the rate; later calls reuse the stored
  // value.
  if(!prices.Rates.ContainsKey(key))prices.Rates[key]=(await ErpCurrencyRateReader.Read(connection,t,context.Company,currency,date,true,10,timeout,ct)).Value;
 }
 async Task LoadGraph(int mid,HashSet<int> opIds,HashSet<int> treeIds,Dictionary<int,Dictionary<string,object?>> materials,ProductTreeCostEngine.Erp_EntitiyEntities graph,SqlTransaction t,CancellationToken ct)
 {
  // Already visited materials return at once, which stops recipe cycles and loads shared materials
  // once.
  if(materials.ContainsKey(mid))return;
  var material=await Material(mid,t,ct);materials[mid]=material;graph.Malzemeler.Add(FromRow<ProductTreeCostEngine.Malzeme>(material));
  // The limit is checked after adding, so the 10001st distinct material fails the whole load.
  if(materials.Count>10000)throw new CardRuleException("Maliyet ağacı malzeme sınırını aşıyor.");
  // HOLDLOCK keeps the read recipe rows locked until the transaction ends.
  foreach(var r in await Rows(t,"SELECT * FROM dbo.MalzemeBasitRecete WITH(HOLDLOCK) WHERE MalzemeId=@id",ct,("@id",mid))){
   graph.MalzemeBasitRecete.Add(FromRow<ProductTreeCostEngine.MalzemeBasitRecete>(r));
   if(I(r,"ReceteMalzemeId")>0)await LoadGraph(I(r,"ReceteMalzemeId"),opIds,treeIds,materials,graph,t,ct);
  }
  foreach(var r in await Rows(t,"SELECT * FROM dbo.MalzemeBasitOperasyon WITH(HOLDLOCK) WHERE MalzemeId=@id",ct,("@id",mid))){
   graph.MalzemeBasitOperasyon.Add(FromRow<ProductTreeCostEngine.MalzemeBasitOperasyon>(r));await LoadOperation(I(r,"OperasyonId"),opIds,treeIds,materials,graph,t,ct);
  }
 }
}
