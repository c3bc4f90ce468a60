/*
 * Reads an ERP layout row after checking its SHA-256 content hash against the caller's version
 * token, lists every user ID, and applies the copy, e-mail default or all-users default action.
 * Apply does its work in one serializable transaction. It rechecks the version under update locks,
 * inserts a new ReportsLayout row when copying or when the source is not an ERP layout, then
 * updates the defaults and writes the business log. Only after all of that does it commit.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// ReportsLayout store for ERP layouts: reads a layout by its ERP Id with a
/// content hash check, and runs copy / e-mail default / all-users default
/// operations in one transaction together with their audit log.
internal static class ReportLayoutAdvancedStore
{
    /// <summary>
    /// Exactly one row must match the id, module and type, with either this company or a null
    /// SirketNo; zero or several matches are reported as access denied rather than not found.
    /// </summary>
    internal static async Task<ReportLayoutSource> ErpSource(SqlConnection c,int timeout,string company,Application.ReportPrintFilter f,CancellationToken ct)
    {
        var r=await SqlRowReader.Read(c,null,"SELECT Adi,DirectCopy,StandartDesing,KopyaSayisi,Report FROM dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)",timeout,ct,("@id",f.LayoutId),("@module",f.Module),("@type",f.Type),("@company",company));
        if(r.Count!=1)throw new ErpAccessDeniedException();
        var d=r[0];var bytes=d["Report"] as byte[]??throw new Application.CardRuleException("Dizayn boş.",409);
        // The version token must equal the hex SHA-256 of the Report bytes, compared
        // case-insensitively, so a layout edited since the list was loaded fails with 409.
        if(!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),f.Version,StringComparison.OrdinalIgnoreCase))throw new Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);
        // A null copy count becomes 1, and DirectCopy or StandartDesing count as set only when the
        // value is boolean true.
        return new(Convert.ToString(d["Adi"])??"",bytes,d["DirectCopy"] is true,d["StandartDesing"] is true,d["KopyaSayisi"]==null?1:Convert.ToInt32(d["KopyaSayisi"]));
    }

    /// <summary>
    /// Feeds the users argument of Apply for the all-default action.
    /// </summary>
    internal static async Task<int[]> UserIds(SqlConnection system,int timeout,CancellationToken ct)
    {
        var r=await SqlRowReader.Read(system,null,"SELECT ID FROM dbo.Kullanicilar",timeout,ct);return r.Select(r=>Convert.ToInt32(r["ID"])).ToArray();
    }

    /// <summary>
    /// Returns the layout id the action ended on: the existing ERP id for default actions on ERP
    /// layouts, otherwise the id of the newly inserted row.
    /// </summary>
    internal static async Task<int> Apply(SqlConnection c,int timeout,string company,int user,string userName,Application.ReportPrintFilter f,ReportLayoutSource source,string action,int[] users,CancellationToken ct)
    {
        if(action is not("copy-company" or "mail-default" or "all-default"))throw new ArgumentException("Dizayn komutu geçersiz.");
        // Serializable isolation plus the UPDLOCK/HOLDLOCK hints below keep checked rows locked
        // until commit, so a version check and the following writes cannot interleave with another
        // writer; a single command and parameter set is reused for every statement.
        using var tx=c.BeginTransaction(IsolationLevel.Serializable);using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=timeout};
        // A null version becomes an empty string so the parameter always has a value.
        foreach(var p in new[]{("@company",(object)company),("@module",f.Module),("@type",f.Type),("@id",f.LayoutId),("@version",f.Version??""),("@name",source.Name+(action=="copy-company"?" (Kopya)":"")),("@bytes",source.Bytes),("@copies",source.Copies),("@direct",source.DirectCopy),("@standard",source.Standard)})q.Parameters.AddWithValue(p.Item1,p.Item2);
        int id=f.LayoutId;
        if(action!="copy-company"&&f.Erp)
        {
            // CONVERT style 2 yields hex without a 0x prefix, the same form Convert.ToHexString
            // produces in ErpSource, so both checks accept the same token.
            q.CommandText="SELECT CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2) FROM dbo.ReportsLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)";
            // A missing row yields a null scalar, which becomes an empty string and is rejected as
            // a changed layout.
            var hash=Convert.ToString(await q.ExecuteScalarAsync(ct));if(string.IsNullOrEmpty(hash)||!string.Equals(hash,f.Version,StringComparison.OrdinalIgnoreCase))throw new Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);
        }
        else
        {
            // Web layouts are versioned by their 8-byte Revision rendered as hex; copies skip this
            // check and only insert.
            if(action!="copy-company"){q.CommandText="SELECT CONVERT(varchar(64),CONVERT(varbinary(8),Revision),2) FROM dbo.WebReportLayout WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Modul=@module AND Tur=@type";var revision=Convert.ToString(await q.ExecuteScalarAsync(ct));if(string.IsNullOrEmpty(revision)||!string.Equals(revision,f.Version,StringComparison.OrdinalIgnoreCase))throw new Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);}
            q.CommandText="INSERT dbo.ReportsLayout(Adi,DirectCopy,KayitTarihi,Modul,KopyaSayisi,Report,SirketNo,StandartDesing,Tur) OUTPUT INSERTED.ID VALUES(@name,@direct,GETDATE(),@module,@copies,@bytes,@company,@standard,@type)";
            // @id is repointed to the new row so the default updates and the log below target the
            // copy, not the source.
            id=Convert.ToInt32(await q.ExecuteScalarAsync(ct));q.Parameters["@id"].Value=id;
        }
        // Clears the e-mail default on every company or shared layout of this module and type
        // before setting it on @id, leaving one marked row.
        if(action=="mail-default"){q.CommandText="UPDATE dbo.ReportsLayout SET EmailStandartDesing=0 WHERE Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL) AND EmailStandartDesing=1;UPDATE dbo.ReportsLayout SET EmailStandartDesing=1 WHERE ID=@id";await q.ExecuteNonQueryAsync(ct);}
        // Distinct skips duplicate user ids; each user gets an update-or-insert in both tables,
        // and @target is removed after each pass so the next user's value is added fresh.
        if(action=="all-default")foreach(var u in users.Distinct()){q.Parameters.AddWithValue("@target",u);q.CommandText="UPDATE dbo.KullaniciDizaynOndegerleri WITH(UPDLOCK,HOLDLOCK) SET DizaynId=@id WHERE KullId=@target AND Modul=@module AND Tur=@type;IF @@ROWCOUNT=0 INSERT dbo.KullaniciDizaynOndegerleri(KullId,Modul,Tur,DizaynId) VALUES(@target,@module,@type,@id);UPDATE dbo.WebReportPrintPreference WITH(UPDLOCK,HOLDLOCK) SET LayoutId=@id,ErpSource=1 WHERE SirketKodu=@company AND UserId=@target AND Module=@module AND ReportType=@type;IF @@ROWCOUNT=0 INSERT dbo.WebReportPrintPreference(SirketKodu,UserId,Module,ReportType,LayoutId,ErpSource) VALUES(@company,@target,@module,@type,@id,1)";await q.ExecuteNonQueryAsync(ct);q.Parameters.RemoveAt("@target");}
        // The log is written inside the transaction, and its flag is true exactly when a new row
        // was inserted above.
        await ErpBusinessLog.Write(c,tx,timeout,company,user,userName,f.Module,f.Type,id,"Rapor dizaynı · "+action,action=="copy-company"||!f.Erp,ct,false,null,ErpBusinessLog.Card(id,source.Name));
        // If anything before this throws, the transaction is disposed uncommitted and SqlClient
        // rolls it back.
        await tx.CommitAsync(ct);return id;
    }
}
