/*
 * Loads consolidated sales lines for one company and maintains the list of customer identity
 * numbers excluded from them. Exclusions are read and saved over the SistemBaglantisiOlustur
 * connection, and SaveExclusion logs each change inside its own serializable transaction. Read
 * opens the chosen company's database and runs one parameterised query that applies the caller's
 * access scopes and drops customers whose identity number is in the supplied JSON list. Each
 * resulting row becomes a ConsolidatedSalesLine.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// Consolidated-sales loader and excluded-customer list. Enforces the
// material-group, cari-group and allowed-department scopes.
internal sealed class ConsolidatedSalesStore(FormMenu menu, ErpDatabaseSettings settings, SqlCompanyCatalog catalog)
{
    private FormMenu _menu = menu;
    private ErpDatabaseSettings _settings = settings;
    private SqlCompanyCatalog _catalog = catalog;
    /// <summary>
    /// Returns every exclusion row, newest Id first, as column-name dictionaries.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Exclusions(CancellationToken ct)
    { using var c = _menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
      return await SqlRowReader.Read(c,null,"SELECT Id,KimlikNo,Turu,Aciklama,KayitTarihi FROM dbo.ConsolideHaricCari ORDER BY Id DESC",_settings.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> SaveExclusion(ConsolidatedSalesExclusion input,CancellationToken ct)
    { string identity=new((input.Identity??"").Where(char.IsDigit).ToArray());
      // A negative Id is rejected. A new entry (Id 0) needs 1 to 32 digits, and a description over
      // 200 characters is refused, measured before trimming.
      if(input.Id<0||(input.Id==0&&(identity.Length==0||identity.Length>32))||(input.Description??"").Length>200)throw new ArgumentException("Kimlik numarası ve açıklamayı kontrol edin.");
      using var c=_menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
      // Serializable isolation plus the UPDLOCK,HOLDLOCK hints keep the check and the write atomic
      // against concurrent saves. The log entry commits or rolls back together with the change.
      using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
      int id=input.Id; string description=(input.Description??"").Trim();
      // A positive Id means removal. The stored identity and description replace the input so the
      // log records what was deleted. Zero or several matches abort the transaction.
      if(id>0){var rows=await SqlRowReader.Read(c,tx,"SELECT KimlikNo,Aciklama FROM dbo.ConsolideHaricCari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",_settings.CommandTimeoutSeconds,ct,("@id",id));
       if(rows.Count!=1)throw new ArgumentException("Hariç cari kaydı bulunamadı; listeyi yenileyin.");identity=Convert.ToString(rows[0]["KimlikNo"])??"";description=Convert.ToString(rows[0]["Aciklama"])??"";
       using var q=new SqlCommand("DELETE dbo.ConsolideHaricCari WHERE Id=@id",c,tx){CommandTimeout=_settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@id",id);await q.ExecuteNonQueryAsync(ct);}
      else{using var q=new SqlCommand("IF EXISTS(SELECT 1 FROM dbo.ConsolideHaricCari WITH(UPDLOCK,HOLDLOCK) WHERE KimlikNo=@identity) THROW 50001,N'Bu kimlik numarası zaten hariç listesinde.',1; INSERT dbo.ConsolideHaricCari(KimlikNo,Turu,Aciklama,KullaniciId,KayitTarihi) OUTPUT INSERTED.Id VALUES(@identity,@type,@description,@user,GETDATE())",c,tx){CommandTimeout=_settings.CommandTimeoutSeconds};
       // An 11-digit identity is stored as TckNo, and any other length as VergiNo.
       q.Parameters.AddWithValue("@identity",identity);q.Parameters.AddWithValue("@type",identity.Length == 11 ? "TckNo" : "VergiNo");q.Parameters.AddWithValue("@description",description);q.Parameters.AddWithValue("@user",_menu.AktifKullanici.Id);id=Convert.ToInt32(await q.ExecuteScalarAsync(ct));}
      // Create and delete flags follow the original input Id.
      await ErpBusinessLog.Write(c,tx,_settings.CommandTimeoutSeconds,_menu.SirketNo,_menu.AktifKullanici.Id,_menu.AktifKullanici.DisplayName,24,640,id,"Konsolide satış hariç cari",input.Id==0,ct,delete:input.Id>0,
        oldValues:null,
        details:ErpBusinessLog.Card(identity,"Hariç Cari",description),
        targetCompanyCode:null);
      await tx.CommitAsync(ct);return new{Id=id};
    }
    /// <summary>
    /// hidden says whether the caller may see hidden documents. excludedJson is a JSON array of
    /// identity numbers to omit.
    /// </summary>
    internal async Task<List<ConsolidatedSalesLine>> Read(ConsolidatedSalesFilter f,CompanyChoice company,CustomerAccess access,bool hidden,string excludedJson,CancellationToken ct)
    {var catalog=await _catalog.ResolveAsync(company.Id,ct);using var c=new SqlConnection(catalog.ConnectionString);
     await c.OpenAsync(ct);using var q=new SqlCommand{Connection=c,CommandTimeout=_settings.CommandTimeoutSeconds};
     // Each scope helper gets the command and a table alias and returns a predicate that is ANDed
     // into the WHERE clause.
     string materialScope=SqlAccessScope.Material(q,access,"m"),customerScope=SqlAccessScope.Customer(q,access,"c"),accountMaterialScope=SqlAccessScope.Material(q,access,"b");
     string departmentScope=SqlAccessScope.Department(q,access,"d");
     // The upper bound is midnight after the To day, used with an exclusive <, so a range ending
     // on day N includes all of day N.
     q.Parameters.AddWithValue("@company",company.Code);q.Parameters.AddWithValue("@from",f.From.ToDateTime(TimeOnly.MinValue));q.Parameters.AddWithValue("@until",f.To.AddDays(1).ToDateTime(TimeOnly.MinValue));q.Parameters.AddWithValue("@excluded",excludedJson);
     // Blank codes fall back to company-prefixed ids, so a customer with no tax or national number
     // and a null account gets "<code>-0". Rate is the latest USD selling rate on or before the
     // line date, preferring the company's own row. Without hidden access, or with "normal", only
     // non-hidden lines are returned, "hidden" returns only hidden ones, and any other value
     // returns both.
     q.CommandText=$"""
SELECT d.Turu,d.GirisCikisKodu,d.Net,
COALESCE((SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu),N'(Kategorisiz)') Category,
ISNULL(p.Adi,N'(Temsilcisiz)') Salesperson,
COALESCE(NULLIF(LTRIM(RTRIM(ISNULL(NULLIF(c.VergiNo,''),c.TckNo))),''),CONCAT(@company,'-',ISNULL(d.CariHesapId,0))) CustomerKey,
COALESCE(NULLIF(LTRIM(RTRIM(c.Adi)),''),N'(Cari yok)') CustomerName,
COALESCE(NULLIF(LTRIM(RTRIM(m.Kodu)),''),CONCAT(@company,'-',ISNULL(d.MalzemeId,0))) ProductKey,
ISNULL(m.Adi,N'(Malzeme yok)') ProductName,CONCAT(@company,'-',ISNULL(d.BelgeId,0)) DocumentKey,
CONCAT(ISNULL(d.No,''),' / ',ISNULL(c.Adi,'')) DocumentName,
(SELECT TOP(1) k.SatisKuru FROM dbo.DovizKurlari k WHERE (k.MerkezBankasiKodu='USD' OR k.DovizTuru=2) AND k.Tarih<=CAST(d.Tarih AS date) AND (k.SirketKodu=@company OR ISNULL(k.SirketKodu,'')='') ORDER BY CASE WHEN k.SirketKodu=@company THEN 0 ELSE 1 END,k.Tarih DESC) Rate
FROM dbo.BelgeDetaylari d
LEFT JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu
JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId AND c.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=d.PlasiyerId AND p.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@until AND d.Turu IN ({ConsolidatedSalesRules.Types(f.SaleType,f.IncludeDispatch)})
AND (b.BelgeId IS NULL OR ISNULL(b.Durumu,0)=0) AND (d.GirisCikisKodu<>0 OR d.Emanet=1)
AND ISNULL(d.EmanetSevkId,0)=0 AND ISNULL(m.RaporlardaGizle,0)=0
AND ({materialScope}) AND ({customerScope}) AND ({accountMaterialScope}) AND ({departmentScope})
{(!hidden||f.Visibility=="normal"?"AND ISNULL(d.GizliBelge,ISNULL(b.GizliBelge,0))=0":f.Visibility=="hidden"?"AND ISNULL(d.GizliBelge,ISNULL(b.GizliBelge,0))=1":"")}
AND NOT EXISTS(SELECT 1 FROM OPENJSON(@excluded) e WHERE e.value=LTRIM(RTRIM(ISNULL(c.VergiNo,''))) OR e.value=LTRIM(RTRIM(ISNULL(c.TckNo,''))))
""";var lines=new List<ConsolidatedSalesLine>();using var r=await q.ExecuteReaderAsync(ct);
     // A null Net counts as zero and is signed from the type and in/out code. A null Rate stays
     // null.
     while(await r.ReadAsync(ct))lines.Add(new(company.Code,company.Name,Convert.ToString(r["Category"])??"",Convert.ToString(r["Salesperson"])??"",Convert.ToString(r["CustomerKey"])??"",Convert.ToString(r["CustomerName"])??"",Convert.ToString(r["ProductKey"])??"",Convert.ToString(r["ProductName"])??"",Convert.ToString(r["DocumentKey"])??"",company.Name+" / "+(Convert.ToString(r["DocumentName"])??""),ConsolidatedSalesRules.Signed(r["Net"] is DBNull?0:Convert.ToDecimal(r["Net"]),Convert.ToInt32(r["Turu"]),r["GirisCikisKodu"] is DBNull?0:Convert.ToInt32(r["GirisCikisKodu"])),r["Rate"] is DBNull?(decimal?)null:Convert.ToDecimal(r["Rate"])));return lines;}
}
