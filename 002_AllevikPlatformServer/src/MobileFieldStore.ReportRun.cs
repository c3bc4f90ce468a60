/*
 * Builds mobile report data inside serializable SQL transactions on the shared connection. A
 * profitability table is built from sales document lines, incoming stock lines and stock balances,
 * using the caller's transaction. Generic report execution runs up to three stored queries with
 * declared, typed parameters and returns them as named tables. A print layout is saved after a
 * version check. Version strings from the query and report aggregates guard against concurrent
 * edits: the caller sends the version it read, and mismatches are rejected. Row counts above
 * 50,000 abort the whole run rather than returning partial output.
 */
namespace Allevik.Platform.Server;

using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

internal sealed partial class MobileFieldStore
{
    /// <summary>
    /// Method 0 takes each line's cost from ProfitabilityRules. Method 1 replaces it with the unit
    /// cost of the latest matching incoming line.
    /// </summary>
    private async Task<ReportDataTable> MobileProfitability(SqlTransaction t, DateTime from, DateTime to, string warehouseText, int method, bool exclude, CancellationToken ct)
    {
        // The year bounds keep both dates inside the SQL Server datetime range, and the cost
        // method must be 0 or 1.
        if (from.Year < 1753 || to.Year > 9998 || from.Date > to.Date || method is < 0 or > 1)
            throw new ArgumentException("Mobil karlılık analizi tarih/maliyet türü geçersiz.");
        // Warehouses arrive comma-separated and may be quoted. For example "'A1', 'B2'" becomes A1
        // and B2, and empty entries are dropped.
        var warehouses = warehouseText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.Trim('\'')).ToArray();
        if (warehouses.Length > 1000 || warehouses.Any(w => w.Length > 100))
            throw new ArgumentException("Ambar listesi geçersiz.");
        // The end date is widened to 23:59:59 of that day, so the inclusive comparisons cover the
        // whole last day.
        var until = to.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
        var departmentParameters = customerAccess.Unrestricted ? Array.Empty<(string, object)>() : customerAccess.Departments.Select((s, x) => ("@__department" + x, (object)s)).ToArray();
        // Restricted users get one parameter per department (@__department0, @__department1, …).
        // With no departments the filter becomes IN(NULL), which matches no row.
        var scope = customerAccess.Unrestricted ? "1=1" : "b.BolumKodu IN(" + (customerAccess.Departments.Count == 0 ? "NULL" : string.Join(',', departmentParameters.Select(p => p.Item1))) + ")";
        var salesParameters = new (string, object)[] { ("@company", company), ("@from", from.Date), ("@to", until) }.Concat(departmentParameters).ToArray();
        // TOP(50001) fetches one row past the limit so overflow is detected without a separate
        // count. Multiplying by GirisCikisKodu*-1 turns lines with code -1 positive and lines with
        // +1 negative.
        var sales = await Rows("SELECT TOP(50001) d.ID,d.MalzemeId,m.Kodu,m.Adi,m.Ozelkod1,c.Kodu CariKodu,c.Adi CariAdi,p.Adi PlasiyerAdi,CAST(b.Tarih AS date) Tarih,b.No,\r\n d.AnaMiktari*d.GirisCikisKodu*-1 Miktar,d.Brut*d.GirisCikisKodu*-1 Brut,d.Net*d.GirisCikisKodu*-1 Net,d.IskTutari*d.GirisCikisKodu*-1 Isk,d.Kdv*d.GirisCikisKodu*-1 Kdv,d.GenelTutar*d.GirisCikisKodu*-1 Genel,\r\n (SELECT TOP(1) Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) Kategori,\r\n (SELECT TOP(1) Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=@company AND k.AltKategorikodu=m.AltKategorikodu) AltKategori\r\nFROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=b.PlasiyerId AND p.SirketKodu=b.SirketKodu\r\nWHERE d.SirketKodu=@company AND d.Turu IN(8,7) AND b.Durumu=0 AND d.GirisCikisKodu<>0 AND m.Turu IN(0,1,2,3) AND b.Tarih>=@from AND b.Tarih<=@to AND " + DetailWarehouseScope(warehouses,"d") + " AND " + scope + " AND " + CustomerScope("c") + " ORDER BY b.Tarih DESC,b.BelgeId DESC,d.ID DESC",t,ct,salesParameters);
        // The check throws rather than truncating, so no partial report is produced.
        if (sales.Count > 50000) throw new CardRuleException("Mobil karlılık analizi 50.000 satırı aşıyor.");
        // These incoming lines (GirisCikisKodu=1) have no lower date bound. They feed both the
        // cost rules and the method 1 lookup below.
        var entries = await Rows("SELECT d.*,m.Kodu StokKodu FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.GirisCikisKodu=1 AND d.Tarih<=@to AND " + DetailWarehouseScope(warehouses,"d"),t,ct,("@company",company),("@to",until));
        // The query computes the net quantity per stock code and warehouse up to the end date,
        // grouping a null warehouse as an empty string.
        var balances=await Rows("SELECT m.Kodu StokKodu,ISNULL(d.AmbarKodu,N'') AmbarKodu,SUM(d.AnaMiktari*d.GirisCikisKodu) Bakiye FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.Tarih<=@to AND " + DetailWarehouseScope(warehouses,"d") + " GROUP BY m.Kodu,ISNULL(d.AmbarKodu,N'')",t,ct,("@company",company),("@to",until));
        var rules = new ProfitabilityRules(0, true, exclude, branch, customerAccess.Unrestricted ? null : customerAccess.Departments.ToHashSet(StringComparer.OrdinalIgnoreCase), 0, (_,_) => 0, true);
        // The rules are loaded once with entries and balances before the loop, because each
        // Calculate call below reads that state.
        rules.Load(ProfitabilityRows(entries), ProfitabilityRows(balances));
        string[] names={"Cari Kodu","Cari Ünvanı","Satış Temsilcisi","Belge Tarihi","Belge No","Malzeme Kodu","Malzeme Açıklaması","MiktarAnaBrm","Brüt Tutar","Net Tutar","İsk Tutar","Kdv Tutar","Genel Tutar","Maliyet","Kar","Karlılık","Adet Maliyet","Faturadaki Net Fiyat","RaporAciklamasi","Malzeme ÖzelKod1","Kategori","AltKategori"};
        // Only index 3 (Belge Tarihi) is dateTime, indexes 7–17 are double, and the rest are
        // strings. This order must match the value array built per row.
        var cols=names.Select((n,i)=>new ReportDataColumn(n,i==3?"dateTime":i is >=7 and <=17?"double":"string")).ToArray();
        var rowsOut=new List<Dictionary<string,object?>>();
        foreach(var s in sales)
        {
            // A zero quantity aborts the whole report, because unit cost and unit price below
            // divide by it.
            var q=Number(s,"Miktar"); if(q==0) throw new CardRuleException("Mobil karlılık kaynağında miktarı sıfır satır var; bölme tanımsız olduğundan kısmi rapor üretilmedi.");
            var net=Number(s,"Net");
            // Cost is evaluated at the report end date rather than the line date. The returned
            // message fills RaporAciklamasi.
            var (cost,msg)=rules.Calculate(Integer(s,"MalzemeId"),Text(s,"Kodu"),"",to,q,net);
            // The lookup picks the latest incoming line with the same code and material id dated
            // on or before the sale, breaking ties by highest ID. It returns a unit cost including
            // the reflected cost fields, which is multiplied by the sold quantity. With no such
            // line, or a zero quantity on it, the cost is 0. The message from Calculate is kept
            // either way.
            if(method==1){var last=entries.Where(e=>Text(e,"StokKodu")==Text(s,"Kodu")&&Integer(e,"MalzemeId")==Integer(s,"MalzemeId")&&((DateTime)e["Tarih"]!)<=(DateTime)s["Tarih"]!).OrderByDescending(e=>e.GetValueOrDefault("Tarih")).ThenByDescending(e=>Integer(e,"ID")).FirstOrDefault(); var n=last==null?0:Number(last,"AnaMiktari"); var f=n==0?0:MaterialMovementCalculations.UnitCost(new(0,DateTime.Today,1,0,Number(last!,"AnaMiktari"),Number(last!,"Net"),last!.GetValueOrDefault("YansiyanAntrepoMasraflariNet") as decimal?,last.GetValueOrDefault("YansiyanAntrepoMasraflariFiyat") as decimal?,last.GetValueOrDefault("YansiyanGiderlerNet") as decimal?,last.GetValueOrDefault("YansiyanGiderlerNetFiyat") as decimal?,last.GetValueOrDefault("YansiyanDisTicaretMasraflari") as decimal?,last.GetValueOrDefault("YansiyanDisTicaretMasraflariFiyat") as decimal?,last.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleri") as decimal?,last.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat") as decimal?,"")); cost=q*f;}
            var profit=net-cost;
            // Karlılık is profit as a percent of cost. For example, cost 200 and net 250 give
            // profit 50, and 50/(200/100)=25. A zero cost yields 0 instead of dividing.
            var value=new object?[]{s["CariKodu"],s["CariAdi"],s["PlasiyerAdi"],s["Tarih"],s["No"],s["Kodu"],s["Adi"],(double)q,(double)Number(s,"Brut"),(double)net,(double)Number(s,"Isk"),(double)Number(s,"Kdv"),(double)Number(s,"Genel"),(double)cost,(double)profit,(double)(cost==0?0:profit/(cost/100m)),(double)(cost/q),(double)(net/q),msg,s["Ozelkod1"],s["Kategori"],s["AltKategori"]};
            rowsOut.Add(names.Select((n,i)=>new {n,v=value[i]}).ToDictionary(x=>x.n,x=>x.v));
        }
        return new("Table1",cols,rowsOut);
    }

    /// <summary>
    /// With raw set, the report functions are skipped and the tables are returned as the queries
    /// produced them.
    /// </summary>
    internal async Task<MobileReportExecution> ExecuteReport(MobileReportRun input, CancellationToken ct, bool raw=false)
    {
        // At most 500 parameters are accepted, each with a non-blank name up to 128 characters,
        // unique ignoring a leading @ and case.
        if(input.Parameters?.Length>500 || input.Parameters?.Any(p=>p is null || string.IsNullOrWhiteSpace(p.Name)||p.Name.Length>128)==true || input.Parameters?.GroupBy(p=>p.Name.TrimStart('@'),StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1)==true)
            throw new ArgumentException("Rapor parametreleri yinelenmiş veya sınırı aşıyor.");
        // Serializable isolation keeps the definition reads, the version check and the data
        // queries on one consistent state until commit.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var report=input.Id>0?await ReportRow(input.Id,tx,ct):null;
        // A positive report id makes the report's SorguId decide the query, and input.QueryId is
        // then ignored.
        var queryId=report==null?input.QueryId:Integer(report,"SorguId");
        var query=await QueryRow(queryId,tx,ct);
        var qversion=CardRecordValues.Version(await QueryAggregate(queryId,tx,ct));
        var rversion=report==null?"":CardRecordValues.Version(await ReportAggregate(input.Id,tx,ct));
        // The check compares with the report version when a report is used, otherwise with the
        // query version. An empty input version skips it.
        if(!string.IsNullOrEmpty(input.Version) && input.Version!=(report==null?qversion:rversion)) throw new CardRuleException("Rapor tanımı değişti. Yeniden açın.");
        var query2=await Rows(report==null?"SELECT Name,Caption,Type,Deger Value FROM dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id ORDER BY Id":"SELECT Name,Caption,Type,Deger Value FROM dbo.MobilRaporParametre WHERE MobilRaporId=@id ORDER BY Id",tx,ct,("@id",report==null?queryId:input.Id));
        var parameters=new List<SqlParameter>();var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var p in query2)
        {
            var name=Text(p,"Name").TrimStart('@'); if(name.Length==0)continue;
            // Names must start with a letter or underscore. The __mobile prefix is rejected
            // because @__mobileCompany is added to every command.
            if(!System.Text.RegularExpressions.Regex.IsMatch(name,@"^[\p{L}_][\p{L}\p{N}_]*$")||name.StartsWith("__mobile",StringComparison.OrdinalIgnoreCase)||!used.Add(name))
                throw new ArgumentException("Rapor parametre adı geçersiz veya yinelenmiş.");
            // SingleOrDefault cannot see two matches, because duplicate input names were already
            // rejected. Without a supplied value, the stored default is used.
            var given=input.Parameters?.SingleOrDefault(x=>x.Name.TrimStart('@').Equals(name,StringComparison.OrdinalIgnoreCase));
            var type=Text(p,"Type");var value=MobileReportRules.Value(type,given?.Value??Text(p,"Value"),DateTime.Today);
            var dbType=type switch{"System.DateTime"=>System.Data.SqlDbType.DateTime,"System.Int32"=>System.Data.SqlDbType.Int,"System.Decimal"=>System.Data.SqlDbType.Decimal,"System.Double"=>System.Data.SqlDbType.Float,_=>System.Data.SqlDbType.VarChar};
            // Unknown type names become VarChar with Size -1, that is, varchar(max).
            var sp=new SqlParameter("@"+name,dbType){Value=value};if(dbType==System.Data.SqlDbType.VarChar)sp.Size=-1;parameters.Add(sp);
        }
        // A supplied parameter that the definition does not declare is rejected rather than
        // ignored.
        if(input.Parameters?.Any(p=>!used.Contains(p.Name.TrimStart('@')))==true)throw new ArgumentException("Rapor tanımında bulunmayan parametre gönderildi.");
        var tables=new List<ReportDataTable>();
        // Only the first query is required, and empty second or third queries are skipped. Each
        // SQL text is rewritten by MobileReportQueryScope before it runs. Parameters are cloned
        // because a SqlParameter cannot belong to more than one command's collection.
        foreach(var(field,name)in new[]{("Sorgu","Table1"),("Sorgu2","data2"),("Sorgu3","data3")}){var sql=Text(query,field);if(string.IsNullOrWhiteSpace(sql)){if(field=="Sorgu")throw new ArgumentException("Birinci rapor sorgusu boş.");continue;}var scope=new MobileReportQueryScope(connection,tx,company,customerAccess,timeout,reportDatabase);sql=await scope.Rewrite(sql,ct);await using var cmd=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};foreach(SqlParameter p in parameters)cmd.Parameters.Add(((ICloneable)p).Clone());cmd.Parameters.AddWithValue("@__mobileCompany",company);await using var reader=await cmd.ExecuteReaderAsync(ct);
                // Rows are dictionaries keyed by column name, so blank or case-insensitively
                // repeated names would lose values and are rejected.
                var columns=new List<ReportDataColumn>();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);for(int x=0;x<reader.FieldCount;x++){var cn=reader.GetName(x);if(string.IsNullOrWhiteSpace(cn)||!names.Add(cn))throw new ArgumentException("Rapor alanlarının benzersiz adları olmalıdır.");columns.Add(new(cn,ReportColumnType(reader.GetFieldType(x))));}
                // Reading row 50,001 throws. DBNull becomes null, and a second result set is
                // rejected.
                var rows=new List<Dictionary<string,object?>>();
                while(await reader.ReadAsync(ct)){if(rows.Count>=50000)throw new CardRuleException("Rapor 50.000 satır sınırını aşıyor. Parametreleri daraltın; kısmi çıktı verilmedi.");var row=new Dictionary<string,object?>();for(int x=0;x<columns.Count;x++)row[columns[x].Name]=reader.IsDBNull(x)?null:reader.GetValue(x);rows.Add(row);}if(await reader.NextResultAsync(ct))throw new ArgumentException("Her veri sorgusu tek sonuç tablosu döndürmelidir.");tables.Add(new(name,columns,rows));
            }
        var specials=await Rows("SELECT * FROM dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id ORDER BY Id",tx,ct,("@id",queryId));
        // Special functions apply only to the first table, and only when raw is off and ReportTuru
        // is 1.
        if(!raw && Integer(query,"ReportTuru")==1&&specials.Count>0)tables[0]=await ApplyReportFunctions(tx,tables[0],specials,ct);
        await tx.CommitAsync(ct);
        // DataMember true names Table1 as the data member, and anything else leaves it empty.
        return new(queryId,qversion,input.Id,rversion,query,new("MobilRapor",query.GetValueOrDefault("DataMember") is true?"Table1":"","XtraReportBosSerbestRapor",tables));
    }
    /// <summary>
    /// Unlisted CLR types, including Guid and TimeSpan, are reported as string, and short and byte
    /// as int.
    /// </summary>
    internal static string ReportColumnType(Type t)=>t==typeof(decimal)?"decimal":t==typeof(double)?"double":t==typeof(float)?"float":(t==typeof(int)||t==typeof(short)||t==typeof(byte))?"int":t==typeof(long)?"long":t==typeof(DateTime)?"dateTime":t==typeof(bool)?"boolean":t==typeof(byte[])?"base64Binary":"string";

    internal async Task<string> SaveMobileLayout(int id,string version,byte[]bytes,int user,string name,CancellationToken ct)
    {
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // The check runs inside the transaction, so no write happens when the caller's version is
        // stale.
        CheckVersion(await QueryAggregate(id,tx,ct),version);
        await SqlRecordWriter.Write(connection,tx,"MobilRaporSorgu","Id",id,new(){["ReporDesingLayout"]=bytes,["Duzenleyen"]=name+" · Web App",["DuzenlemeTarihi"]=DateTime.Now},timeout,ct);
        // The version is recomputed after the write and returned, so the caller's next save passes
        // CheckVersion.
        await Log(tx,user,name,id,"Mobil Matbu tasarımı kaydedildi",false,ct);var next=CardRecordValues.Version(await QueryAggregate(id,tx,ct));
        await tx.CommitAsync(ct);return next;
    }
}
