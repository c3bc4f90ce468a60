/*
 * Builds the quick-entry material list for a company and customer. It rejects filters longer than
 * 100 characters and checks the warehouse. One repeatable-read transaction covers the access-scope
 * predicates, the category list and the material rows. Results are shaped into an anonymous object
 * holding at most 100 items.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class SqlRapidMaterialReader
{
 internal static async Task<object> Read(SqlConnection c,string company,CustomerAccess access,int timeout,string search,string category,string subcategory,string warehouse,CancellationToken ct)
 {
  if(search.Length>100||category.Length>100||subcategory.Length>100||warehouse.Length>100)throw new ArgumentException("Hızlı giriş filtresi çok uzun.");
  // Repeatable read holds shared locks on the rows read until commit, so the category and material
  // reads come from one stable snapshot of those rows.
  await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
  var scopeReader=new SqlFinancialReportScope(c,t,access,timeout,null);
  // The scope fragments are spliced into SQL and assume the aliases m and s used below.
  var scope=await scopeReader.Where("Malzemeler","m",ct,false);
  var stockScope=await scopeReader.Where("BelgeDetaylari","s",ct,false);
  // Every query receives this whole array; only the search text is trimmed, and the access lists
  // travel as JSON text.
  var args=new(string,object?)[]{("@company",company),("@search",search.Trim()),("@category",category),("@sub",subcategory),("@warehouse",warehouse),
   ("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)),("@types",JsonSerializer.Serialize(access.HiddenTypes))};
  // A non-empty warehouse must match exactly one row for the company; an empty one means all
  // warehouses.
  if(warehouse!=""&&(await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@warehouse",timeout,ct,args)).Count!=1)throw new ErpAccessDeniedException();
  // Null category codes become '' so they group and sort with blank codes.
  var categories=await SqlRowReader.Read(c,t,"SELECT DISTINCT ISNULL(m.Kategorikodu,'') code,k.Adi name,ISNULL(m.AltKategorikodu,'') subcode,a.Adi subname FROM dbo.Malzemeler m JOIN dbo.MalzemeKategorileri k ON k.SirketKodu=m.SirketKodu AND k.Kategorikodu=m.Kategorikodu LEFT JOIN dbo.MalzemeAltKategoriler a ON a.SirketKodu=m.SirketKodu AND a.AltKategorikodu=m.AltKategorikodu WHERE ("+scope+") AND m.Aktif=1 AND m.Turu NOT IN(4,5,6) ORDER BY code,subcode",timeout,ct,args);
  // Fetches 101 rows to detect more than 100. Stock sums AnaMiktari times GirisCikisKodu. A price
  // pattern matches '' only if empty or all wildcards, e.g. '*' becomes '%'. Search hits code plus
  // name or any visible barcode.
  var rows=await SqlRowReader.Read(c,t,$"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Classification("m")},m.Brm1,m.Brm2,m.Brm2Carpan,m.Brm3,m.Brm3Carpan,m.Kdv,\r\n (SELECT SUM(s.AnaMiktari*s.GirisCikisKodu) FROM dbo.BelgeDetaylari s WHERE s.MalzemeId=m.MalzemeId AND (@warehouse='' OR s.AmbarKodu=@warehouse) AND ({stockScope})) stock,\r\n (SELECT TOP(1) f.Fiyat FROM dbo.Fiyatlar f WHERE f.Turu=0 AND f.BaslangicTarihi<GETDATE() AND f.BitisTarihi>GETDATE() AND f.Aktif=1 AND f.MalzemeId=m.MalzemeId AND '' LIKE REPLACE(f.CariKodu,'*','%') AND '' LIKE REPLACE(f.CariGrupKodu,'*','%') AND '' LIKE REPLACE(f.CariAltGrupKodu,'*','%') ORDER BY f.CariKodu DESC,f.CariAltGrupKodu DESC,f.CariGrupKodu DESC) price,\r\n (SELECT MAX(b.Barkod) FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.BirimSira=1 AND (b.SirketKodu=@company OR b.SirketKodu IS NULL OR b.SirketKodu='')) barcode\r\nFROM dbo.Malzemeler m WHERE ("+scope+") AND m.Aktif=1 AND m.Turu NOT IN(5,6)\r\n AND (@category='' OR (m.Turu<>4 AND m.Kategorikodu=@category)) AND (@sub='' OR m.AltKategorikodu=@sub)\r\n AND (@search='' OR CHARINDEX(@search,ISNULL(m.Kodu,'')+N' '+ISNULL(m.Adi,''))>0 OR EXISTS(SELECT 1 FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND (b.SirketKodu=@company OR b.SirketKodu IS NULL OR b.SirketKodu='') AND CHARINDEX(@search,ISNULL(b.Barkod,''))>0))\r\nORDER BY m.Kodu,m.MalzemeId",timeout,ct,args);
  // Commits before shaping so the locks are released early.
  await t.CommitAsync(ct);
  // count reports the fetched rows and may be 101 while data holds 100; missing stock, price and
  // VAT become "0" in invariant culture, and only unit sequences 1–3 are kept.
  return new{categories,truncated=rows.Count>100,count=rows.Count,msg_s0=false,data=rows.Take(100).Select(r=>new{id=r["id"],code=r["code"],name=r["name"],category=r["category"],subcategory=r["subcategory"],brand=r["brand"],
      units=InvoiceUnits.Read(r).Where(u=>u.Sequence<=3).Select(u=>new{seq=u.Sequence,name=u.Name,factor=u.Factor.ToString(System.Globalization.CultureInfo.InvariantCulture)}),
      stock=Convert.ToString(r.GetValueOrDefault("stock")??0m,System.Globalization.CultureInfo.InvariantCulture),price=Convert.ToString(r.GetValueOrDefault("price")??0m,System.Globalization.CultureInfo.InvariantCulture),vat=Convert.ToString(r.GetValueOrDefault("Kdv")??0m,System.Globalization.CultureInfo.InvariantCulture),barcode=r.GetValueOrDefault("barcode")}).ToArray<object>()};
 }
}
