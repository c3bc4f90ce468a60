/*
 * Builds the stock console report for the current company. Read opens one serializable transaction
 * and fills a temp table with at most 10,000 in-scope material ids. It loads their card data and
 * prices, then streams document lines material by material into StockConsoleRules.CalculateItem
 * and summarizes the items. When planning access is given, ReadAvailability reuses that
 * connection, transaction and temp table to load open order lines for StockAvailabilityRules, so
 * it must run before the commit. Small helpers convert row values and turn nulls into defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class StockConsoleStore(FormMenu menu,ErpDatabaseSettings settings) {
 /// <summary>
 /// Materializes each row of the first result set as a column-name dictionary, storing DBNull as
 /// null.
 /// </summary>
 static async Task<List<Dictionary<string,object?>>> ReadRows(SqlCommand q,CancellationToken ct) {var rows=new List<Dictionary<string,object?>>();using var reader=await q.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){var row=new Dictionary<string,object?>();for(var i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);rows.Add(row);}return rows;}
 /// <summary>
 /// Lists the company's warehouses as code and name pairs on a connection of its own.
 /// </summary>
 internal async Task<object> Options(CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await SqlRowReader.Read(c,null,"SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));}
 internal async Task<StockConsoleResult> Read(StockConsoleFilter f,CustomerAccess access,CancellationToken ct,StockAvailabilityAccess? planning=null){
  using var connection=menu.SirketBaglantisiOlustur();
  await connection.OpenAsync(ct);
  // Serializable isolation keeps the materials, prices, movements and orders read by the later
  // commands consistent with each other.
  using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // The temp table exists only on this connection, so later commands join to it instead of
  // repeating the material filter.
  using(var create=new SqlCommand("CREATE TABLE #StockConsoleMaterials(MalzemeId int NOT NULL PRIMARY KEY)",connection,tx)){create.CommandTimeout=settings.CommandTimeoutSeconds;await create.ExecuteNonQueryAsync(ct);}
  using var q=new SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=settings.CommandTimeoutSeconds};
  // @until is the last moment of the To day (23:59:59.990), so movements at any time that day are
  // included. Parameters bound here stay on q for every later command text.
  q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@until",f.To.ToDateTime(new TimeOnly(23,59,59,990)));q.Parameters.AddWithValue("@from",f.CodeFrom);q.Parameters.AddWithValue("@to",f.CodeTo);
  // Any requested warehouse code the company does not have rejects the whole request.
  q.CommandText="SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company";var known=(await ReadRows(q,ct)).Select(x=>Convert.ToString(x["AmbarKodu"])??"").ToArray();if(f.Warehouses.Except(known).Any())throw new ArgumentException("Seçili ambar şirket kapsamında bulunamadı.");
  // The returned condition is spliced into the insert below against alias m.
  var security=MaterialService.Scope(q,access,"m");
  // Category and material-group names come from lookup tables, taking the alphabetically first
  // name when several match. Brand uses the column itself, and any other GroupBy value throws.
  var(group,groupName)=f.GroupBy switch{"category"=>("Kategorikodu","(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu ORDER BY k.Adi)"),"brand"=>("Marka","m.Marka"),"material-group"=>("GrupKodu","(SELECT TOP(1) k.Adi FROM dbo.MalzemeGruplari k WHERE k.SirketKodu=@company AND k.GrupKodu=m.GrupKodu ORDER BY k.Adi)"),_=>throw new ArgumentException("Sınıflandırma geçersiz.")};
  // TOP(10001) lets the cap be detected without loading every match. Status "all" adds no filter,
  // "active" needs Aktif=1, and any other value needs Aktif=0. An empty @from or @to turns the
  // code range off. Each price is the lowest-ID active default-customer price valid at @until.
  q.CommandText=$"""
INSERT INTO #StockConsoleMaterials(MalzemeId)
 SELECT TOP(10001) m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company {(f.Status=="all"?"":"AND m.Aktif="+(f.Status=="active"?"1":"0"))} AND m.Turu NOT IN(4,5,6) AND ISNULL(m.RaporlardaGizle,0)=0
  AND (@from=N'' OR @to=N'' OR m.Kodu BETWEEN @from AND @to) AND {security} ORDER BY m.Kategorikodu,m.Kodu,m.MalzemeId;
SELECT m.MalzemeId,m.Kodu,m.Adi,m.{group} GroupCode,m.Brm1,m.EklemeZamani,
 {groupName} GroupName,
 (SELECT TOP(1) p.Fiyat FROM dbo.Fiyatlar p WHERE p.SirketKodu=@company AND p.MalzemeId=m.MalzemeId AND p.Turu=0 AND p.Aktif=1 AND p.DovizTuru<=1 AND p.CariKodu=N'*' AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.BaslangicTarihi<@until AND p.BitisTarihi>@until ORDER BY p.ID) Sale,
 (SELECT TOP(1) p.Fiyat FROM dbo.Fiyatlar p WHERE p.SirketKodu=@company AND p.MalzemeId=m.MalzemeId AND p.Turu=1 AND p.Aktif=1 AND p.DovizTuru<=1 AND p.CariKodu=N'*' AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.BaslangicTarihi<@until AND p.BitisTarihi>@until ORDER BY p.ID) Purchase
FROM dbo.Malzemeler m JOIN #StockConsoleMaterials selected ON selected.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company ORDER BY m.Kategorikodu,m.Kodu,m.MalzemeId
""";
  // The INSERT yields no result set, so the rows read are those of the SELECT.
  var selected=await ReadRows(q,ct);
  // 10,001 rows means the cap was exceeded, and a 409 is raised instead of a partial report.
  if(selected.Count>10000)throw new CardRuleException("Stok konsolu 10.000 malzeme sınırını aşıyor. Kod aralığını daraltın; kısmi rapor üretilmedi.",409,null);
  // Missing prices become 0. Cards are keyed by id so Flush can look them up.
  var selectedCards=selected.Select(r=>new StockConsoleCard(Convert.ToInt32(r["MalzemeId"]),Convert.ToString(r["Kodu"])??"",Convert.ToString(r["Adi"])??"",Convert.ToString(r["GroupCode"])??"",Convert.ToString(r["GroupName"])??"",Convert.ToString(r["Brm1"])??"",r["EklemeZamani"] as DateTime?,Number(r,"Sale")??0,Number(r,"Purchase")??0)).ToDictionary(x=>x.Id);
  var items=new Dictionary<int,StockConsoleItem>();
  // Ordering by material, date and ID delivers each material's movements together and in time
  // order, which the grouping loop depends on.
  q.CommandText="SELECT h.ID,h.MalzemeId,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.AmbarKodu,\n h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat\nFROM dbo.BelgeDetaylari h JOIN #StockConsoleMaterials m ON m.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@until AND "+MaterialService.MovementScope(q,access)+" ORDER BY h.MalzemeId,h.Tarih,h.ID";
  int? material=null;var history=new List<MaterialCostMovement>();
  // Computes the item for the material collected so far and clears the shared history list for the
  // next one. While material is null it does nothing.
  void Flush(){if(material is int id){ct.ThrowIfCancellationRequested();items.Add(id,StockConsoleRules.CalculateItem(f,selectedCards[id],history));history.Clear();}}
  // SequentialAccess requires columns to be read in ordinal order, which the body does from 0 to
  // 15. A change of id closes the previous material.
  using(var reader=await q.ExecuteReaderAsync(CommandBehavior.SequentialAccess,ct))while(await reader.ReadAsync(ct)){var movementId=Convert.ToInt64(reader.GetValue(0));var id=reader.GetInt32(1);if(material!=id){Flush();material=id;}
   // A null warehouse becomes an empty string.
   var date=reader.GetDateTime(2);var direction=Convert.ToInt32(reader.GetValue(3));var type=Convert.ToInt32(reader.GetValue(4));var total=Number(reader,5);var net=Number(reader,6);var warehouse=reader.IsDBNull(7)?string.Empty:reader.GetString(7);
   history.Add(new MaterialCostMovement(movementId,date,direction,type,total,net,Number(reader,8),Number(reader,9),Number(reader,10),Number(reader,11),Number(reader,12),Number(reader,13),Number(reader,14),Number(reader,15),warehouse));}
  // Closes the last material's group.
  Flush();
  // Materials without movements still get an item computed from an empty history, so every
  // selected card reaches the summary.
  var result=StockConsoleRules.Summarize(f,selectedCards.Values.Select(card=>items.GetValueOrDefault(card.Id)??StockConsoleRules.CalculateItem(f,card,Array.Empty<MaterialCostMovement>())));
  // Availability is read before the commit, while the temp table and transaction still exist.
  if(planning is not null)result=result with{Availability=await ReadAvailability(connection,tx,f,result,planning,ct)};
  await tx.CommitAsync(ct);
  return result;
 }

 /// <summary>
 /// Returns null for DBNull and converts any other numeric type to decimal.
 /// </summary>
 static decimal? Number(SqlDataReader reader,int ordinal)=>reader.IsDBNull(ordinal)?null:Convert.ToDecimal(reader.GetValue(ordinal));

 /// <summary>
 /// Returns a trimmed string, or empty for a missing or null key.
 /// </summary>
 internal static string Val(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))?.Trim()??string.Empty;

 /// <summary>
 /// A missing or null key counts as 0.
 /// </summary>
 internal static int Int(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);

 /// <summary>
 /// A missing or null key gives null rather than 0.
 /// </summary>
 internal static decimal? Number(Dictionary<string,object?> r,string k){var value=r.GetValueOrDefault(k);return value is null?null:Convert.ToDecimal(value);}

 /// <summary>
 /// Like Val but without trimming.
 /// </summary>
 internal static string Text(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";

 async Task<StockAvailabilityResult> ReadAvailability(SqlConnection connection,SqlTransaction transaction,StockConsoleFilter filter,StockConsoleResult stock,StockAvailabilityAccess access,CancellationToken ct)
 {
  // One command serves both queries, so parameters added for the first remain bound for the
  // second.
  using var cardsCommand=new SqlCommand{Connection=connection,Transaction=transaction,CommandTimeout=settings.CommandTimeoutSeconds};
  cardsCommand.Parameters.AddWithValue("@company",menu.SirketNo);
  cardsCommand.CommandText="""
SELECT m.MalzemeId,m.Kategorikodu,m.AltKategorikodu,m.Marka,m.Brm1NetKg,
(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=m.SirketKodu AND k.Kategorikodu=m.Kategorikodu ORDER BY k.Adi) CategoryName,
(SELECT TOP(1) k.Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=m.SirketKodu AND k.AltKategorikodu=m.AltKategorikodu ORDER BY k.Adi) SubcategoryName
FROM dbo.Malzemeler m JOIN #StockConsoleMaterials s ON s.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company
""";
  // A null Brm1NetKg stays null.
  var cards=(await ReadRows(cardsCommand,ct)).Select(r=>new StockAvailabilityCard(Convert.ToInt32(r["MalzemeId"]),Val(r,"Kategorikodu"),Val(r,"CategoryName"),Val(r,"AltKategorikodu"),Val(r,"SubcategoryName"),Val(r,"Marka"),r.GetValueOrDefault("Brm1NetKg") is null?null:Convert.ToDecimal(r["Brm1NetKg"]))).ToArray();

  // This @until is midnight after the To day and is compared with <, which covers the same whole
  // day.
  cardsCommand.Parameters.AddWithValue("@until",filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
  cardsCommand.Parameters.AddWithValue("@user",access.UserId);
  // Caches parameter-name lists by the JSON of their values, so equal lists share one set of
  // parameters.
  var bindings=new Dictionary<string,string>(StringComparer.Ordinal);
  string Conditions(CustomerAccess accessScope,string prefix)
  {
   // Unrestricted access adds no filter.
   if(accessScope.Unrestricted)return"1=1";
   string Field(string field,IReadOnlyList<string> values,string part)
   {
    // More than 500 values denies access.
    if(values.Count>500)throw new ErpAccessDeniedException();
    var key=JsonSerializer.Serialize(values);
    if(!bindings.TryGetValue(key,out var names))
    {
     // Names join prefix, part and index, e.g. the first sales department gives "@salesheader0".
     // The line check then reuses those names through the cache, because the key ignores the part.
     names=string.Join(',',values.Select((value,index)=>{
      var name="@"+prefix+part+index;
      cardsCommand.Parameters.AddWithValue(name,value);
      return name;
     }));
     bindings.Add(key,names);
    }
    // An empty list yields 1=0, which matches nothing.
    return names.Length==0?"1=0":$"{field} IN({names})";
   }
   // Header and line departments must both match. Document and customer authority codes must match
   // unless they are null or empty.
   return $"({Field("b.BolumKodu",accessScope.Departments,"header")}) AND ({Field("d.BolumKodu",accessScope.Departments,"line")}) AND (b.YetkiKodu IS NULL OR b.YetkiKodu=N'' OR {Field("b.YetkiKodu",accessScope.Codes,"document")}) AND (c.YetkiKodu IS NULL OR c.YetkiKodu=N'' OR {Field("c.YetkiKodu",accessScope.Codes,"customer")})";
  }
  var sales=Conditions(access.Sales,"sales");var purchases=Conditions(access.Purchases,"purchases");
  var warehouseCondition="1=1";
  // Duplicate warehouse codes are removed, and no warehouses means every warehouse.
  if(filter.Warehouses.Length!=0)
   warehouseCondition="d.AmbarKodu IN("+string.Join(',',filter.Warehouses.Distinct().Select((value,index)=>{var name="@warehouse"+index;cardsCommand.Parameters.AddWithValue(name,value);return name;}))+")";
  // Keeps open, unmerged, uncancelled lines that are only partly realized. Turu 2 lines use the
  // sales rules and Turu 1 lines the purchase rules. HideMobile drops unapproved mobile orders,
  // and OwnOnly for non-admins keeps the user's orders or those without a creator. TOP(250001)
  // detects overflow.
  cardsCommand.CommandText=$"""
SELECT TOP(250001) d.MalzemeId,d.Turu,d.AnaMiktari,d.GerceklesenAnaMiktar
FROM dbo.SiparisDetaylari d JOIN #StockConsoleMaterials s ON s.MalzemeId=d.MalzemeId
JOIN dbo.Siparisler b ON b.SiparisId=d.SiparisId AND b.SirketKodu=d.SirketKodu AND b.Turu=d.Turu
LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
WHERE d.SirketKodu=@company AND b.Tarih<@until AND b.Durumu=0 AND b.GerceklesmeDurumu IN(0,2) AND ISNULL(b.Birlestirilmis,0)=0
AND ISNULL(d.KalemSevkIptal,0)=0 AND ISNULL(d.AnaMiktari,0)>0 AND ISNULL(d.AnaMiktari,0)>ISNULL(d.GerceklesenAnaMiktar,0)
AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu)
AND {warehouseCondition} AND ((d.Turu=2 AND ({sales}) {(access.HideMobile?"AND (ISNULL(b.MobilSiparis,0)=0 OR b.Onaylandi=1)":"")}) OR (d.Turu=1 AND ({purchases})))
{(access.OwnOnly&&!menu.AktifKullanici.Admin?"AND (b.EkleyenKullaniciId=@user OR b.EkleyenKullaniciId IS NULL)":"")}
ORDER BY d.MalzemeId,d.ID
""";
  // Null quantities count as 0.
  var orders=(await ReadRows(cardsCommand,ct)).Select(r=>new StockAvailabilityOrder(Convert.ToInt32(r["MalzemeId"]),Convert.ToInt32(r["Turu"]),Convert.ToDecimal(r.GetValueOrDefault("AnaMiktari")??0),Convert.ToDecimal(r.GetValueOrDefault("GerceklesenAnaMiktar")??0))).ToList();
  // Exceeding 250,000 lines raises a 409 instead of giving a partial result.
  if(orders.Count>250000)throw new CardRuleException("Bekleyen siparişler 250.000 kalemi aşıyor. Kod veya ambar kapsamını daraltın; kısmi konsol üretilmedi.",409,null);
  // Combines the stock items, the availability cards and the open orders into the availability
  // result.
  return StockAvailabilityRules.Calculate(stock.Items,cards,orders);
 }
}
