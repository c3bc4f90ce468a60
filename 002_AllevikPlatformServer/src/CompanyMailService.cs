/*
 * Serves three HTTP endpoints that let an ERP administrator read and save per-company automatic
 * mail options and page through the mail outbox log. Every service method first runs Demand, so
 * configuration, admin and company checks fail before any SQL work starts. Read returns the
 * options together with the row's rowversion as Base64, and Save must send that version back. Save
 * then checks it inside a serializable transaction, rewrites the JSON options and writes a
 * business log entry before committing. Logs builds one WHERE clause that a page query and a count
 * query share. Result turns the thrown exceptions into Problem responses.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// When configuration is absent, ForceDemo reads as off. When the HTTP accessor is absent, every
/// membership-claim check fails.
/// </summary>
internal sealed class CompanyMailService(FormMenu menu,ErpDatabaseSettings settings,IConfiguration? configuration=null,IHttpContextAccessor? accessor=null)
{
    private FormMenu ErpSession=menu;
    private ErpDatabaseSettings Database=settings;
    private IConfiguration? Config=configuration;
    private IHttpContextAccessor? Http=accessor;
    // Stable optional web mail matrix. E-SMM automation is not advertised until web E-SMM has a real archive/send path.
    internal static readonly Dictionary<string,string>Options=new()
    {["invoice"]="E-Fatura PDF",["archive"]="E-Arşiv PDF",["dispatch"]="E-İrsaliye PDF",["producer"]="E-Müstahsil PDF",["adisyon"]="E-Adisyon PDF",["smm"]="E-SMM PDF",["cash"]="Nakit tahsilat makbuzu",["card"]="Kredi kartı tahsilat makbuzu",["cheque"]="Çek tahsilat makbuzu",["note"]="Senet tahsilat makbuzu"};
    /// <summary>
    /// The checks run in this order: database configured, session loaded, admin user, positive
    /// company id, then membership in the user's authorized company list. The returned choice
    /// supplies the code and name used for display and logging.
    /// </summary>
    private async Task<CompanyChoice> Demand(int company,CancellationToken ct)
    {
        if(!Database.Configured||Config?.GetValue<bool>("Platform:ForceDemo")==true)throw new CardRuleException("Mail ayarları ve kayıtları ERP bağlantısı ve yönetici girişi gerektirir.",409);
        await ErpSession.YukleAsync(ct);
        // SMTP/log pages demand ERP operational administration, not CRM/membership membership administration.
        if(ErpSession.AktifKullanici?.Admin!=true)throw new ErpAccessDeniedException();
        if(company<=0)throw new ErpAccessDeniedException();
        var selected=(await ErpSession.YetkiliSirketlerAsync(ct)).SingleOrDefault(c=>c.Id==company)??throw new ErpAccessDeniedException();return selected;
    }
    // Response includes CompanyId and Version. A Save must replay both to prevent blind cross-tab/company overwrite.
    internal async Task<object>Read(int company,CancellationToken ct)
    {
        var selected=await Demand(company,ct);using var c=ErpSession.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // No row means nothing has been saved yet. The version then becomes an empty string, which
        // a first Save must echo back.
        var row=(await SqlRowReader.Read(c,null,"SELECT Options,Version FROM dbo.WebCompanyMailSettings WHERE CompanyId=@company",Database.CommandTimeoutSeconds,ct,("@company",company))).SingleOrDefault();
        // Missing keys read as false. Stored keys that are not in Options are ignored by the
        // response below.
        var values=row is null?new():JsonSerializer.Deserialize<Dictionary<string,bool>>((string)row["Options"]!)!;
        // Writable mirrors Save: with membership enabled, only a caller holding a
        // membershipAccount claim may write. For example, stored {"invoice":true} gives
        // invoice=true and the other nine false, and smm is shown as disabled because it is not
        // stored as true.
        return new{companyId=company,company=selected.Code+" · "+selected.Name,writable=ErpSession.UyelikEtkin?Http?.HttpContext?.User.HasClaim(c=>c.Type=="membershipAccount")==true:true,scope=ErpSession.UyelikEtkin?"Üyelik Giriş Mailleri":"Şirkete Bağlı Olmayan Sistem Mailleri",version=row is null?"":Convert.ToBase64String((byte[])row["Version"]),options=Options.Select(o=>new{id=o.Key,name=o.Value,disabled=o.Key=="smm"&&values.GetValueOrDefault("smm")==false,note=o.Key=="smm"?"E-SMM GİB gönderim/arşiv akışı webde bulunmadığından otomatik mail pasiftir.":null}),selected=Options.ToDictionary(o=>o.Key,o=>values.GetValueOrDefault(o.Key)),note="Mevcut ERP toplu mesaj e-posta bağlantısı kullanılır."};
    }
    // Serializable protects a first-row insert/update race and completes the config+audit atomically.
    internal async Task<object>Save(CompanyMailSave input,CancellationToken ct)
    {
        var selected=await Demand(input.CompanyId,ct);
        // This is the same membership-claim rule that Read reports as writable.
        if(ErpSession.UyelikEtkin&&Http?.HttpContext?.User.HasClaim(x=>x.Type=="membershipAccount")!=true)throw new ErpAccessDeniedException();
        // Deliberately closed: stale keys, a new key retained by an old browser, and claiming an unbuilt E-SMM sender are rejected.
        if(input.Options is null||input.Options.Keys.Any(k=>!Options.ContainsKey(k)))throw new ArgumentException("Mail ayarları geçersiz.");
        // UPDLOCK and HOLDLOCK keep the row, or the empty key range, locked until commit. Two
        // concurrent first saves therefore cannot both take the INSERT branch.
        using var c=ErpSession.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        using SqlTransaction t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var old=(await SqlRowReader.Read(c,t,"SELECT Version,Options FROM dbo.WebCompanyMailSettings WITH(UPDLOCK,HOLDLOCK) WHERE CompanyId=@company",Database.CommandTimeoutSeconds,ct,("@company",input.CompanyId))).SingleOrDefault();
        // Version is SQL ROWVERSION. A replay after another save makes it mismatch and protects SMM from an old checkbox.
        if((old is null?"":Convert.ToBase64String((byte[])old["Version"]))!=input.Version)throw new CardRuleException("Mail ayarları başka oturumda değişti. Yenileyin.",409);
        // Do not persist an unbuilt E-SMM bypass; only keep value that is already present.
        var previous=old is null?new Dictionary<string,bool>():JsonSerializer.Deserialize<Dictionary<string,bool>>((string)old["Options"]!)!;if(input.Options.GetValueOrDefault("smm")&&!previous.GetValueOrDefault("smm"))throw new CardRuleException("E-SMM otomatik maili için web GİB gönderim/arşiv akışı henüz bağlı değil.",409);
        // The stored JSON always contains all ten Options keys. Keys the client omits are stored
        // as false, except smm, which keeps its previous value when omitted. For example, input
        // {"cash":true} over a row with smm=true stores cash=true, smm=true and the rest false.
        using var q=new SqlCommand(old is null?"INSERT dbo.WebCompanyMailSettings(CompanyId,Options,UpdatedBy) VALUES(@company,@options,@user)":"UPDATE dbo.WebCompanyMailSettings SET Options=@options,UpdatedBy=@user,UpdatedAt=SYSUTCDATETIME() WHERE CompanyId=@company",c,t){CommandTimeout=Database.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",input.CompanyId);q.Parameters.AddWithValue("@options",JsonSerializer.Serialize(Options.ToDictionary(o=>o.Key,o=>o.Key=="smm"&&!input.Options.ContainsKey("smm")?previous.GetValueOrDefault("smm"):input.Options.GetValueOrDefault(o.Key))));q.Parameters.AddWithValue("@user",ErpSession.AktifKullanici!.Id);await q.ExecuteNonQueryAsync(ct);
        // The audit entry is written on the same connection and transaction, so it commits or
        // rolls back together with the settings. The last flag passes whether this save inserted
        // the first row.
        await ErpBusinessLog.Write(c,t,Database.CommandTimeoutSeconds,selected.Code,ErpSession.AktifKullanici.Id,ErpSession.AktifKullanici.DisplayName,99,2,input.CompanyId,"Şirket otomatik mail ayarları kaydedildi",old is null,ct);
        // If anything throws before this line, disposing the uncommitted transaction rolls back
        // both the settings write and the log write.
        await t.CommitAsync(ct);return new{saved=true};
    }
    /// <summary>
    /// ToDateTime yields an unspecified-kind midnight, which ConvertTimeToUtc reads as local time
    /// in the given zone. In a UTC+3 zone, 00:00 of a day becomes 21:00 UTC of the previous day.
    /// </summary>
    private static DateTimeOffset?From(DateOnly? day,TimeZoneInfo zone) => day is null?null:new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(day.Value.ToDateTime(TimeOnly.MinValue),zone));
    // Finds the bound membership tenant only for system=true; it is a filter, never writable input.
    private async Task<int?>SystemTenant(CancellationToken ct)
    {
        // Without membership there is no tenant, and system logs are filtered only by a null
        // CompanyId.
        if(!ErpSession.UyelikEtkin)return null;
        // A missing or non-numeric claim is treated as access denied rather than as no tenant.
        var account=int.TryParse(Http?.HttpContext?.User.FindFirst("membershipAccount")?.Value,out var n)?n:throw new ErpAccessDeniedException();
        using var c=ErpSession.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        // The account must be active and belong to the current ERP user, so a claim copied from
        // another user's account finds no row.
        var row=(await SqlRowReader.Read(c,null,"SELECT CompanyId FROM dbo.WebMembershipAccount WHERE Id=@id AND ErpUserId=@user AND Active=1",Database.CommandTimeoutSeconds,ct,("@id",account),("@user",ErpSession.AktifKullanici!.Id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        return Convert.ToInt32(row["CompanyId"]);
    }
    internal async Task<object>Logs(int company,int page,int pageSize,string?search,string?status,CancellationToken ct,bool system=false,DateOnly?from=null,DateOnly?to=null,string?gridSearch=null)
    {
        await Demand(company,ct);
        // The tenant is looked up only for system logs, so company logs never need the membership
        // claim.
        int? tenant=system?await SystemTenant(ct):null;
        // The 1753 lower bound is SQL Server's minimum datetime. DateOnly.MaxValue is rejected
        // because From is later called with to.AddDays(1). A null date compares false here, so
        // omitted dates pass.
        if(gridSearch?.Length>100||from>to||from<new DateOnly(1753,1,1)||to<new DateOnly(1753,1,1)||to==DateOnly.MaxValue)throw new ArgumentException("Mail tarih/arama filtresi geçersiz.");
        // An empty status means no status filter. Any other value must be one of the listed outbox
        // states.
        if(page is<1 or>100000||pageSize is<1 or>100||search?.Length>100||status is not null and not ""and not"Preparing"and not"Pending"and not"Sending"and not"Unknown"and not"Accepted"and not"Failed"and not"NoRecipient")throw new ArgumentException("Mail log filtresi geçersiz.");
        using var c=ErpSession.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        var zone=TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        // Only fixed text is appended to the WHERE clause, and every user value travels as a
        // parameter. The date range is half-open, with @until set to the day after to, so the
        // whole to day is included.
        var where=new StringBuilder("(@from IS NULL OR CreatedAt>=CONVERT(datetime2(0),@from)) AND (@until IS NULL OR CreatedAt<CONVERT(datetime2(0),@until)) AND (@grid=N'' OR CHARINDEX(@grid,OperationNo)>0 OR CHARINDEX(@grid,CustomerCode)>0 OR CHARINDEX(@grid,CustomerName)>0 OR CHARINDEX(@grid,Recipient)>0 OR CHARINDEX(@grid,Operation)>0 OR CHARINDEX(@grid,CONVERT(nvarchar(30),Id))>0) AND ");
        where.Append(system?(tenant is null?"CompanyId IS NULL":"CompanyId IS NULL AND MembershipCompanyId=@tenant"):"CompanyId=@company");
        where.Append(" AND (@status=N'' OR Status=@status) AND (@search=N'' OR CHARINDEX(@search,OperationNo)>0 OR CHARINDEX(@search,CustomerCode)>0 OR CHARINDEX(@search,CustomerName)>0 OR CHARINDEX(@search,Recipient)>0 OR CHARINDEX(@search,Operation)>0 OR CHARINDEX(@search,CONVERT(nvarchar(36),TaskNo))>0 OR CHARINDEX(@search,CONVERT(nvarchar(30),Id))>0)");
        // One parameter set serves both queries. @skip is (page-1)*pageSize, so page 3 with
        // pageSize 100 skips 200 rows.
        var parameters=new (string,object?)[]{("@tenant",(object?)tenant),("@from",From(from,zone)),("@until",From(to?.AddDays(1),zone)),("@grid",(object?)gridSearch??""),("@company",company),("@status",(object?)status??""),("@search",(object?)search??""),("@skip",(page-1)*pageSize),("@take",pageSize)};
        // Stored times are UTC and are converted to Turkey time for display. Rows are ordered
        // newest Id first.
        var rows=await SqlRowReader.Read(c,null,$"SELECT Id id,TaskNo,CONVERT(datetime2(0),CreatedAt AT TIME ZONE 'UTC' AT TIME ZONE 'Turkey Standard Time') CreatedAt,CONVERT(datetime2(0),AttemptAt AT TIME ZONE 'UTC' AT TIME ZONE 'Turkey Standard Time') AttemptAt,CONVERT(datetime2(0),AcceptedAt AT TIME ZONE 'UTC' AT TIME ZONE 'Turkey Standard Time') AcceptedAt,UserId,MembershipCompanyId,MembershipAccountId,Source,Operation,RecordId,OperationNo,CustomerCode,CustomerName,Recipient,Status,Detail FROM dbo.WebMailOutbox WHERE {where} ORDER BY Id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",Database.CommandTimeoutSeconds,ct,parameters);
        // The count reuses the same WHERE clause and parameters, so total matches the filtered
        // rows regardless of paging.
        var total=(await SqlRowReader.Read(c,null,$"SELECT COUNT_BIG(*) total FROM dbo.WebMailOutbox WHERE {where}",Database.CommandTimeoutSeconds,ct,parameters)).Single();return new{rows,total=Convert.ToInt64(total["total"])};
    }
    /// <summary>
    /// When the log endpoint's query values are omitted, it defaults to page 1, 100 rows per page
    /// and system=false.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // System=true is a fixed ERP boolean, never a user-selected tenant.
        app.MapGet("/api/company-mail/{company:int}",async(int company,CompanyMailService s,CancellationToken ct)=>await Result(()=>s.Read(company,ct)));
        app.MapPost("/api/company-mail/save",async(CompanyMailSave input,CompanyMailService s,CancellationToken ct)=>await Result(()=>s.Save(input,ct)));
        app.MapGet("/api/company-mail/{company:int}/logs",async(int company,int? page,int? pageSize,string?search,string?status,bool? system,DateOnly? from,DateOnly? to,string?gridSearch,CompanyMailService s,CancellationToken ct)=>await Result(()=>s.Logs(company,page??1,pageSize??100,search,status,ct,system??false,from,to,gridSearch)));
    }
    /// <summary>
    /// SQL Server errors 207 and 208 (invalid column name and invalid object name) mean the schema
    /// is behind, so the user is told to run a database update. Any other SQL error returns a
    /// generic 409.
    /// </summary>
    private static async Task<IResult>Result(Func<Task<object>>action)
    {try{return Results.Ok(await action());}catch(ErpAccessDeniedException){return Results.Problem(title:"Şirket yönetimi için yetkiniz yok.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}catch(ArgumentException e){return Results.Problem(title:e.Message,statusCode:400);}catch(SqlException e){return Results.Problem(title:e.Number is 207 or 208?"Veritabanı güncelleme çalıştırınız.":"Mail kayıtları işlenemedi. SQL erişimini kontrol edin.",statusCode:409);}}
}
