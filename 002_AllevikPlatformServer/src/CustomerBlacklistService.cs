/*
 * Serves the customer blacklist over HTTP for the active user and company. Each action first
 * passes Demand, which needs a real ERP connection and loads the menu and customer permissions;
 * Release and Evaluate also need an admin. Actions on one customer pass Row, which checks the card
 * is in the user's scope. Release and Evaluate also compare a client-sent Scope string with the
 * current session. The work itself is done by CustomerBlacklistStore, and Result turns known
 * exceptions into problem responses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record CustomerBlacklistRelease(int Id,string Version,int Days,string Reason,string Scope);
internal sealed record CustomerBlacklistEvaluation(string Scope);

internal sealed class CustomerBlacklistService(FormMenu menu,ErpDatabaseSettings settings,IConfiguration config)
{
    /// <summary>
    /// User id and company id, for example user 7 in company 3 gives "7:3". Release and Evaluate
    /// reject a request when the client's copy differs, which means the session switched user or
    /// company.
    /// </summary>
    private string Scope=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    private async Task Demand(bool admin,CancellationToken ct)
    {
        // Works only with configured ERP settings, and not when Platform:ForceDemo is true.
        if(!settings.Configured||config.GetValue<bool>("Platform:ForceDemo"))throw new CardRuleException("Kara liste gerçek ERP bağlantısı gerektirir.");
        await menu.YukleAsync(ct);await menu.CariYetkileriniYukleAsync(ct);
        if(admin&&menu.AktifKullanici?.Admin!=true)throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Confirms the customer is in this company and inside the user's card scope.
    /// </summary>
    private async Task Row(int id,CancellationToken ct)
    {
        if(id<=0)throw new ArgumentException("Cari seçin.");
        var access=await menu.CariYetkileriniYukleAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@id",id);
        // CardScope adds its parameters to q and returns a SQL predicate that is pasted into the
        // query.
        var scope=CustomerOpenAccountsStore.CardScope(q,access);
        q.CommandText="SELECT COUNT(*) FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND CAR.CariId=@id AND ("+scope+")";
        // Any count other than exactly 1 gives the same access-denied error, whether the card is
        // missing or out of scope.
        if(Convert.ToInt32(await q.ExecuteScalarAsync(ct))!=1)throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Reads the blacklist switches and day limits from the system database row of the active
    /// company. Single throws if that row is missing.
    /// </summary>
    private async Task<CustomerBlacklistPolicy> Policy(CancellationToken ct)
    {
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        var r=await SqlRowReader.Read(c,null,"SELECT WebKaraListeCekAktif,WebKaraListeSenetAktif,WebKaraListeAcikVadeAktif,WebKaraListeCekGun,WebKaraListeSenetGun,WebKaraListeAcikVadeGun,WebKaraListeInisiyatifGun FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id));
        return CustomerBlacklistStore.Policy(r.Single());
    }
    internal async Task<object> List(int page,int pageSize,string? search,bool includeReleased,CancellationToken ct)
    {
        await Demand(false,ct);
        // The page must be 1 or more, the page size 1 to 100, and the search at most 200
        // characters.
        if(page<1||pageSize is <1 or>100||search?.Length>200)throw new ArgumentException("Liste aralığı veya arama geçersiz.");
        var access=await menu.CariYetkileriniYukleAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};
        // Skip is computed as long, for example page 3 with size 50 gives 100. An empty search
        // matches every row.
        q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@search",search??"");q.Parameters.AddWithValue("@all",includeReleased);q.Parameters.AddWithValue("@skip",(long)(page-1)*pageSize);q.Parameters.AddWithValue("@take",pageSize);
        var scope=CustomerOpenAccountsStore.CardScope(q,access);
        // One shared FROM/WHERE clause feeds both the count and the page query, so total matches
        // the filtered rows. @all=1 includes released entries.
        var from="FROM dbo.WebCustomerBlacklist b JOIN dbo.Cariler CAR ON CAR.CariId=b.CariId AND CAR.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND ("+scope+") AND (@all=1 OR b.Listed=1) AND (@search=N'' OR CHARINDEX(@search,CAR.Kodu)>0 OR CHARINDEX(@search,CAR.Adi)>0)";
        q.CommandText="SELECT COUNT(*) "+from;
        var total=Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        // Listed rows come first. CariId breaks ties, so page boundaries stay stable.
        q.CommandText="SELECT CAR.CariId id,CAR.Kodu code,CAR.Adi name,b.Listed listed,b.Reason reason,b.ListedAt listedAt,b.CheckedAt checkedAt,b.GraceUntil graceUntil,b.ReleasedAt releasedAt,b.ReleaseNote releaseNote,b.Version version "+from+" ORDER BY b.Listed DESC,CAR.Kodu,CAR.CariId OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        // The version bytes are sent as Base64, the string form that Release takes back as
        // input.Version.
        var data=await SqlRowReader.Read(q,ct);foreach(var d in data)d["version"]=Convert.ToBase64String((byte[])d["version"]!);
        return new{data,total,page,pageSize,scope=Scope,admin=menu.AktifKullanici.Admin,Policy=await Policy(ct)};
    }
    /// <summary>
    /// current is null when the customer has no blacklist row.
    /// </summary>
    internal async Task<object> State(int id,CancellationToken ct)
    {await Demand(false,ct);await Row(id,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var r=await SqlRowReader.Read(c,null,"SELECT Listed listed,Reason reason,GraceUntil graceUntil FROM dbo.WebCustomerBlacklist WHERE SirketKodu=@company AND CariId=@id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@id",id));return new{current=r.SingleOrDefault()};}
    /// <summary>
    /// Order: admin check, session scope match, card access, then the store's release with the
    /// acting user's id and display name.
    /// </summary>
    internal async Task<object> Release(CustomerBlacklistRelease input,CancellationToken ct)
    {await Demand(true,ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.");await Row(input.Id,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await new CustomerBlacklistStore(c,menu.SirketNo,settings.CommandTimeoutSeconds).Release(input.Id,input.Version,input.Days,input.Reason,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);return new{released=true};}
    /// <summary>
    /// The policy comes from the system database, and the evaluation runs on the company
    /// connection. The response reports the store's row count.
    /// </summary>
    internal async Task<object> Evaluate(string scope,CancellationToken ct)
    {await Demand(true,ct);if(scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.");var policy=await Policy(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var n=await new CustomerBlacklistStore(c,menu.SirketNo,settings.CommandTimeoutSeconds).Evaluate(policy,ct);return new{rows=n};}
    internal static void Map(WebApplication app)
    {
        // Blacklist GETs send no-store so that browsers do not reuse a stale state. Missing query
        // values default to page 1, size 100, released entries excluded.
        app.MapGet("/api/customer-blacklist",async(int? page,int? pageSize,string? search,bool? includeReleased,HttpResponse response,CustomerBlacklistService s,CancellationToken ct)=>{response.Headers.CacheControl="no-store";return await Result(()=>s.List(page??1,pageSize??100,search,includeReleased??false,ct));});
        app.MapGet("/api/customer-blacklist/{id:int}",async(int id,HttpResponse response,CustomerBlacklistService s,CancellationToken ct)=>{response.Headers.CacheControl="no-store";return await Result(()=>s.State(id,ct));});
        app.MapPost("/api/customer-blacklist/release",async(CustomerBlacklistRelease input,CustomerBlacklistService s,CancellationToken ct)=>await Result(()=>s.Release(input,ct)));
        app.MapPost("/api/customer-blacklist/evaluate",async(CustomerBlacklistEvaluation input,CustomerBlacklistService s,CancellationToken ct)=>await Result(()=>s.Evaluate(input.Scope,ct)));
    }
    /// <summary>
    /// Successful results become 200 responses. Access denial maps to 403, a missing company
    /// selection to 409, argument errors to 400, and rule errors to their own status.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try{return Results.Ok(await action());}
        catch(ErpAccessDeniedException){return Results.Problem(title:"Cari veya yönetici yetkiniz yok.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
        catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}catch(ArgumentException e){return Results.Problem(title:e.Message,statusCode:400);}catch(SqlException e){return Results.Problem(title:e.Number is 207 or 208?"Veritabanı güncelleme çalıştırınız.":"Kara liste işlemi tamamlanamadı. SQL hata kodu: "+e.Number,statusCode:409);}}
}
