/*
 * Serves a log-viewing workspace with several modes. Options builds a mode's starting data, Unlock
 * issues a token for navigation logs, List returns rows for a period, and Detail returns one row's
 * detail. Each call that reaches real data first runs Demand, which checks company access and read
 * permissions. List and Detail also check that the client's scope string still matches the
 * session's user and company, so a screen opened under another session is rejected. Rows come from
 * a LogWorkspaceStore bound to either the system database or the company database, depending on
 * mode.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class LogWorkspaceService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,IDataProtectionProvider protection,WebLoginAttemptStore? loginAttempts=null)
{
    /// <summary>
    /// Demo mode is on when the database settings are not configured or Platform:ForceDemo is true.
    /// In that case Demand refuses every mode, and Options and List return data without opening a
    /// connection.
    /// </summary>
    bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Holds "userId:companyId". Unlock tokens and client scopes are bound to this value, so
    /// switching user or company invalidates both.
    /// </summary>
    string Scope=>$"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";
    /// <summary>
    /// A token protected under a different purpose string fails to unprotect, and CheckToken turns
    /// that failure into access denied.
    /// </summary>
    IDataProtector Protector=>protection.CreateProtector("Allevik.LogWorkspace.Navigation.v1");
    /// <summary>
    /// Webapp mode needs an admin with company access and skips program permissions. Every other
    /// mode is first mapped to a program code, then needs company access and "Oku" on that program.
    /// Security mode also requires admin, and errors and commerce also need "Oku" on 99-009.
    /// </summary>
    async Task Demand(string mode,CancellationToken ct){if(mode=="webapp"){if(Demo)throw new ErpAccessDeniedException();await menu.YukleAsync(ct);var webUser=menu.AktifKullanici??throw new ErpAccessDeniedException();if(!webUser.Admin||!await identities.CanUseCompanyAsync(webUser,menu.SirketNo,ct))throw new ErpAccessDeniedException();return;}string program=LogWorkspaceRules.Program(mode);if(Demo)throw new ErpAccessDeniedException();await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();if(mode=="security"&&!user.Admin)throw new ErpAccessDeniedException();if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,program))throw new ErpAccessDeniedException();if((mode=="errors"||mode=="commerce")&&!await identities.CustomerPermission(user,"Oku",ct,"99-009"))throw new ErpAccessDeniedException();}
    /// <summary>
    /// The token text is "scope|expiryTicks" in UTC. It is rejected when it has a wrong part count,
    /// a different scope, unparsable ticks or a past expiry. A tampered or foreign token raises
    /// CryptographicException, which becomes the same access-denied error.
    /// </summary>
    void CheckToken(string token){try{string[] parts=Protector.Unprotect(token).Split('|');if(parts.Length!=2||parts[0]!=Scope||!long.TryParse(parts[1],out long ticks)||new DateTimeOffset(ticks,TimeSpan.Zero)<DateTimeOffset.UtcNow)throw new ErpAccessDeniedException();}catch(CryptographicException){throw new ErpAccessDeniedException();}}
    LogWorkspaceStore Store(SqlConnection c)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds);
    internal async Task<object> Options(string mode,CancellationToken ct){
        if(mode=="webapp"){await Demand(mode,ct);return WebAppLogReader.Options(Scope);}
        // The result is discarded, so this acts only as a mode check before the configuration file
        // is read.
        LogWorkspaceRules.Program(mode);
        using var document=System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath,"Configuration","log-workspace.json")));
        // Single requires exactly one entry for this mode in the file. Clone keeps the element
        // valid after the document is disposed.
        System.Text.Json.JsonElement mode0=document.RootElement.GetProperty("modes").EnumerateArray().Single(m=>m.GetProperty("mode").GetString()==mode).Clone();
        DateTime tr=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
        DateTime today=tr.Date;
        bool clock=mode=="users"||mode=="errors"||mode=="commerce"||mode=="security";
        // Clock modes start at Monday of the current week in Turkish time, since (DayOfWeek+6)%7
        // counts the days since Monday. For example, Wednesday (3) gives 9%7=2 days back, and
        // Sunday (0) gives 6. Passages start seven days back, and other modes start today.
        DateTime fromDate=clock?today.AddDays(-((int)today.DayOfWeek+6)%7):mode=="passages"?today.AddDays(-7):today;
        // Clock modes end one day after the current Turkish time, keeping the hour. Other modes
        // end today.
        DateTime toDate=clock?TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")).AddDays(1):today;
        var users=new List<Dictionary<string,object?>>();
        var passageTypes=new List<Dictionary<string,object?>>();
        bool renkli=true;
        if(!Demo)
        {
            await Demand(mode,ct);
            using var lookup=menu.SistemBaglantisiOlustur();
            await lookup.OpenAsync(ct);
            if(mode=="users"||mode=="errors"||mode=="security")users=await Store(lookup).Users(ct);
            if(mode=="passages")passageTypes=await Store(lookup).PassageTypes(ct);
            // Coloured rows stay on unless the user's row holds exactly false. A missing row or a
            // null value leaves the flag true.
            if(mode=="users")renkli=(await SqlRowReader.Read(lookup,null,"SELECT RenkliSatirUygulansin FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici!.Id))).SingleOrDefault()?.GetValueOrDefault("RenkliSatirUygulansin") is not false;
        }
        // Clock modes send dates with time of day, and other modes send dates only.
        return new{tr=mode0,demo=Demo,renkli,scope=Demo?"demo":Scope,from=fromDate.ToString(clock?"yyyy-MM-ddTHH:mm:ss":"yyyy-MM-dd"),to=toDate.ToString(clock?"yyyy-MM-ddTHH:mm:ss":"yyyy-MM-dd"),users,passageTypes,sources=LogWorkspaceRules.Sources.Select(s=>s.Name),navigation=mode=="navigation",note=mode=="security"?"Hatalı girişler ve kilitler · Giriş öncesi şirketi olmayan olaylar yalnız ERP adminlerine gösterilir. Kullanıcı filtresi doğrulanmış kullanıcı kimliğini esas alır.":mode=="passages"?"Geçiş logları ERP gibi SystemDb kapsamında şirketler arasında ortaktır.":mode=="navigation"?"Gezinme kayıtları seçili şirket veritabanında ERP ile aynı kapsamda okunur.":""};
    }
    /// <summary>
    /// The length cap keeps oversized input from being hashed. The digest is compared in constant
    /// time; Platform:NavigationLogPasswordSha256 (hex) replaces the built-in one. The token lasts
    /// two hours for this user and company only.
    /// </summary>
    internal async Task<object> Unlock(LogWorkspaceUnlock input,CancellationToken ct){await Demand("navigation",ct);if(input.Password is null||input.Password.Length>256||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input.Password)),Convert.FromHexString(configuration["Platform:NavigationLogPasswordSha256"]??"915a3df2c5e9c709c80e37ba216bde85167228b4c0e3866af1319d910a8fc052")))throw new CardRuleException("Parola hatalı.",403);return new{token=Protector.Protect(Scope+"|"+DateTimeOffset.UtcNow.AddHours(2).Ticks)};}
    internal async Task<object> List(string mode,LogWorkspaceQuery input,CancellationToken ct){
        if(mode=="webapp"){await Demand(mode,ct);CheckScope(input.Scope);var webRows=await new WebAppLogReader(environment.ContentRootPath).Read(input.From,input.To,menu.AktifSirket!.Id.ToString(CultureInfo.InvariantCulture),input.Add,ct);return webRows;}
        // The period is validated before the demo check, so bad dates fail even in demo mode. The
        // scope is checked before the navigation token.
        var period=LogWorkspaceRules.Period(mode,input.From,input.To);if(input.UserId<0||input.Plate?.Length>100||input.Type?.Length>200)throw new ArgumentException("Log filtresini kontrol edin.");if(Demo)return new{rows=Array.Empty<object>(),users=Array.Empty<object>(),unavailable=Array.Empty<string>(),demo=true};await Demand(mode,ct);CheckScope(input.Scope);if(mode=="navigation")CheckToken(input.Token);
        // Security rows come from the login-attempt store rather than SQL, filtered by the active
        // company id. The injected store is used when present; otherwise one is created per call.
        if(mode=="security"){var auth=await (loginAttempts??new WebLoginAttemptStore(environment)).Logs(period.From,period.To,input.UserId,menu.AktifSirket!.Id.ToString(CultureInfo.InvariantCulture),ct);return new{rows=auth,users=Array.Empty<object>(),unavailable=Array.Empty<string>(),demo=false};}
        // Passages are read from the system database, and every other mode from the company
        // database.
        using var connection=mode=="passages"?menu.SistemBaglantisiOlustur():menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var store=Store(connection);var unavailable=new List<string>();var users=new List<Dictionary<string,object?>>();
        List<Dictionary<string,object?>> rows;
        if(mode=="records")(rows,unavailable)=await store.Records(period.From,period.To,input.Source??"",input.Add,input.Edit,ct);
        else rows=mode switch{"navigation"=>await store.Navigation(period.From,period.To,ct),"passages"=>await store.Passages(period.From,period.To,input.Plate??"",input.Type??"",ct),_=>await store.Classic(mode,period.From,period.To,input.UserId,ct)};
        // A null seconds value is treated as zero when building the duration text.
        if(mode=="navigation")foreach(var row in rows)row["SureMetin"]=LogWorkspaceRules.Duration(Convert.ToInt64(row["CalismaZamaniSaniye"]??0));
        // The user list for navigation comes from the system database, on a second connection.
        if(mode=="navigation"){using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);users=await Store(system).Users(ct);}
        if(mode=="users")foreach(var row in rows)row["IslemTuru"]=BusinessAuditText.Operation(row.GetValueOrDefault("Ekleme") is true,row.GetValueOrDefault("Silme") is true,row.GetValueOrDefault("Degistirme") is true);
        // Only admins see login-attempt rows appended to the error rows.
        if(mode=="errors"&&menu.AktifKullanici!.Admin)rows.AddRange(await (loginAttempts??new WebLoginAttemptStore(environment)).Logs(period.From,period.To,input.UserId,menu.AktifSirket!.Id.ToString(CultureInfo.InvariantCulture),ct));
        // Rows are copied with ordinal keys, and a lowercase "id" is added from "Id" when missing.
        // If neither key exists, "id" is null.
        rows=rows.Select(row=>{var copy=new Dictionary<string,object?>(row,StringComparer.Ordinal);if(!copy.ContainsKey("id"))copy["id"]=row.GetValueOrDefault("Id");return copy;}).ToList();
        // Counts whole calendar days between the dates, with a minimum of 1. A same-day range
        // gives 0, which is raised to 1.
        return new{rows,users,unavailable,demo=false,days=Math.Max(1,(period.To.Date-period.From.Date).Days)};
    }
    /// <summary>
    /// Only users and passages have details, and the id must be positive.
    /// </summary>
    internal async Task<object> Detail(string mode,LogWorkspaceDetail input,CancellationToken ct){if((mode!="users"&&mode!="passages")||input.Id<=0)throw new ArgumentException("Geçersiz log detayı.");await Demand(mode,ct);CheckScope(input.Scope);using var connection=mode=="passages"?menu.SistemBaglantisiOlustur():menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        if(mode=="passages"){var rows=await Store(connection).Reading(input.Id,ct);return new{rows};}
        // A null or empty previous version means there is no earlier revision or the record is
        // new, and the call answers 404.
        byte[]? bytes=await Store(connection).Previous(input.Id,ct);
        if(bytes is not{Length:>0})throw new CardRuleException("Belgenin Detayları Yok ! Önceki Sürüm Bulunamadı. Veya Yeni Kayıt.",404);
        // Registering the code-pages provider makes code page 1254 available for GetEncoding. The
        // registration is repeated on each call.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        string detail=System.Text.Encoding.GetEncoding(1254).GetString(bytes);
        return new{detail};
    }
    /// <summary>
    /// A scope mismatch returns 409 rather than access denied, because it signals a changed
    /// session, not a missing permission.
    /// </summary>
    void CheckScope(string scope){if(scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Log ekranını yeniden açın.",409);}
}
