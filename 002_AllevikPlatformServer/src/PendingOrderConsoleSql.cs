/*
 * Builds SQL for a pending-order console that adapts to a schema map of table names to column
 * sets. A missing column is replaced by a typed NULL or a neutral condition, so the query still
 * runs. Geography gives select-list expressions for branch, city, region, sector and coordinates.
 * Lines builds a detail query over the #filtered temp table, which must already hold order ids in
 * column id, and reports whether the required columns exist. Measures consumes that query's
 * reader, adds measures up per order and per category, and writes the results into the caller's
 * item dictionaries.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal static class PendingOrderConsoleSql
{
    /// <summary>
    /// Assumes the order header table has alias b. Lines reuses it for that reason.
    /// </summary>
    internal const string ActiveHeaderCondition = "b.Durumu=0 AND b.GerceklesmeDurumu IN(0,2) AND ISNULL(b.Birlestirilmis,0)=0";
    internal static IEnumerable<string> Geography(Dictionary<string,HashSet<string>> schema)
    {
        // False when either the table or the column is absent from the schema map.
        bool F(string table,string field)=>schema.GetValueOrDefault(table)?.Contains(field)==true;
        string c(string field)=>F("Cariler",field)?"c.["+field+"]":"CAST(NULL AS nvarchar(500))";
        string branch=F("Siparisler","CariSubeId")?"ISNULL(b.CariSubeId,0)":"0";
        // The branch subquery is used only when the requested field and all three key columns
        // exist. If Siparisler lacks CariSubeId, branch is the literal 0, so the lookup matches
        // branch id 0.
        string branchValue(string field)=>!F("CariSube",field)||!new[]{"CariSubeId","SirketKodu","CariId"}.All(f=>F("CariSube",f))
            ?"CAST(NULL AS nvarchar(500))":$"(SELECT TOP(1) ps.[{field}] FROM dbo.CariSube ps WHERE ps.CariSubeId={branch} AND ps.CariId=b.CariId AND ps.SirketKodu=b.SirketKodu)";
        string code=c("BolgeKodu");
        string region=new[]{"BolgeKodu","Adi","SirketKodu"}.All(f=>F("CariBolgeTanimlari",f))?"(SELECT TOP(1) pr.Adi FROM dbo.CariBolgeTanimlari pr WHERE pr.BolgeKodu="+code+" AND pr.SirketKodu=b.SirketKodu)" : "CAST(NULL AS nvarchar(500))";
        // Branch city and district win unless null or empty, then the customer's apply. Region
        // falls back from name to code to a fixed label, so an empty name with code 'X' gives 'X'.
        // Coordinates for a branch id above 0 come only from the branch, with no customer
        // fallback. TRY_CAST turns unparsable text into NULL.
        return new[]{
            branch+" branchId",
            branchValue("Adi")+" BranchName",
            $"COALESCE(NULLIF({branchValue("Il")},N''),{c("Il")}) City",
            $"COALESCE(NULLIF({branchValue("Ilce")},N''),{c("Ilce")}) District",
            code+" RegionCode",
            $"COALESCE(NULLIF({region},N''),NULLIF({code},N''),N'Tanımsız Bölge') Region",
            c("SektorKodu")+" SectorCode",
            c("SektorAdi")+" SectorName",
            $"CASE WHEN {branch}>0 THEN TRY_CAST({branchValue("KonumLatitude")} AS decimal(18,8)) ELSE TRY_CAST({c("KonumLatitude")} AS decimal(18,8)) END Latitude",
            $"CASE WHEN {branch}>0 THEN TRY_CAST({branchValue("KonumLongitude")} AS decimal(18,8)) ELSE TRY_CAST({c("KonumLongitude")} AS decimal(18,8)) END Longitude"};
    }
    internal static (string Sql,bool Available) Lines(Dictionary<string,HashSet<string>> schema,CustomerAccess access,bool hidePrices)
    {
        bool F(string table,string field)=>schema.GetValueOrDefault(table)?.Contains(field)==true;
        var required=new[]{"SiparisId","SirketKodu","Turu","AnaMiktari","GerceklesenAnaMiktar","MalzemeId"}.All(s=>F("SiparisDetaylari",s));
        // Returns a query with no rows and Available false when required detail columns are
        // missing, or when access is restricted but the department column is absent.
        if(!required||!access.Unrestricted&&!F("SiparisDetaylari","BolumKodu"))return("SELECT CAST(NULL AS int) orderId WHERE 1=0;",false);
        bool material=new[]{"MalzemeId","SirketKodu"}.All(f=>F("Malzemeler",f));
        // Hidden prices are nulled in SQL, so they never leave the database.
        var value=!hidePrices&&F("SiparisDetaylari","Net")?"d.Net":"CAST(NULL AS decimal(28,8))";
        var optional=new[]{"Brm1NetKg","Brm1BrutKg","Brm1Hacim","Yukseklik","En","Boy","OlcuBrm","Brm2Carpan"};
        string C(string field)=>material&&F("Malzemeler",field)?"m.["+field+"]":"NULL";
        string code=material&&F("Malzemeler","Kategorikodu")?"m.Kategorikodu":"CAST(NULL AS nvarchar(200))";
        string catName=new[]{"Kategorikodu","Adi","SirketKodu"}.All(f=>F("MalzemeKategorileri",f))
            ?"(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.Kategorikodu="+code+" AND k.SirketKodu=d.SirketKodu)":"CAST(NULL AS nvarchar(500))";
        // No departments matches nothing. Otherwise the caller must bind @dep0 to @depN-1 in list
        // order; for two departments this gives d.BolumKodu IN(@dep0,@dep1).
        var predicate=access.Unrestricted?"1=1":access.Departments.Count==0?"1=0":"d.BolumKodu IN("+string.Join(',',access.Departments.Select((_,i)=>"@dep"+i))+")";
        var cancel=F("SiparisDetaylari","KalemSevkIptal")?" AND ISNULL(d.KalemSevkIptal,0)=0":"";
        var hide=material&&F("Malzemeler","RaporlardaGizle")?" AND ISNULL(m.RaporlardaGizle,0)=0":"";
        // TOP(250001) is one more than the limit Measures enforces, so an overflow is detected
        // instead of silently cut off. Only lines whose main quantity exceeds the realized
        // quantity are returned, and @company must be bound.
        return($"SELECT TOP(250001) f.id orderId,ISNULL(d.AnaMiktari,0) main,ISNULL(d.GerceklesenAnaMiktar,0) realized,{value} net,{code} CategoryCode,COALESCE(NULLIF({catName},N''),NULLIF({code},N''),N'Tanımsız Kategori') CategoryName,"
            +string.Join(',',optional.Select(c=>C(c)+" ["+c+"]"))+" FROM #filtered f JOIN dbo.SiparisDetaylari d ON d.SiparisId=f.id AND d.SirketKodu=@company AND d.Turu=2 JOIN dbo.Siparisler b ON b.SiparisId=d.SiparisId AND b.SirketKodu=d.SirketKodu AND b.Turu=d.Turu"
            +(material?" LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu":"")
            +$" WHERE ISNULL(d.AnaMiktari,0)>ISNULL(d.GerceklesenAnaMiktar,0) AND ({predicate}) AND {ActiveHeaderCondition}{cancel}{hide} ORDER BY f.id;",true);
    }
    /// <summary>
    /// PendingNet is null when measures are unavailable or prices hidden, and the weights are null
    /// only when unavailable. Line and missing counts are always set.
    /// </summary>
    static Dictionary<string,object?> Values(PendingOrderMeasures m,bool available,bool hidePrices)=>new()
    {["MeasuresAvailable"]=available,["PendingNet"]=!available||hidePrices?null:m.Net,["NetKg"]=available?m.NetKg:null,
        ["GrossKg"]=available?m.GrossKg:null,["VolumeM3"]=available?m.VolumeM3:null,["PendingLines"]=m.Lines,["MissingNet"]=m.MissingNet,
        ["MissingNetKg"]=m.MissingNetKg,["MissingGrossKg"]=m.MissingGrossKg,["MissingVolume"]=m.MissingVolume};
    internal static async Task Measures(SqlDataReader reader,IReadOnlyList<Dictionary<string,object?>> items,bool available,bool hidePrices,CancellationToken ct)
    {
        // Item ids must be unique or ToDictionary throws. A reader row whose orderId is not among
        // the items throws on lookup.
        var sums=items.ToDictionary(r=>Convert.ToInt32(r["id"]),_=>new PendingOrderMeasures());
        var categories=items.ToDictionary(r=>Convert.ToInt32(r["id"]),_=>new Dictionary<string,(string Name,PendingOrderMeasures Value)>(StringComparer.Ordinal));
        decimal? D(string field)=>reader[field] is DBNull?null:Convert.ToDecimal(reader[field]);
        int count=0;
        while(await reader.ReadAsync(ct))
        {
            // The 250,001st row aborts the whole analysis instead of returning partial totals.
            if(++count>250_000)throw new CardRuleException("Bekleyen siparişler 250.000 kalemi aşıyor. Kısmi lojistik analizi üretilmedi.");
            var id=Convert.ToInt32(reader["orderId"]);
            sums[id].Add(D("main")??0,D("realized")??0,D("net"),D("Brm1NetKg"),D("Brm1BrutKg"),D("Brm1Hacim"),D("Yukseklik"),D("En"),D("Boy"),
                Convert.ToString(reader["OlcuBrm"])??"",D("Brm2Carpan"));
            // Codes are trimmed, and the first row seen for a code supplies the category name.
            var code=(Convert.ToString(reader["CategoryCode"])??"").Trim();
            var cats=categories[id];
            if(!cats.ContainsKey(code))cats[code]=(Convert.ToString(reader["CategoryName"])??"Tanımsız Kategori",new());
            cats[code].Value.Add(D("main")??0,D("realized")??0,D("net"),D("Brm1NetKg"),D("Brm1BrutKg"),D("Brm1Hacim"),D("Yukseklik"),D("En"),D("Boy"),
                Convert.ToString(reader["OlcuBrm"])??"",D("Brm2Carpan"));
        }
        foreach(var item in items)
        {
            var id=Convert.ToInt32(item["id"]);
            foreach(var pair in Values(sums[id],available,hidePrices))item[pair.Key]=pair.Value;
            // Categories are ordered by code with ordinal comparison. Each entry gets the same
            // measure keys plus Code and Name.
            item["Categories"]=categories[id].OrderBy(p=>p.Key,StringComparer.Ordinal)
                .Select(p=>{var v=Values(p.Value.Value,available,hidePrices);v["Code"]=p.Key;v["Name"]=p.Value.Name;return v;}).ToArray();
        }
    }
}
