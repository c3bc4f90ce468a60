/*
 * Reads and updates incoming e-irsaliye data in the ERP database, with every query scoped to a
 * single company code. FindRegistered and Match look up existing ERP slips and materials for an
 * archive row. Registered checks inside a transaction whether a slip header belongs to exactly one
 * saved archive. Complete then recomputes the slip totals, upserts sender product-code mappings,
 * flags the archive as saved and writes a log row. The HOLDLOCK and UPDLOCK hints only hold while
 * the caller keeps the same transaction open.
 */
namespace Allevik.Platform.Server;

/// <summary>
/// The company code passed here filters every statement below, so one instance never reads or
/// writes another company's rows.
/// </summary>
sealed class IncomingDispatchStore(ErpDatabaseSettings settings, string company)
{
    ErpDatabaseSettings databaseSettings = settings;
    string companyCode = company;

    /// <summary>
    /// Shared query helper: the transaction may be null for plain reads, and every query uses the
    /// configured command timeout.
    /// </summary>
    System.Threading.Tasks.Task<List<Dictionary<string,object?>>> Rows(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction? t,string sql,System.Threading.CancellationToken ct,params (string,object?)[] values)=>SqlRowReader.Read(c,t,sql,databaseSettings.CommandTimeoutSeconds,ct,values);

    internal System.Threading.Tasks.Task<List<Dictionary<string,object?>>> FindRegistered(Microsoft.Data.SqlClient.SqlConnection c,Dictionary<string,object?> archive,System.Threading.CancellationToken ct)=>Rows(c,null,"SELECT TOP(2) d.Id,d.Turu FROM dbo.MalzemeFisleri d JOIN dbo.Cariler customer ON customer.CariId=d.CariId AND customer.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.No=@no AND d.Turu IN(11,13) AND @tax<>N'' AND (customer.VergiNo=@tax OR customer.TckNo=@tax) ORDER BY d.Id",ct,("@company",companyCode),("@no",archive.GetValueOrDefault("IrsaliyeNo")),("@tax",Convert.ToString(archive.GetValueOrDefault("GonderenVkno"))?.Trim()??""));

    internal async System.Threading.Tasks.Task MarkRead(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,int id,ErpIdentity user,System.Threading.CancellationToken ct)
    {
        const string sql="UPDATE dbo.EIrsaliyelerGelen SET Okundu=1 WHERE Id=@id AND SirketKodu=@company AND ISNULL(Okundu,0)=0";
        using var q=new Microsoft.Data.SqlClient.SqlCommand(sql,c,t){CommandTimeout=databaseSettings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",companyCode);
        // Zero affected rows means the id is missing, belongs to another company or was already
        // read, so the log entry is written only on the first view.
        if(await q.ExecuteNonQueryAsync(ct)==0)return;
        await SqlRecordWriter.Write(c,t,"Log","ID",0,new()
        {["Tarih"]=DateTime.Now,["Header"]="Web App · Gelen e-irsaliye görüntülendi",["Details"]=$"Web App · Gelen ID: {id}",["KullaniciId"]=user.Id,["KullaniciAdiSoyadi"]=user.DisplayName+" · Web App",["SirketKodu"]=companyCode,["ModuleNo"]=16,["ProgramNo"]=6,["KayitId"]=id,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false
        },databaseSettings.CommandTimeoutSeconds,ct);
    }

    /// <summary>
    /// Lookup order: the customer's product-code mapping first. Without a mapping it tries the
    /// material code, then a barcode, then the manufacturer code. A result is returned only when
    /// exactly one material row matches; otherwise the method returns null.
    /// </summary>
    internal async System.Threading.Tasks.Task<Dictionary<string,object?>?> Match(Microsoft.Data.SqlClient.SqlConnection c,int customer,string code,System.Threading.CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(code))return null;
        var mapped=await Rows(c,null,"SELECT MalzemeId FROM dbo.EfaturaMalzemeEsleme WHERE SirketKodu=@company AND CariId=@customer AND ISNULL(Demirbas,0)=0 AND MusteriUrunKodu=@code",ct,("@company",companyCode),("@customer",customer),("@code",code));
        if(mapped.Count>1)throw new Allevik.Platform.Application.CardRuleException("Gönderen ürün kodu için birden fazla eşleme var: "+code,409);
        // With exactly one mapping, only the mapped material id is tried. If that material row is
        // gone, the result is null and none of the fallbacks below run.
        var rows=mapped.Count==1
            ? await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",mapped[0]["MalzemeId"]),("@company",companyCode))
            : await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@code",ct,("@company",companyCode),("@code",code));
        if(mapped.Count!=1&&rows.Count==0)
        {
            var barcode=await new SqlMaterialBarcodeStore(databaseSettings,companyCode).Resolve(c,code,ct);
            if(barcode!=null)rows=await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND MalzemeId=@id",ct,("@company",companyCode),("@id",barcode["MalzemeId"]));
        }
        if(mapped.Count!=1&&rows.Count==0)rows=await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND UreticiKodu=@code",ct,("@company",companyCode),("@code",code));
        return rows.Count==1?rows[0]:null;
    }
    /// <summary>
    /// Returns 0 when the payment code is unknown. HOLDLOCK keeps the looked-up key range locked
    /// until the transaction ends, and two definitions for one code throw 409.
    /// </summary>
    internal async System.Threading.Tasks.Task<int> Payment(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,string code,System.Threading.CancellationToken ct)
    {const string sql="SELECT ID FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code";var rows=await Rows(c,t,sql,ct,("@company",companyCode),("@code",code));if(rows.Count>1)throw new Allevik.Platform.Application.CardRuleException("Ödeme kodunun birden fazla ERP tanımı var.",409);return rows.Count==0?0:Convert.ToInt32(rows[0]["ID"]);}
    internal async System.Threading.Tasks.Task<bool> Registered(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,Dictionary<string,object?> header,System.Threading.CancellationToken ct)
    {
        // Any type other than 11 or 13, including a missing Turu read as 0, returns false without
        // querying.
        if(Convert.ToInt32(header.GetValueOrDefault("Turu")??0) is not (11 or 13)) return false;
        // If the archive table does not exist, the query returns an empty result instead of
        // failing. A match needs the archive's sender tax number to equal the header customer's
        // VergiNo or TckNo.
        const string sql="IF OBJECT_ID(N'dbo.EIrsaliyelerGelen',N'U') IS NULL SELECT CAST(NULL AS int) Id WHERE 1=0 ELSE SELECT TOP(2) a.Id FROM dbo.EIrsaliyelerGelen a WITH(HOLDLOCK) JOIN dbo.Cariler customer WITH(HOLDLOCK) ON customer.CariId=@customer AND customer.SirketKodu=@company WHERE a.SirketKodu=@company AND a.IrsaliyeNo=@no AND a.Kaydedildi=1 AND a.GonderenVkno<>N'' AND (a.GonderenVkno=customer.VergiNo OR a.GonderenVkno=customer.TckNo)";
        var rows=await Rows(c,t,sql,ct,("@company",companyCode),("@customer",header.GetValueOrDefault("CariId")),("@no",header.GetValueOrDefault("No")));
        if(rows.Count>1)throw new Allevik.Platform.Application.CardRuleException("İrsaliye numarası ve cari için birden fazla kayıtlı gelen e-irsaliye arşivi var.",409);
        // A header whose Ozelkod marks it as created from an e-irsaliye must match an archive, so
        // no match throws here instead of returning false.
        if(rows.Count==0&&Convert.ToString(header.GetValueOrDefault("Ozelkod"))=="EirsaliyeKayıt")throw new Allevik.Platform.Application.CardRuleException("Gelen e-irsaliyenin numara/cari/arşiv ilişkisi doğrulanamadı. İlgili kayıtların doğrulanması gerekiyor.",409);
        return rows.Count==1;
    }
    internal async System.Threading.Tasks.Task Complete(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,Allevik.Platform.Application.IncomingDispatchReference reference,Allevik.Platform.Application.IncomingDispatchDocument source,Allevik.Platform.Application.InvoiceEditInput input,int id,ErpIdentity user,System.Threading.CancellationToken ct)
    {
        // Totals are summed from the slip's own detail rows, and COALESCE turns a slip with no
        // lines into zeros. NULLIF leaves DovizGenelToplam null when the exchange rate is 0. Vade
        // falls back to Tarih.
        const string totalSql="UPDATE h SET Brut=a.Brut,Tutar=a.Brut,Isk=a.Isk,Net=a.Net,Kdv=a.Kdv,GenelToplam=a.Total,DovizGenelToplam=a.Total/NULLIF(h.DovizKuru,0),Vade=COALESCE(h.Vade,h.Tarih),FaturaId=0 FROM dbo.MalzemeFisleri h CROSS APPLY(SELECT COALESCE(SUM(d.Brut),0) Brut,COALESCE(SUM(d.IskTutari),0) Isk,COALESCE(SUM(d.Net),0) Net,COALESCE(SUM(d.Kdv),0) Kdv,COALESCE(SUM(d.GenelTutar),0) Total FROM dbo.BelgeDetaylari d WHERE d.IrsaliyeId=h.Id AND d.BelgeId=h.Id AND d.Turu=h.Turu AND d.SirketKodu=h.SirketKodu) a WHERE h.Id=@id AND h.SirketKodu=@company AND h.Turu=@type";
        await Rows(c,t,totalSql,ct,("@id",id),("@company",companyCode),("@type",input.Type));
        // source.Lines and input.Lines are read by the same index, so input.Lines needs at least
        // as many entries as source.Lines. Lines without a code are skipped.
        for(var i=0;i<source.Lines.Length;i++)
        {
            var code=source.Lines[i].Code;if(string.IsNullOrEmpty(code))continue;
            // UPDLOCK with HOLDLOCK makes concurrent completions for the same customer and code
            // wait on each other instead of both inserting a mapping.
            var existing=await Rows(c,t,"SELECT Id FROM dbo.EfaturaMalzemeEsleme WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND MusteriUrunKodu=@code AND ISNULL(Demirbas,0)=0",ct,("@company",companyCode),("@customer",input.CustomerId),("@code",code));if(existing.Count>1)throw new Allevik.Platform.Application.CardRuleException("Tekrarlı malzeme eşlemesi var.",409);
            // The key of an existing mapping is passed so that row is rewritten with the newly
            // chosen material. Otherwise the key is 0.
            await SqlRecordWriter.Write(c,t,"EfaturaMalzemeEsleme","Id",existing.Count==0?0:Convert.ToInt32(existing[0]["Id"]),new(){["SirketKodu"]=companyCode,["CariId"]=input.CustomerId,["MusteriUrunKodu"]=code,["MalzemeId"]=input.Lines[i].MaterialId,["Demirbas"]=false},databaseSettings.CommandTimeoutSeconds,ct);
        }
        const string flagSql="UPDATE dbo.EIrsaliyelerGelen SET Kaydedildi=1 WHERE Id=@id AND SirketKodu=@company AND ISNULL(Kaydedildi,0)=0";
        // Exactly one row must change. If another transaction already set Kaydedildi, this throws
        // 409, while the totals and mappings above were already written in the same transaction t.
        using(var q=new Microsoft.Data.SqlClient.SqlCommand(flagSql,c,t)){q.CommandTimeout=databaseSettings.CommandTimeoutSeconds;q.Parameters.AddWithValue("@id",reference.Id);q.Parameters.AddWithValue("@company",companyCode);if(await q.ExecuteNonQueryAsync(ct)!=1)throw new Allevik.Platform.Application.CardRuleException("Gelen e-irsaliye başka bir işlemde kaydedildi.",409);}
        // KayitId records the archive id, and Details carries both the archive id and the slip id.
        await SqlRecordWriter.Write(c,t,"Log","ID",0,new()
        {["Tarih"]=DateTime.Now,["Header"]="Web App · Gelen e-irsaliye ERP'ye kaydedildi",["Details"]=$"Web App · Gelen ID: {reference.Id} · İrsaliye ID: {id}",["KullaniciId"]=user.Id,["KullaniciAdiSoyadi"]=user.DisplayName+" · Web App",["SirketKodu"]=companyCode,["ModuleNo"]=16,["ProgramNo"]=6,["KayitId"]=reference.Id,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false
        },databaseSettings.CommandTimeoutSeconds,ct);
    }
}
