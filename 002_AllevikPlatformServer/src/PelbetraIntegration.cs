/*
 * Reads and saves a company's Pelbetra parameter rows with optimistic concurrency. Open reads the
 * rows for the authority's company and returns a hash of them as the version, together with the
 * first row's values. If the table is missing, it returns an unavailable default instead. Save
 * checks that version again inside a serializable transaction, then inserts one row or overwrites
 * every existing row, writes a business log entry, runs the reauthorize callback and commits.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed record PelbetraParameterSave(string Version,PelbetraOptions Options);
internal sealed class PelbetraParameters(SqlConnection db,IntegrationExportContext authority,int timeout,string businessDatabase)
{
    static string S(IReadOnlyDictionary<string,object?> row,string key)=>IntegrationRecordValues.S(row,key);
    /// <summary>
    /// Each boolean comes back false only when the stored value is boolean false; a missing key,
    /// null or null row gives true.
    /// </summary>
    internal static PelbetraOptions Values(IReadOnlyDictionary<string,object?>? row)=>new(
        S(row!,"XmlKlasor"),S(row!,"ProjeKodu"),S(row!,"MuhasebeKoduOnEki"),S(row!,"DepoKodu"),S(row!,"PosKodu"),S(row!,"PlasiyerKodu"),
        S(row!,"KasaKodu"),row?.GetValueOrDefault("CariOtomatikAc") is not false,row?.GetValueOrDefault("PosPlasiyerdenAl") is not false,
        row?.GetValueOrDefault("KasaPlasiyerdenAl") is not false);
    internal static void Validate(PelbetraOptions? value)
    {
        // Only null strings are rejected, so empty strings pass, and the three boolean options are
        // not checked.
        if(value is null||new[]{value.XmlFolder,value.Project,value.AccountPrefix,value.Warehouse,value.Pos,value.Salesperson,value.Cash}.Any(v=>v is null))
            throw new ArgumentException("Pelbetra aktarım seçenekleri geçersiz.");
    }
    /// <summary>
    /// Inside Save's transaction, UPDLOCK with HOLDLOCK keeps the company's rows and range locked
    /// until commit, so nothing can change or insert rows between the hash check and the write.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? tx,CancellationToken ct)=>
        await SqlRowReader.Read(db,tx,"SELECT * FROM dbo.PelbetraParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",timeout,ct,("@company",authority.Company));
    internal async Task<object?> Open(bool canEdit,CancellationToken ct)
    {
        try
        {
            var rows=await Rows(null,ct);
            return new{available=true,exists=rows.Count>0,version=IntegrationRecordValues.Hash(rows),values=Values(rows.FirstOrDefault()),canEdit};
        }
        catch(SqlException e)when(e.Number==208){return new{available=false,canEdit=false,version="",values=new PelbetraOptions("", "", "", "", "", "", "", true, true, true),exists=false,message="Veritabanı güncelleme çalıştırınız."};}
    }
    internal async Task<object?> Save(PelbetraParameterSave input,Func<CancellationToken,Task> reauthorize,CancellationToken ct)
    {
        Validate(input.Options);
        using var tx=db.BeginTransaction(IsolationLevel.Serializable);
        var rows=await Rows(tx,ct);
        // A version that differs from the one Open returned means another save happened in
        // between, and the caller must reopen.
        if(IntegrationRecordValues.Hash(rows)!=input.Version)throw new CardRuleException("Pelbetra şirket parametreleri değişti. Yeniden açın.");
        var count=rows.Count;
        var b=input.Options;
        var values=new Dictionary<string,object?>{["SirketKodu"]=authority.Company,["XmlKlasor"]=b.XmlFolder,["ProjeKodu"]=b.Project,
            ["MuhasebeKoduOnEki"]=b.AccountPrefix,["DepoKodu"]=b.Warehouse,["PosKodu"]=b.Pos,["PlasiyerKodu"]=b.Salesperson,["KasaKodu"]=b.Cash,
            ["CariOtomatikAc"]=b.CreateCustomers,["PosPlasiyerdenAl"]=b.PosFromSalesperson,["KasaPlasiyerdenAl"]=b.CashFromSalesperson};
        var schema=await SqlRecordSchema.Read(db,tx,"PelbetraParametre",timeout,ct);SqlRecordSchema.Validate(schema,values,count==0);
        // With no rows, the writer gets key 0 and its result becomes id. Otherwise every row is
        // overwritten with the same values, and id keeps the first, lowest Id because rows are
        // ordered by Id.
        var id=0;if(count==0)id=await SqlRecordWriter.Write(db,tx,"PelbetraParametre","Id",0,values,timeout,ct);
        else foreach(var row in rows){int current=Convert.ToInt32(row["Id"]);await SqlRecordWriter.Write(db,tx,"PelbetraParametre","Id",current,values,timeout,ct);
            if(id==0)id=current;}
        // Math.Max reports one definition when a row was just inserted instead of zero.
        await ErpBusinessLog.Write(db,tx,timeout,authority.Company,authority.UserId,authority.Actor.LoginName,0,0,id,
            "Pelbetra şirket parametreleri",count==0,ct,targetDatabase:businessDatabase,details:ErpBusinessLog.Fields(("Tanım Sayısı",Math.Max(1,count))));
        // Reauthorize runs before commit, so if it throws, the uncommitted transaction is rolled
        // back on disposal.
        await reauthorize(ct);
        await tx.CommitAsync(ct);return new{saved=true};
    }
}
internal sealed record PelbetraExecute(string Ticket);
