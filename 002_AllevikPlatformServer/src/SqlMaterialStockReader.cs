/*
 * Reads ERP material data from SQL Server for three jobs: the movement history that feeds a stock
 * cost summary, the variant rows of one material, and a paged grid of materials with one
 * negative-stock setting per parameter warehouse. Every query is parameterised, and access scoping
 * is added through MaterialService.Scope so each caller sees only the materials it may see. Result
 * sets are capped by fetching one row past a limit and throwing a CardRuleException with a 409
 * status instead of returning a partial list. The variant writers expect the caller's open
 * SqlTransaction, so the lock hints hold until that transaction ends.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal sealed class SqlMaterialStockReader(ErpDatabaseSettings settings)
{
 /// <summary>
 /// The cut-off is midnight after today's date, and Rows compares it with a strict "&lt;". A call
 /// at 14:30 therefore counts every movement dated today and none dated tomorrow.
 /// </summary>
 internal async Task<MaterialStockSummary> Read(Microsoft.Data.SqlClient.SqlConnection c, string company,CustomerAccess access,int material,string warehouse,DateTime now,CancellationToken ct)=>MaterialMovementCalculations.Calculate((await Rows(c,company,access,material,now.Date.AddDays(1),ct)).Select(Cost),now,warehouse);
 /// <summary>
 /// The date comparison is "&lt;" by default and "&lt;=" when inclusive is true. Both scope helpers
 /// add their own parameters to q, so they must run before the command executes. Rows come back
 /// ordered by date and ID so the cost calculation sees them in sequence. TOP(100001) fetches one
 /// row past the limit: 100001 rows means the history is too long, and the method throws 409 rather
 /// than cost a truncated list.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Rows(Microsoft.Data.SqlClient.SqlConnection c,string company,CustomerAccess access,int material,DateTime end,CancellationToken ct,bool inclusive=false)
 {using var q=new Microsoft.Data.SqlClient.SqlCommand {Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@material",material);q.Parameters.AddWithValue("@end",end);var where="h.SirketKodu=@company AND h.MalzemeId=@material AND h.Tarih"+(inclusive?"<=":"<")+"@end AND "+MaterialService.Scope(q,access,"m");where+=" AND "+MaterialService.MovementScope(q,access);q.CommandText="SELECT TOP(100001) h.ID,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,h.AmbarKodu,h.No,h.Miktar,h.Brm,h.CariHesapId,h.DovizTuru,h.DovizKuru FROM dbo.BelgeDetaylari h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE "+where+" ORDER BY h.Tarih,h.ID";var r=await MaterialService.Read(q,ct);return r.Count>100000?throw new CardRuleException("Maliyet hesabı 100.000 hareket sınırını aşıyor; kısmi sonuç üretilmedi.",409):r;}
 /// <summary>
 /// Amount uses GetValueOrDefault, so a missing or null cost column becomes a null decimal rather
 /// than zero. ID and Tarih are read with the indexer and must be present. A null entry/exit code
 /// or type becomes 0, and the warehouse code falls back to an empty string.
 /// </summary>
 internal static MaterialCostMovement Cost(Dictionary<string,object?> r){decimal? Amount(string key){var v=r.GetValueOrDefault(key);return v is null?null:Convert.ToDecimal(v);};return new(Convert.ToInt64(r["ID"]),Convert.ToDateTime(r["Tarih"]),Convert.ToInt32(r["GirisCikisKodu"]??0),Convert.ToInt32(r["Turu"]??0),Amount("AnaMiktari"),Amount("Net"),Amount("YansiyanAntrepoMasraflariNet"),Amount("YansiyanAntrepoMasraflariFiyat"),Amount("YansiyanGiderlerNet"),Amount("YansiyanGiderlerNetFiyat"),Amount("YansiyanDisTicaretMasraflari"),Amount("YansiyanDisTicaretMasraflariFiyat"),Amount("YansiyanFiyatFarkiHizmetBedeliGelirleri"),Amount("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),Convert.ToString(r["AmbarKodu"])??"");}
}
/// <summary>
/// Each query and write is limited to the company given at construction.
/// </summary>
internal sealed class SqlMaterialVariantStore(ErpDatabaseSettings settings,string company)
{
 /// <summary>
 /// UPDLOCK and HOLDLOCK keep the material's variant rows locked until the caller's transaction
 /// ends, so later checks and writes in that transaction work on a stable set. The method throws
 /// 409 if there are more than 5000 rows, or if any row's company differs from this store's company
 /// (compared case-insensitively).
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Read(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction?t,int material,CancellationToken ct){var r=await SqlRowReader.Read(c,t,"SELECT TOP(5001) Id,SirketKodu,MalzemeId,AsortiDegeri,VaryandtDetayId,Barkod,"+string.Join(',',MaterialVariantRules.Fields)+ " FROM dbo.MalzemeVaryantTablosu WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id ORDER BY Id",settings.CommandTimeoutSeconds,ct,("@id",material));return r.Count>5000||r.Any(row=>!string.Equals(Convert.ToString(row["SirketKodu"]),company,StringComparison.OrdinalIgnoreCase))?throw new CardRuleException("Varyant sayısı veya şirket kapsamı desteklenmiyor.",409):r;}
 /// <summary>
 /// Reads the company's variant definition values, grouped by variant and ordered by priority,
 /// under shared range locks. More than 5000 rows throws 409.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Details(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction?t,CancellationToken ct){var r=await SqlRowReader.Read(c,t,"SELECT TOP(5001) d.Id,t.Turu,d.Deger,d.Aciklama,d.Renk,d.Oncelik,d.VaryantId FROM dbo.VaryantDetaylari d WITH(HOLDLOCK) JOIN dbo.VaryantTanimlari t WITH(HOLDLOCK) ON t.Id=d.VaryantId WHERE t.SirketKodu=@company ORDER BY d.VaryantId,d.Oncelik,d.Id",settings.CommandTimeoutSeconds,ct,("@company",company));return r.Count>5000?throw new CardRuleException("Varyant seçim listesi 5.000 kayıt sınırını aşıyor.",409):r;}
 /// <summary>
 /// The combination supplies the first eight variant fields in the order of
 /// MaterialVariantRules.Fields, so it needs at least eight entries. The row starts with
 /// AsortiDegeri 1, VaryandtDetayId 0 and an empty barcode.
 /// </summary>
 internal Task<int> Insert(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,int material,int[] combination,CancellationToken ct){var values=new Dictionary<string,object?>{["SirketKodu"]=company,["MalzemeId"]=material,["AsortiDegeri"]=1,["VaryandtDetayId"]=0,["Barkod"]=""};for(var i=0;i<8;i++)values[MaterialVariantRules.Fields[i]]=combination[i];return SqlRecordWriter.Write(c,t,"MalzemeVaryantTablosu","Id",0,values,settings.CommandTimeoutSeconds,ct);}
 /// <summary>
 /// Copies the variant fields, AsortiDegeri and VaryandtDetayId from the source row, but sets this
 /// store's company and the target material. The barcode is left empty so the copy does not repeat
 /// the source's barcode.
 /// </summary>
 internal Task<int> Clone(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,int material,Dictionary<string,object?> source,CancellationToken ct){var values=MaterialVariantRules.Fields.ToDictionary(f=>f,f=>source.GetValueOrDefault(f));values["SirketKodu"]=company;values["MalzemeId"]=material;values["AsortiDegeri"]=source.GetValueOrDefault("AsortiDegeri");values["VaryandtDetayId"]=source.GetValueOrDefault("VaryandtDetayId");values["Barkod"]="";return SqlRecordWriter.Write(c,t,"MalzemeVaryantTablosu","Id",0,values,settings.CommandTimeoutSeconds,ct);}
 /// <summary>
 /// sys.columns reports max_length in bytes: for an n-type column the byte count is halved, so
 /// nvarchar(20) reports 40 and allows 20 characters. A max column reports -1, and the maxBytes
 /// &gt; 0 test skips the length check for it.
 /// </summary>
 internal async Task Barcode(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,int id,string? value,CancellationToken ct){if(string.IsNullOrWhiteSpace(value))throw new CardRuleException("Boş varyant barkodu üretilemez.",400);var meta=(await SqlRowReader.Read(c,t,"SELECT max_length,TYPE_NAME(system_type_id) AS type FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.MalzemeVaryantTablosu') AND name=N'Barkod'",settings.CommandTimeoutSeconds,ct)).Single();var maxBytes=Convert.ToInt32(meta["max_length"]);if(maxBytes>0&&value.Length>maxBytes/(Convert.ToString(meta["type"])!.StartsWith('n')?2:1))throw new CardRuleException("Üretilen varyant barkodu ERP alanına sığmıyor.",400);
 // The barcode must be unused by any other variant row and by the material barcode table of the
 // same company. The locks on both lookups keep a concurrent transaction from claiming the same
 // value before this write.
 var rows=await SqlRowReader.Read(c,t,"SELECT TOP(1) 1 AS Used FROM dbo.MalzemeVaryantTablosu WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@barcode AND Id<>@id UNION ALL SELECT TOP(1) 1 FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@barcode",settings.CommandTimeoutSeconds,ct,("@company",company),("@barcode",value),("@id",id));if(rows.Count>0)throw new CardRuleException("Üretilen barkod başka bir kayıtla çakışıyor; barkodlar kaydedilmedi.",409);await SqlRecordWriter.Write(c,t,"MalzemeVaryantTablosu","Id",id,new Dictionary<string,object?>{["Barkod"]=value},settings.CommandTimeoutSeconds,ct);}
 /// <summary>
 /// A variant linked to document lines or prices cannot be deleted. The delete also matches
 /// material and company, so an id from another material removes nothing; anything other than
 /// exactly one affected row throws 409.
 /// </summary>
 internal async Task Delete(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,int material,int id,CancellationToken ct){var used=await SqlRowReader.Read(c,t,"SELECT TOP(1) 1 AS Used FROM dbo.BelgeDetayVaryantlar WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeVaryantBagId=@id UNION ALL SELECT TOP(1) 1 FROM dbo.Fiyatlar WITH(UPDLOCK,HOLDLOCK) WHERE VaryantTablosuId=@id",settings.CommandTimeoutSeconds,ct,("@id",id));if(used.Count>0)throw new CardRuleException("Hareket veya fiyat bağlantısı bulunan varyant silinemez.",400);using var command=new Microsoft.Data.SqlClient.SqlCommand("DELETE dbo.MalzemeVaryantTablosu WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company",c,t){CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@material",material);command.Parameters.AddWithValue("@company",company);var affected=await command.ExecuteNonQueryAsync(ct);if(affected!=1)throw new CardRuleException("Varyant değişti; işlem geri alındı.",409);}
}
/// <summary>
/// One grid page: the page's rows, the total match count before paging, and column captions keyed
/// by field name.
/// </summary>
internal sealed record WarehouseParameterPage(List<Dictionary<string,object?>> Items,long Total,Dictionary<string,string> Captions);
internal sealed class SqlMaterialWarehouseParameterListReader(int timeout)
{
 /// <summary>
 /// Parameter warehouse slots 1 to 5, matched against RehberSira.
 /// </summary>
 private static readonly int[] Slots=Enumerable.Range(1,5).ToArray();
 /// <summary>
 /// Lists the columns a caller may sort or filter on, all typed as text. The sort name is pasted
 /// into the SQL, so this list is what limits it.
 /// </summary>
 private static readonly Dictionary<string,string> Fields=new[]{"Kodu","Adi","Kategorikodu","AltKategorikodu","GrupKodu"}.Concat(Slots.Select(slot=>"Param"+slot)).ToDictionary(field=>field,_=>"text");
 internal async Task<WarehouseParameterPage> List(Microsoft.Data.SqlClient.SqlConnection connection,string company,CustomerAccess access,int page,int size,string search,string sort,bool descending,string? filters,CancellationToken ct)
 {sort=string.IsNullOrEmpty(sort)?"Kodu":sort;if(!Fields.ContainsKey(sort))throw new ArgumentException("Sıralama sütunu geçersiz.");
  // DistinctBy keeps the first row for each slot in ID order, so when several warehouses share a
  // slot, the lowest ID supplies both the caption and the warehouse used for that column.
  var warehouses=await SqlRowReader.Read(connection,null,"""
SELECT ID,RehberSira,Adi FROM dbo.MalzemeAmbarlari
WHERE SirketKodu=@company AND RehberSira BETWEEN 1 AND 5
ORDER BY ID
""",timeout,ct,("@company",company));var captionRows=warehouses.DistinctBy(row=>Convert.ToInt32(row["RehberSira"])).ToDictionary(row=>Convert.ToInt32(row["RehberSira"]));
  // Scope and GridSqlFilters.Build register their parameters on this same command, which later
  // runs both the count and the page queries.
  using var command=new Microsoft.Data.SqlClient.SqlCommand{Connection=connection,CommandTimeout=timeout};command.Parameters.AddWithValue("@company",company);command.Parameters.Add("@search",System.Data.SqlDbType.NVarChar,100).Value=search??"";var scope=MaterialService.Scope(command,access,"m");var filter=GridSqlFilters.Build(filters,command,Fields);
  // Builds each slot's caption from the warehouse name, or a generic label when the slot has none.
  // An empty slot binds DBNull, so its OUTER APPLY matches no rows and the column reads
  // 'TanımYok'.
  var captions=new Dictionary<string,string>();foreach(var slot in Slots){var warehouse=captionRows.GetValueOrDefault(slot);var name=Convert.ToString(warehouse?.GetValueOrDefault("Adi"));captions.Add("Param"+slot,string.IsNullOrWhiteSpace(name)?$"Ambar {slot} Parametre":name+" Parametresi");command.Parameters.Add("@warehouse"+slot,System.Data.SqlDbType.Int).Value=warehouse?["ID"]??DBNull.Value;}
  var projections=string.Join(",\n",Slots.Select(slot=>$"CASE WHEN p{slot}.Id IS NULL THEN N'TanımYok'\r\n     WHEN p{slot}.NegatifSeviyeDurumu=0 THEN N'Hareketsiz.'\r\n     WHEN p{slot}.NegatifSeviyeDurumu=1 THEN N'Uyar.'\r\n     WHEN p{slot}.NegatifSeviyeDurumu=2 THEN N'Durdur.'\r\n     ELSE N'Bilinmiyor' END AS Param{slot}"));
  // If a material has several parameter rows for one warehouse, TOP(1) ORDER BY p.Id uses the one
  // with the lowest Id.
  var joins=string.Join("\n",Slots.Select(slot=>$"OUTER APPLY (\r\n    SELECT TOP(1) p.Id,p.NegatifSeviyeDurumu\r\n    FROM dbo.MalzemeAmbarParametreleri p\r\n    WHERE p.MalzemeId=m.MalzemeId AND p.AmbarId=@warehouse{slot}\r\n    ORDER BY p.Id\r\n) p{slot}"));
  // The CTE keeps only active materials of the company within the access scope, excluding types 4,
  // 5 and 6.
  var source=$"""
WITH materials AS (
    SELECT m.MalzemeId AS id,m.Kodu,m.Adi,m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,
           {projections}
    FROM dbo.Malzemeler m
    {joins}
    WHERE m.SirketKodu=@company AND {scope} AND m.Aktif=1 AND m.Turu NOT IN(4,5,6)
)
""";
  // An empty search matches all rows; otherwise it is a substring match on code or name.
  var where="WHERE (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0) AND "+filter;
  // The count runs first, and a zero total returns right away without running the page query.
  command.CommandText=source+" SELECT COUNT_BIG(*) FROM materials "+where;var total=Convert.ToInt64(await command.ExecuteScalarAsync(ct));if(total==0)return new(new(),total,captions);
  // The offset is (page-1)*size, so page 3 with size 25 skips 50 rows. Adding id after the sort
  // column makes the order fixed when sort values tie, so rows do not move between pages.
  command.Parameters.AddWithValue("@offset",(page-1)*size);command.Parameters.AddWithValue("@size",size);var direction=descending?"DESC":"ASC";command.CommandText=source+$" SELECT * FROM materials {where} ORDER BY [{sort}] {direction},id OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY";return new(await MaterialService.Read(command,ct),total,captions);
 }
}
