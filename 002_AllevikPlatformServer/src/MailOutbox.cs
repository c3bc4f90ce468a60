/*
 * Holds mail events in a database outbox table, written inside the caller's own SQL transaction,
 * instead of sending them right away. A caller makes an instance active for its async flow with
 * Enter; the static entry points look up that active instance and do nothing, or send directly in
 * Deliver's case, when none is active. Queue is where the other queue methods end up: it checks
 * the company's per-kind mail setting, normalizes the recipient, fills receipt amounts from stored
 * records and inserts one row per event key.
 */
using System.Net.Mail;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class MailOutbox(ErpDatabaseSettings settings, MailAudit audit)
{
    private readonly ErpDatabaseSettings databaseSettings = settings;
    /// <summary>
    /// Cached "[catalog].dbo." prefix. It is built on first use and reused afterwards.
    /// </summary>
    private string? databasePrefix;
    private readonly MailAudit auditService = audit;
    /// <summary>
    /// Flows with the async execution context, so static calls made further down the same logical
    /// flow see the outbox their caller entered.
    /// </summary>
    private static readonly AsyncLocal<MailOutbox?> active = new();
    /// <summary>
    /// If the connection string names no catalog, a connection is opened to read the database name.
    /// Any "]" is doubled so the name stays inside its brackets.
    /// </summary>
    private async ValueTask<string> Prefix(CancellationToken ct) { if (databasePrefix is not null) return databasePrefix; var system = new SqlConnectionStringBuilder(databaseSettings.SystemConnectionString).InitialCatalog; if (string.IsNullOrWhiteSpace(system)) { using var connection=new SqlConnection(databaseSettings.SystemConnectionString); await connection.OpenAsync(ct); system=connection.Database; } return databasePrefix="["+system.Replace("]","]]")+"].dbo."; }
    /// <summary>
    /// A missing settings row, or a kind absent from the Options JSON, yields false. HOLDLOCK keeps
    /// the setting row stable for the rest of the caller's transaction.
    /// </summary>
    private async Task<bool> Enabled(SqlConnection c,SqlTransaction t,int company,string kind,CancellationToken ct) { var row=(await SqlRowReader.Read(c,t,"SELECT Options FROM "+await Prefix(ct)+"WebCompanyMailSettings WITH(HOLDLOCK) WHERE CompanyId=@company",databaseSettings.CommandTimeoutSeconds,ct,("@company",company))).SingleOrDefault(); return row is not null && JsonSerializer.Deserialize<Dictionary<string,bool>>((string)row["Options"]!)!.GetValueOrDefault(kind); }
    /// <summary>
    /// With no active outbox the message is sent directly; otherwise delivery goes through the
    /// audit service, under an audit scope when a context is given.
    /// </summary>
    internal static async Task Deliver(MailMessage message,Func<Task> send,CancellationToken ct,MailAuditContext? context=null) { var outbox=active.Value; if(outbox is null){await send();return;} using var scope=context is null?null:MailAudit.Scope(context); await outbox.auditService.Deliver(message,send,ct); }
    /// <summary>
    /// Returns a handle that restores the previously active outbox, so nested Enter calls unwind in
    /// order when disposed.
    /// </summary>
    internal IDisposable Enter() { var previous=active.Value; active.Value=this; return new Exit(()=>active.Value=previous); }
    internal static Task Electronic(SqlConnection c,SqlTransaction t,FormMenu menu,string kind,string table,int id,string uuid,string? number,IReadOnlyDictionary<string,object?> customer,CancellationToken ct) => Queue(c,t,menu.AktifSirket.Id,menu.AktifKullanici.Id,new MailWork(kind,table,id,uuid,number,0,null,0,"",""),Text(customer,"Email"),Text(customer,"Kodu"),Text(customer,"Adi"),ct);
    /// <summary>
    /// A missing key, a null value or DBNull gives an empty string.
    /// </summary>
    internal static string Text(IReadOnlyDictionary<string,object?>row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
    internal static async Task CustomerReceipt(SqlConnection c,SqlTransaction t,string company,int companyId,int user,MailWork work,CancellationToken ct) {
        // The setting is checked before the customer lookup, so disabled kinds cost no customer
        // query.
        var writer=active.Value; if(writer is null||!await writer.Enabled(c,t,companyId,work.Kind,ct))return;
        // An unknown customer becomes an empty row, so Queue records the event as NoRecipient
        // instead of failing.
        var customer=(await SqlRowReader.Read(c,t,"SELECT Kodu,Adi,Email FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",writer.databaseSettings.CommandTimeoutSeconds,ct,("@id",work.CustomerId),("@company",company))).SingleOrDefault() ?? new Dictionary<string,object?>();
        await Queue(c,t,companyId,user,work,Text(customer,"Email"),Text(customer,"Kodu"),Text(customer,"Adi"),ct);
    }
    internal static async Task ForCompany(SqlConnection c,SqlTransaction t,string company,int user,MailWork work,IReadOnlyDictionary<string,object?> customer,CancellationToken ct) {
        var writer=active.Value; if(writer is null) return;
        // The company comes from the audit context, not from the caller. The query below also
        // requires it to carry the given company code, otherwise access is denied.
        var id=writer.auditService.Context().CompanyId??throw new ErpAccessDeniedException();
        var prefix=await writer.Prefix(ct);
        var owner=(await SqlRowReader.Read(c,t,"SELECT ID FROM "+prefix+"Sirketler WHERE ID=@id AND SirketKodu=@company",writer.databaseSettings.CommandTimeoutSeconds,ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        await Queue(c,t,Convert.ToInt32(owner["ID"]),user,work,Text(customer,"Email"),Text(customer,"Kodu"),Text(customer,"Adi"),ct);
    }
    private async Task<MailWork> StoredReceipt(SqlConnection c,SqlTransaction t,int company,MailWork work,CancellationToken ct) {
        // Only receipt kinds get their amount replaced; every other kind is queued as given.
        if(work.Kind is not("cash"or"card"or"cheque"or"note")) return work;
        var prefix=await Prefix(ct);
        // Each source table reads its amount only through a join that restricts the row to the
        // calling company. Any table outside this list throws, so only these fixed names are
        // spliced into the SQL.
        string sql=work.Table=="CariHareketFisleri"?
            "SELECT SUM(h.Tutar) Amount FROM dbo.CariHareketleri h JOIN dbo.CariHareketFisleri f ON f.ID=h.HareketBelgeId AND f.SirketKodu=h.SirketKodu JOIN "+prefix+"Sirketler s ON s.SirketKodu=f.SirketKodu AND s.ID=@company WHERE h.HareketModul=2 AND h.HareketBelgeId=@id AND h.CariId=@customer AND h.Turu=2":
            work.Table is "KasaFisleri"or"CekSenetBordrolari"or"Cekler"or"Senetler"?"SELECT h.["+(work.Table=="KasaFisleri"?"Toplam":"Tutar")+"] Amount FROM dbo.["+work.Table+"] h JOIN "+prefix+"Sirketler s ON s.SirketKodu=h.SirketKodu AND s.ID=@company WHERE h.["+(work.Table is "Cekler"or "Senetler"?"Id":"ID")+"]=@id AND h.["+(work.Table is "Cekler"or "Senetler"?"VerenCariId":"CariId")+"]=@customer":throw new ArgumentException("Makbuz kaynağı geçersiz.");
        var row=(await SqlRowReader.Read(c,t,sql,databaseSettings.CommandTimeoutSeconds,ct,("@company",company),("@id",work.SourceId),("@customer",work.CustomerId))).SingleOrDefault();
        var amount=row is null?null:row.GetValueOrDefault("Amount");
        // A SUM over no matching lines returns one row with a NULL amount, so that case is also
        // rejected here with 409.
        if(amount is null) throw new CardRuleException("Makbuz tutarı yetkili kayıt kapsamında bulunamadı.",409,null);
        return work with{Amount=Convert.ToDecimal(amount)};
    }
    internal static async Task Queue(SqlConnection c,SqlTransaction t,int company,int user,MailWork work,string recipient,string code,string name,CancellationToken ct) {
        var writer=active.Value; if(writer is null)return;
        if(!await writer.Enabled(c,t,company,work.Kind,ct))return;
        var prefix=await writer.Prefix(ct);
        var status="Pending";
        // An unparsable recipient is not thrown back to the caller. The event is still stored, but
        // with a blank recipient and a NoRecipient or Failed status.
        try{ recipient=string.Join(';',ReportMailTransport.Parse(recipient)); }catch(ArgumentException){ status=string.IsNullOrWhiteSpace(recipient)?"NoRecipient":"Failed"; recipient=""; }
        if(status=="Pending") work=await writer.StoredReceipt(c,t,company,work,ct);
        // Example: kind "cash", table "KasaFisleri", source 42, empty Uuid and customer 7 give
        // "cash:KasaFisleri:42::7".
        var key=work.Kind+":"+work.Table+":"+work.SourceId+":"+work.Uuid+":"+work.CustomerId;
        // UPDLOCK with HOLDLOCK makes concurrent transactions with the same company and key insert
        // only one row.
        await using var command=new SqlCommand("IF NOT EXISTS(SELECT 1 FROM "+prefix+"WebMailOutbox WITH(UPDLOCK,HOLDLOCK) WHERE CompanyId=@company AND EventKey=@key) INSERT "+prefix+"WebMailOutbox(CompanyId,UserId,EventKey,Operation,RecordId,OperationNo,CustomerCode,CustomerName,Recipient,Status,Detail,Payload) VALUES(@company,@user,@key,@operation,@id,@no,@code,@name,@recipient,@status,@detail,@payload)",c,t){CommandTimeout=writer.databaseSettings.CommandTimeoutSeconds};
        // Null values are sent as DBNull. The payload is the work after any stored amount was
        // applied.
        foreach(var(n,v)in new[]{("@company",(object)company),("@user",user),("@key",key),("@operation",CompanyMailService.Options[work.Kind]),("@id",work.SourceId),("@no",work.Number),("@code",code),("@name",name),("@recipient",recipient),("@status",status),("@detail",status=="Pending"?"":status=="NoRecipient"?"Cari e-posta adresi tanımlı değil.":"Cari e-posta adresi geçersiz."),("@payload",JsonSerializer.SerializeToUtf8Bytes(work))})command.Parameters.AddWithValue(n,v??DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Dispose runs the restore action, which puts the previous active outbox back.
    /// </summary>
    private sealed class Exit(Action restore):IDisposable{ public void Dispose()=>restore(); }
}
