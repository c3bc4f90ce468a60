/*
 * Logs each outgoing mail message in a SQL outbox table around its delivery: a row is written as
 * Sending before the send runs, then updated to Accepted or Unknown depending on whether delivery
 * threw. The details stored on the row come from an ambient context set through Scope or, when no
 * scope is active, from the current HTTP session and user claims.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Allevik.Platform.Server;

internal sealed record MailAuditContext(int? CompanyId,int? UserId,string Operation,int? RecordId=null,string OperationNo="",string CustomerCode="",string CustomerName="",long? TaskId=null,int? MembershipCompanyId=null,int? MembershipAccountId=null);

internal sealed class MailAudit : IMailDeliveryAudit
{
    /// <summary>
    /// AsyncLocal flows across awaits, so a context set by Scope before sending is still visible
    /// when Begin runs on another thread.
    /// </summary>
    private static readonly AsyncLocal<MailAuditContext?> current=new();
    private readonly ErpDatabaseSettings settings;
    private readonly IHttpContextAccessor accessor;
    public MailAudit(ErpDatabaseSettings settings,IHttpContextAccessor accessor){this.settings=settings;this.accessor=accessor;}
    /// <summary>
    /// Disposing the returned object puts back the value that was current before, so nested scopes
    /// unwind correctly when disposed in reverse order.
    /// </summary>
    internal static IDisposable Scope(MailAuditContext value){var old=current.Value;current.Value=value;return new Restore(()=>current.Value=old);}
    /// <summary>
    /// Without a scope, a missing or non-numeric session CompanyId or erpUserId claim becomes null,
    /// and the operation label is fixed.
    /// </summary>
    internal MailAuditContext Context(){if(current.Value is {} a)return a;var c=accessor.HttpContext;return new MailAuditContext(ParseInt(c?.Session.GetString("CompanyId")),ParseInt(c?.User.FindFirst("erpUserId")?.Value),"E-posta");}
    /// <summary>
    /// When the context already has a TaskId, no row is inserted and that id is returned, so Finish
    /// updates the existing row. Recipients are joined with ';', and null values are sent as
    /// DBNull.
    /// </summary>
    internal async Task<long> Begin(System.Net.Mail.MailMessage message,CancellationToken ct){var info=Context();if(info.TaskId is {} taskId)return taskId;await using var c=new Microsoft.Data.SqlClient.SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);await using var q=new Microsoft.Data.SqlClient.SqlCommand("INSERT dbo.WebMailOutbox(TaskNo,Source,CreatedAt,Detail,CompanyId,UserId,MembershipCompanyId,MembershipAccountId,Operation,RecordId,OperationNo,CustomerCode,CustomerName,Recipient,Status,AttemptAt) OUTPUT INSERTED.Id VALUES(NEWID(),N'Web App',SYSUTCDATETIME(),N'',@company,@user,@membershipCompany,@membershipAccount,@operation,@id,@no,@code,@name,@recipient,'Sending',SYSUTCDATETIME())",c){CommandTimeout=settings.CommandTimeoutSeconds};foreach(var(k,v)in new (string,object?)[]{("@company",info.CompanyId),("@user",info.UserId),("@membershipCompany",info.MembershipCompanyId),("@membershipAccount",info.MembershipAccountId),("@operation",info.Operation),("@id",info.RecordId),("@no",info.OperationNo),("@code",info.CustomerCode),("@name",info.CustomerName),("@recipient",string.Join(';',message.To.Cast<System.Net.Mail.MailAddress>().Select(a=>a.Address)))})q.Parameters.AddWithValue(k,v??DBNull.Value);return Convert.ToInt64(await q.ExecuteScalarAsync(ct));}
    /// <summary>
    /// The status filter means a row already marked Accepted is never changed. AcceptedAt is
    /// cleared unless the new status is Accepted.
    /// </summary>
    internal async Task Finish(long id,string status,CancellationToken ct){await using var c=new Microsoft.Data.SqlClient.SqlConnection(settings.SystemConnectionString);await c.OpenAsync(ct);await using var q=new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo.WebMailOutbox SET Status=@status,AcceptedAt=CASE WHEN @status='Accepted' THEN SYSUTCDATETIME() END,Detail=@detail WHERE Id=@id AND Status IN('Sending','Unknown')",c){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@status",status);q.Parameters.AddWithValue("@detail",status=="Accepted"?"SMTP sunucusu kabul etti; alıcıya teslim bilgisi değildir.":"SMTP kabulü doğrulanamadı. Alıcı/posta sunucusu kontrol edilmelidir.");await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Finish uses CancellationToken.None so the final status is still written if the caller
    /// cancels. The original exception is rethrown after the row is marked Unknown.
    /// </summary>
    public async Task Deliver(System.Net.Mail.MailMessage message,Func<Task>deliver,CancellationToken ct){var id=await Begin(message,ct);try{await deliver();}catch{await Finish(id,"Unknown",CancellationToken.None);throw;}await Finish(id,"Accepted",CancellationToken.None);}
    /// <summary>
    /// For example, "12" gives 12, while "abc" or null gives null.
    /// </summary>
    internal static int? ParseInt(string? text)=>int.TryParse(text,out var v)?v:null;
    private sealed class Restore(Action action):IDisposable{public void Dispose()=>action();}
}

/// <summary>
/// Optional members default to 0, null or an empty string.
/// </summary>
internal sealed record MailWork(string Kind,string Table,int SourceId,string Uuid,string Number,int CustomerId=0,DateTime?Date=null,decimal Amount=0,string Currency="",string CompanyTitle="");
