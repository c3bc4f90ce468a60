/*
 * Stores the automatic-update workflow's state in the system database and queues its notification
 * mail. The workflow state lives in a single policy row, run rows with an appended JSON step log,
 * mail rows and license sessions. Most methods open a short-lived connection per call through
 * Read/Execute. Multi-step changes run in one transaction that commits only after every step,
 * including the business-log entry, succeeds. An exclusive session app lock taken by Lease lets
 * only one updater work at a time. A transaction-owned lock on the license-seat resource keeps
 * manual requests and session expiry from running at the same time.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class AutomaticUpdateStore
{
    /// <summary>
    /// Supplies the system connection string and the default command timeout used by every query
    /// here.
    /// </summary>
    readonly ErpDatabaseSettings settings;
    /// <summary>
    /// Subject that marks backup-warning mails. Queue and QueueCompleted compare against it to tell
    /// warning mails from completion mails.
    /// </summary>
    internal const string BackupWarningSubject = "Allevik ERP Web App · SQL yedek uyarısı";
    /// <summary>
    /// SQL predicate for a manual run that has not reached a resting status. It uses the same
    /// status list that PendingManual and RequestManual write out inline.
    /// </summary>
    internal const string ManualActive = "Mode='Manual' AND Status NOT IN('Succeeded','Failed','Blocked','NoUpdate','Cancelled','Recovered','RetryAllowed')";
    /// <summary>
    /// Web defaults give camelCase property names, both for the policy calendars and for every
    /// step-log entry written here.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public AutomaticUpdateStore(ErpDatabaseSettings settings) => this.settings = settings;
    /// <summary>
    /// Returned as a 409 whenever the singleton policy row (Id=1) is absent.
    /// </summary>
    internal static CardRuleException MissingPolicy() => new("Otomatik güncelleme ayarlarının başlangıç kaydı eksik. SistemDB için Veritabanı Güncelleme işlemini çalıştırın.",409);
    /// <summary>
    /// Returns an open connection that holds the updater lock, or null when another session holds
    /// it. The lock is owned by the session, so it lasts until the caller disposes the returned
    /// connection.
    /// </summary>
    internal async Task<SqlConnection> Lease(CancellationToken ct)
    {
        var c = new SqlConnection(settings.SystemConnectionString);
        try
        {
            await AutomaticUpdateSqlDiagnostics.Open(c, UpdateSqlScope.SystemDb, null, ct);
            var r = await AutomaticUpdateSqlDiagnostics.Run(UpdateSqlScope.SystemDb, UpdateSqlOperation.UpdateLease, null, () => SqlRowReader.Read(c,null,
                "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'Web App:AutomaticUpdate',@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0; SELECT @r Result",
                30,ct));
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code otherwise.
            // With LockTimeout=0 it never waits, so a busy lock yields null at once.
            if (Convert.ToInt32(r[0]["Result"]) >= 0) return c;
            await c.DisposeAsync();return null;
        }
        catch { await c.DisposeAsync();throw; }
    }

    /// <summary>
    /// Throws unless the given lease connection still holds the updater lock in Exclusive mode.
    /// This catches a lease that was lost, for example when its session was closed.
    /// </summary>
    internal async Task AssertLease(SqlConnection lease,CancellationToken ct)
    {
        var r=await AutomaticUpdateSqlDiagnostics.Run(UpdateSqlScope.SystemDb, UpdateSqlOperation.UpdateLease, null, () => SqlRowReader.Read(
            lease,null,"SELECT APPLOCK_MODE('public','Web App:AutomaticUpdate','Session') Mode",30,ct));
        if(!Equals(r.Single()["Mode"],"Exclusive"))throw new InvalidOperationException("Güncelleme kilidi kaybedildi.");
    }

    /// <summary>
    /// Each call opens its own connection, so separate Read calls never share a transaction. Each
    /// row comes back as a column-name dictionary.
    /// </summary>
    internal async Task<List<Dictionary<string,object>>> Read(string sql,CancellationToken ct,params (string,object)[] args)
    {
        using var c=new SqlConnection(settings.SystemConnectionString);
        await AutomaticUpdateSqlDiagnostics.Open(c, UpdateSqlScope.SystemDb, null, ct);
        return await AutomaticUpdateSqlDiagnostics.Run(UpdateSqlScope.SystemDb, UpdateSqlOperation.Query, null, () => SqlRowReader.Read(c,null,sql,settings.CommandTimeoutSeconds,ct,args));
    }
    /// <summary>
    /// Runs a statement through Read and discards any rows it returns.
    /// </summary>
    internal async Task Execute(string sql,CancellationToken ct,params (string,object)[] args)=>await Read(sql,ct,args);
    /// <summary>
    /// Returns the policy together with its ConfigVersion as a string, which acts as an
    /// optimistic-concurrency token, and the id of the admin who last authorized it.
    /// </summary>
    internal async Task<(AutomaticUpdatePolicy Policy,string State,int User)> Policy(CancellationToken ct)
    {
        var r=await Read("SELECT * FROM dbo.WebUpdatePolicy WHERE Id=1",ct);
        var p=r.SingleOrDefault()??throw MissingPolicy();
        // A NotificationCompanyId that is not an int, such as a database null, becomes null.
        // Calendars is stored as JSON text.
        return (new((bool)p["Enabled"],(string)p["ManifestUrl"],(string)p["PublicKeyPem"],JsonSerializer.Deserialize<UpdateCalendarBinding[]>((string)p["Calendars"],Json),p["NotificationCompanyId"] is int id?id:null),((Guid)p["ConfigVersion"]).ToString(),Convert.ToInt32(p["AuthorizedBy"]));
    }
    /// <summary>
    /// Saves the policy only if the caller's version token still matches. The row is locked first,
    /// so two admins saving from the same token cannot both succeed.
    /// </summary>
    internal async Task Save(AutomaticUpdatePolicySave input,int user,string name,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString);
        await AutomaticUpdateSqlDiagnostics.Open(c, UpdateSqlScope.SystemDb, null, ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // UPDLOCK and HOLDLOCK inside a serializable transaction keep the row locked until commit,
        // so the token check and the update act as one step.
        var current=await SqlRowReader.Read(c,tx,"SELECT ConfigVersion FROM dbo.WebUpdatePolicy WITH(UPDLOCK,HOLDLOCK) WHERE Id=1",settings.CommandTimeoutSeconds,ct);
        var row=current.SingleOrDefault()??throw MissingPolicy();
        if(((Guid)row["ConfigVersion"]).ToString()!=input.Version)throw new CardRuleException("Güncelleme ayarları değişti. Yeniden açın.",409);
        // NEWID() issues a new token, which makes every other open editor stale. Clearing
        // NextCheckAt resets the stored next-check time.
        await SqlRowReader.Read(c,tx,
            "UPDATE dbo.WebUpdatePolicy SET Enabled=@enabled,ManifestUrl=@url,PublicKeyPem=@key,Calendars=@calendars,NotificationCompanyId=@company,AuthorizedBy=@user,UpdatedAt=SYSUTCDATETIME(),ConfigVersion=NEWID(),NextCheckAt=NULL WHERE Id=1",
            settings.CommandTimeoutSeconds,ct,("@enabled",input.Policy.Enabled),("@url",input.Policy.ManifestUrl),("@key",input.Policy.PublicKeyPem),("@calendars",JsonSerializer.Serialize(input.Policy.Calendars,Json)),("@company",input.Policy.NotificationCompanyId),("@user",user));
        // The business-log entry is written in the same transaction, so a failed log write also
        // undoes the policy change.
        await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,1,"Otomatik güncelleme ayarları",false,ct,false,
            null,"Saat tanımlı şirketlerin kapanışından bir saat sonra · Etkin: "+input.Policy.Enabled.ToString());
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Moves a run to a new status and appends a step entry. FinishedAt is set only for terminal
    /// statuses and is reset to NULL for any other status. A null backups argument leaves
    /// BackupInfo unchanged.
    /// </summary>
    internal async Task State(Guid run,string status,string message,CancellationToken ct,string backups=null)
    {
        // The step level maps Failed and NeedsAttention to error, Blocked to warning, Succeeded to
        // success and everything else to info. BackupWarnings relies on these levels later.
        await Execute("UPDATE dbo.WebUpdateRun SET Status=@status,Message=@message,UpdatedAt=SYSUTCDATETIME(),BackupInfo=COALESCE(@backups,BackupInfo),StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)),FinishedAt=CASE WHEN @status IN('Succeeded','Failed','NeedsAttention','Recovered','Blocked','NoUpdate','Cancelled') THEN SYSUTCDATETIME() ELSE NULL END WHERE Id=@id",
            ct,("@id",run),("@status",status),("@message",message),("@backups",backups),("@step",JsonSerializer.Serialize(new{time=DateTimeOffset.UtcNow,status,message,level=status is "Failed" or "NeedsAttention"?"error":status=="Blocked"?"warning":status=="Succeeded"?"success":"info"},Json)));
    }

    /// <summary>
    /// Records a failed update check as its own run. A failure with the same message in the last 15
    /// minutes suppresses it, so a check that keeps failing does not add a run on every attempt.
    /// </summary>
    internal async Task ControlFailure(string message,CancellationToken ct)
    {
        var recent=await Read("SELECT TOP(1) Id FROM dbo.WebUpdateRun WHERE Version=N'Kontrol' AND Status='Failed' AND Message=@message AND StartedAt>DATEADD(minute,-15,SYSUTCDATETIME())",ct,("@message",message));
        if(recent.Count>0)return;
        // The run is attributed to the policy's authorizing admin. If the policy row is missing,
        // the MissingPolicy error is thrown before anything is inserted.
        var (_,_,user)=await Policy(ct);var id=Guid.NewGuid();
        await Execute("INSERT dbo.WebUpdateRun(Id,Version,Status,StartedAt,UpdatedAt,AuthorizedBy,Message,PolicySnapshot,BackupInfo,StepLog,AdminAcknowledgements,Mode,Source) VALUES(@id,N'Kontrol','Checking',SYSUTCDATETIME(),SYSUTCDATETIME(),@user,@message,N'{}',N'[]',N'[]',N'[]',N'Automatic',N'Web App')",
            ct,("@id",id),("@user",user),("@message",message));
        // The run is inserted as Checking and then passed through State, which appends the Failed
        // step and stamps FinishedAt.
        await State(id,"Failed",message,ct);
    }

    /// <summary>
    /// Queues one mail per recipient for a run in a single serializable transaction. The recipients
    /// are a fixed address plus every admin email that parses.
    /// </summary>
    internal async Task Queue(Guid run,string subject,string body,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString);
        await AutomaticUpdateSqlDiagnostics.Open(c, UpdateSqlScope.SystemDb, null, ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // The set ignores case, so the same address written in different cases is queued once.
        var recipients=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"info@vendor.example"};
        foreach(var row in await SqlRowReader.Read(c,tx,"SELECT Email FROM dbo.Kullanicilar WHERE AdminYetki=1",settings.CommandTimeoutSeconds,ct))
        {
            var value=Convert.ToString(row["Email"])?.Trim();
            if(string.IsNullOrWhiteSpace(value))continue;
            // One field can yield several addresses. A field that fails to parse is skipped and
            // does not stop the other recipients.
            try{foreach(var recipient in ReportMailTransport.Parse(value))recipients.Add(recipient);}
            catch(ArgumentException){}
        }
        // Inserts only where (RunId, Recipient) has no row yet, so repeated calls for the same run
        // do not duplicate mails. A recipient who already has a warning mail gets no second row
        // here.
        foreach(var recipient in recipients)
            await SqlRowReader.Read(c,tx,"IF NOT EXISTS(SELECT 1 FROM dbo.WebUpdateMail WITH(UPDLOCK,HOLDLOCK) WHERE RunId=@run AND Recipient=@email) INSERT dbo.WebUpdateMail(RunId,Recipient,Subject,Body,Status,Attempts,NextAttemptAt,Source) VALUES(@run,@email,@subject,@body,N'Pending',0,SYSUTCDATETIME(),N'Web App')",
                settings.CommandTimeoutSeconds,ct,("@run",run),("@email",recipient),("@subject",subject),("@body",body));
        // For a completion mail, this turns the run's existing warning rows into the completion
        // message and requeues them. Example: an admin who received a backup warning gets the
        // final result in that same row, because the insert above skipped them.
        if(subject != BackupWarningSubject)
            await SqlRowReader.Read(c,tx,"UPDATE dbo.WebUpdateMail SET Subject=@subject,Body=@body,Status='Pending',Attempts=0,NextAttemptAt=SYSUTCDATETIME(),SentAt=NULL,LastError=NULL WHERE RunId=@run AND Subject=@warning",
                settings.CommandTimeoutSeconds,ct,("@run",run),("@subject",subject),("@body",body),("@warning",BackupWarningSubject));
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Queues completion mail for up to 20 finished runs, oldest first, that have no mail other
    /// than backup warnings. Once a run is queued it drops out of the query, so repeated calls work
    /// through the backlog.
    /// </summary>
    internal async Task QueueCompleted(CancellationToken ct)
    {
        foreach(var r in await Read("SELECT TOP(20) Id,Version,Status,Message,UpdatedAt,AuthorizedBy,StepLog FROM dbo.WebUpdateRun r WHERE Status IN('Succeeded','Failed','NeedsAttention','Recovered') AND NOT EXISTS(SELECT 1 FROM dbo.WebUpdateMail m WHERE m.RunId=r.Id AND m.Subject<>N'Allevik ERP Web App · SQL yedek uyarısı') ORDER BY StartedAt",ct))
        {
            var id=(Guid)r["Id"];
            // Every status other than Succeeded, Recovered and NeedsAttention, in practice Failed,
            // gets the not-completed title.
            var title=(string)r["Status"]switch{"Succeeded"=>"Güncelleme tamamlandı","Recovered"=>"Kurtarma doğrulandı","NeedsAttention"=>"Güncelleme inceleme bekliyor",_=>"Güncelleme tamamlanamadı"};
            // UpdatedAt is treated as UTC and shown in a fixed time zone. Any backup warnings from
            // the step log are appended to the body.
            await Queue(id,$"Allevik ERP Web App · {title}",
                $"Sürüm: {r["Version"]}\nSonuç: {r["Message"]}\nİşlem: {r["Id"]}\nZaman: {TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)r["UpdatedAt"],DateTimeKind.Utc),TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")):dd.MM.yyyy HH:mm:ss}\nYetkilendiren admin ID: {r["AuthorizedBy"]}\nKaynak: Web App{BackupWarnings((string)r["StepLog"])}",ct);
        }
    }
/// <summary>
/// Collects the messages of step-log entries whose level is warning and whose status is BackingUp,
/// each on its own line. Step entries written by other statuses or levels are left out.
/// </summary>
internal static string BackupWarnings(string steps){
    using var document=JsonDocument.Parse(steps);
    return string.Concat(document.RootElement.EnumerateArray()
        .Where(x=>x.TryGetProperty("level",out var level)&&level.GetString()=="warning"&&x.GetProperty("status").GetString()=="BackingUp")
        .Select(x=>$"\nUyarı: {x.GetProperty("message").GetString()}"));
}
    /// <summary>
    /// Records a backup warning without changing the run's Status, then mails it. Each call adds
    /// one more warning to the step log, and the mail lists all warnings so far.
    /// </summary>
    internal async Task BackupWarning(Guid run,string message,string backups,CancellationToken ct)
    {
        await Execute("UPDATE dbo.WebUpdateRun SET Message=@message,BackupInfo=@backups,UpdatedAt=SYSUTCDATETIME(),StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)) WHERE Id=@id",
            ct,("@id",run),("@message",message),("@backups",backups),("@step",JsonSerializer.Serialize(new{time=DateTimeOffset.UtcNow,status="BackingUp",level="warning",message},Json)));
        // Reads the step log back after the append, so the body includes the warning just added.
        var row=(await Read("SELECT Version,AuthorizedBy,StepLog FROM dbo.WebUpdateRun WHERE Id=@id",ct,("@id",run))).Single();
        await Queue(run,BackupWarningSubject,
            $"Sürüm: {row["Version"]}\nİşlem: {run}\nYetkilendiren admin ID: {row["AuthorizedBy"]}{BackupWarnings((string)row["StepLog"])}",ct);
        // Queue does not insert for recipients who already have a warning row. This update
        // refreshes the body of warning mails still Pending so they carry every warning. Mails
        // already sent keep the text they were sent with.
        await Execute(
            "UPDATE dbo.WebUpdateMail SET Body=@body WHERE RunId=@id AND Subject=@subject AND Status='Pending'",
            ct,("@id",run),("@subject",BackupWarningSubject),("@body",
            $"Sürüm: {row["Version"]}\nİşlem: {run}\nYetkilendiren admin ID: {row["AuthorizedBy"]}{BackupWarnings((string)row["StepLog"])}"));
    }
    /// <summary>
    /// With mail set, this requeues the run's failed mails, and any existing run qualifies.
    /// Otherwise the run must be Failed, and it becomes RetryAllowed. The run row stays locked
    /// until commit.
    /// </summary>
    internal async Task Retry(Guid run,bool mail,int user,string name,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString);
        await AutomaticUpdateSqlDiagnostics.Open(c, UpdateSqlScope.SystemDb, null, ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var rows=await SqlRowReader.Read(c,tx,"SELECT Version,Status FROM dbo.WebUpdateRun WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",settings.CommandTimeoutSeconds,ct,("@id",run));
        if(rows.Count!=1||(!mail&&!Equals(rows[0]["Status"],"Failed")))throw new CardRuleException("Yalnız güvenle geri alınmış başarısız sürüm tekrar denenebilir; bakımda kalan işlem yerel kurtarma gerektirir.",409);
        // The mail branch resets only rows in Failed, so mails already sent or still pending are
        // not resent.
        await SqlRowReader.Read(c,tx,mail?
            "UPDATE dbo.WebUpdateMail SET Status='Pending',Attempts=0,NextAttemptAt=SYSUTCDATETIME(),LastError=NULL WHERE RunId=@id AND Status='Failed'":
            "UPDATE dbo.WebUpdateRun SET StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)),Status='RetryAllowed',Message=N'ERP admin tarafından sonraki uygun aralıkta tekrar deneme onaylandı.',UpdatedAt=SYSUTCDATETIME() WHERE Id=@id AND Status='Failed'",
            settings.CommandTimeoutSeconds,ct,("@id",run),("@step",JsonSerializer.Serialize(new{time=DateTimeOffset.UtcNow,status="RetryAllowed",message="ERP admin tarafından tekrar deneme onaylandı.",level="info"},Json)));
        await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,mail?"Güncelleme bildirimi tekrar deneme":"Güncelleme kurulumu tekrar deneme",false,ct,false,
            null,ErpBusinessLog.Fields(("İşlem",run),("Sürüm",rows[0]["Version"])));
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Sets the logout deadline to now plus five minutes once and returns it. Because of COALESCE,
    /// a repeated call keeps and returns the first deadline. Example: first called at 10:00, a
    /// second call at 10:02 still gets 10:05.
    /// </summary>
    internal async Task<DateTimeOffset> BeginManualWarning(Guid id,CancellationToken ct)
    {
        // Style 126 formats the value as ISO 8601, and the appended Z marks it as UTC so it parses
        // back as a UTC offset.
        var rows=await Read("UPDATE dbo.WebUpdateRun SET PolicySnapshot=JSON_MODIFY(PolicySnapshot,'$.logoutDeadlineUtc',COALESCE(JSON_VALUE(PolicySnapshot,'$.logoutDeadlineUtc'),CONVERT(varchar(33),DATEADD(minute,5,SYSUTCDATETIME()),126)+'Z')) OUTPUT JSON_VALUE(inserted.PolicySnapshot,'$.logoutDeadlineUtc') Deadline WHERE Id=@id AND Mode='Manual' AND Status IN('Requested','WaitingForLogout')",ct,("@id",id));
        if(rows.Count!=1)throw new CardRuleException("Güncelleme talebi artık beklemiyor.",409);
        return DateTimeOffset.Parse((string)rows[0]["Deadline"],System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns true once a manual run waiting for logout has passed its deadline. It then expires
    /// every unexpired license session at that moment. Example: deadline 10:05 and now 10:06 expire
    /// all sessions, while 10:04 returns false and changes nothing.
    /// </summary>
    internal async Task<bool> ExpireManualSessions(Guid id,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(ct);
        // The seat lock belongs to the transaction, is released at commit and is shared with
        // RequestManual, so the two never interleave. The step entry is logged only when at least
        // one session was closed.
        var rows=await SqlRowReader.Read(c,tx,"DECLARE @lock int;EXEC @lock=sys.sp_getapplock @Resource=N'Web App license seats',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;\r\nIF @lock<0 THROW 51001,'Web App update admission lock unavailable.',1;\r\nDECLARE @now datetime2=SYSUTCDATETIME();\r\nIF EXISTS(SELECT 1 FROM dbo.WebUpdateRun WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND Mode='Manual' AND Status='WaitingForLogout'\r\n AND TRY_CONVERT(datetimeoffset,JSON_VALUE(PolicySnapshot,'$.logoutDeadlineUtc'))<=TODATETIMEOFFSET(@now,'+00:00'))\r\nBEGIN\r\n UPDATE dbo.WebLicenseSession SET ExpiresAt=@now WHERE ExpiresAt>@now;\r\n DECLARE @expired int=@@ROWCOUNT;\r\n IF @expired>0 UPDATE dbo.WebUpdateRun SET StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY((SELECT @now timeUtc,'WaitingForLogout' status,\r\n  CONCAT(N'Web App · Beş dakikalık süre doldu; kapatılan oturum: ',@expired) message,'info' level FOR JSON PATH,WITHOUT_ARRAY_WRAPPER))) WHERE Id=@id;\r\n SELECT CAST(1 AS bit) Due;\r\nEND ELSE SELECT CAST(0 AS bit) Due;",
            settings.CommandTimeoutSeconds,ct,("@id",id));
        await tx.CommitAsync(ct);return (bool)rows.Single()["Due"];
    }

    /// <summary>
    /// Returns the oldest manual run that is still in progress, or null when there is none.
    /// </summary>
    internal async Task<Dictionary<string,object>> PendingManual(CancellationToken ct)
    {
        var r=await Read("SELECT TOP(1) Id,Status,AuthorizedBy,PolicySnapshot,Version,StartedAt FROM dbo.WebUpdateRun WHERE Mode='Manual' AND Status NOT IN('Succeeded','Failed','Blocked','NoUpdate','Cancelled','Recovered','RetryAllowed') ORDER BY StartedAt",ct);
        return r.SingleOrDefault();
    }

    /// <summary>
    /// Counts license sessions whose expiry is still in the future.
    /// </summary>
    internal async Task<int> ActiveSessions(CancellationToken ct)
    {
        var r=await Read("SELECT COUNT(*) Count FROM dbo.WebLicenseSession WHERE ExpiresAt>SYSUTCDATETIME()",ct);
        return Convert.ToInt32(r.Single()["Count"]);
    }

    /// <summary>
    /// Creates a manual update request and returns its id. It needs the updater lock, the seat
    /// lock, a current version token and a recent agent heartbeat. The lease is held until the
    /// method returns, and disposing it releases the lock.
    /// </summary>
    internal async Task<Guid> RequestManual(string version,int user,string name,CancellationToken ct)
    {
        await using var lease=await Lease(ct)??throw new CardRuleException("Güncelleyici meşgul; durumu yenileyiniz.",409);
        using var c=new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await SqlRowReader.Read(c,tx,
            "DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=N'Web App license seats',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;IF @r<0 THROW 51001,'Web App update admission lock unavailable.',1;",
            30,ct);
        var rows=await SqlRowReader.Read(c,tx,"SELECT ConfigVersion,LastAgentAt,AgentProtocol FROM dbo.WebUpdatePolicy WITH(UPDLOCK,HOLDLOCK) WHERE Id=1",30,ct);
        var row=rows.Single();
        if(((Guid)row["ConfigVersion"]).ToString()!=version)throw new CardRuleException("Güncelleme ayarları değişti; ekranı yenileyiniz.",409);
        // The agent must report protocol 3 or higher and a heartbeat within 3 minutes, compared
        // with UTC now. A null heartbeat fails the pattern. Example: a heartbeat at 10:00 is
        // rejected at 10:04.
        if(Convert.ToInt32(row["AgentProtocol"])<3||row["LastAgentAt"] is not DateTime heartbeat||heartbeat<DateTime.UtcNow.AddMinutes(-3))throw new CardRuleException("Beş dakikalık çıkış süresini destekleyen Windows güncelleyicisi son 3 dakika içinde çalışmamış. Bağımsız agent engine sürümünü güncelleyiniz.",409);
        // Because AND binds tighter than OR, this matches any active manual run, or any run of
        // either mode in NeedsAttention.
        if((await SqlRowReader.Read(c,tx,
            "SELECT Id FROM dbo.WebUpdateRun WHERE Mode='Manual' AND Status NOT IN('Succeeded','Failed','Blocked','NoUpdate','Cancelled','Recovered','RetryAllowed') OR Status='NeedsAttention'",
            30,ct)).Count>0)throw new CardRuleException("Bekleyen veya yerel inceleme gerektiren güncelleme var.",409);
        var id=Guid.NewGuid();
        // The snapshot holds the version token, and BeginManualWarning later adds the deadline to
        // it. The step log starts as a one-entry array.
        await SqlRowReader.Read(c,tx,"INSERT dbo.WebUpdateRun(Id,Version,Mode,Status,StartedAt,UpdatedAt,AuthorizedBy,Message,PolicySnapshot,StepLog,BackupInfo,AdminAcknowledgements,Source) VALUES(@id,N'Kontrol','Manual','Requested',SYSUTCDATETIME(),SYSUTCDATETIME(),@user,N'Admin güncelleme talebi; imzalı sürüm kontrolü bekleniyor.',@snapshot,@steps,N'[]',N'[]',N'Web App')",
            30,ct,("@id",id),("@user",user),("@snapshot",JsonSerializer.Serialize(new{versionKey=version,manual="manual"},Json)),("@steps",JsonSerializer.Serialize(new[]{new{time=DateTimeOffset.UtcNow,status="Requested",message="Admin güncelleme talebi oluşturdu.",level="info"}},Json)));
        await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,"Elle güncelleme talebi",false,ct,false,null,"Web App · İşlem: "+id+" · Uyarıdan 5 dakika sonra tüm oturumlar kapatılacak.");
        await tx.CommitAsync(ct);return id;
    }

    /// <summary>
    /// Cancels a manual request only while it is Requested or WaitingForLogout, holding the updater
    /// lock for the whole time. The row stays locked from the check to the update.
    /// </summary>
    internal async Task CancelManual(Guid id,int user,string name,CancellationToken ct)
    {
        await using var lease=await Lease(ct)??throw new CardRuleException("Güncelleyici meşgul; durumu yenileyiniz.",409);
        using var c=new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(ct);
        var rows=await SqlRowReader.Read(c,tx,"SELECT Id FROM dbo.WebUpdateRun WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND Mode='Manual' AND Status IN('Requested','WaitingForLogout')",30,ct,("@id",id));
        if(rows.Count!=1)throw new CardRuleException("Yalnız kontrol/çıkış bekleyen talep iptal edilebilir.",409);
        // Cancelled is terminal, so FinishedAt is stamped here directly, since the update does not
        // go through State.
        await SqlRowReader.Read(c,tx,"UPDATE dbo.WebUpdateRun SET Status='Cancelled',FinishedAt=SYSUTCDATETIME(),UpdatedAt=SYSUTCDATETIME(),Message=N'Admin talebi iptal etti.',StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)) WHERE Id=@id",30,ct,("@id",id),("@step",JsonSerializer.Serialize(new{time=DateTimeOffset.UtcNow,status="Cancelled",message="Admin talebi iptal etti.",level="info"},Json)));
        await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,"Elle güncelleme talebi iptali",false,ct,false,null,"Web App · İşlem: "+id);
        await tx.CommitAsync(ct);
    }
}
