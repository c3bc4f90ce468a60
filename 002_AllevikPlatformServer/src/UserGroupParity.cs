/*
 * Serves the signed-in user's stored photo over HTTP and holds the SQL steps for permission
 * groups. A photo request goes from the endpoint to UserAccountService, which loads the menu and
 * takes the active user's id, then to UserAccountStore, which reads the photo bytes on its own
 * connection. The endpoint picks a content type from the leading bytes and turns known exceptions
 * into status codes. UserGroupStore runs every query on a connection and transaction the caller
 * supplies, so the caller opens, commits or rolls back. Its UPDLOCK,HOLDLOCK reads keep the rows
 * they touch locked until that transaction ends.
 */
using Microsoft.AspNetCore.Builder;using Microsoft.AspNetCore.Http;using Microsoft.Data.SqlClient;using Allevik.Platform.Application;
namespace Allevik.Platform.Server;sealed record TreeOperationWrite(string Scope,string Version,DateTime Date,TreeOperationEntry[] Entries,bool StartWaiting=false);
sealed record UpdateCompanyCalendarChoice(int Id,string Code,string Name,int? Year,Dictionary<string,object>[] Calendars,bool Available,string Warning,bool ConnectionAvailable=true);
sealed class UserAccountStore{private readonly ErpDatabaseSettings _settings;
public UserAccountStore(ErpDatabaseSettings settings)=>_settings=settings;
/// <summary>
/// `as byte[]` yields null both when no user row matches and when the column holds DBNull.
/// </summary>
internal async Task<byte[]?> Photo(int userId,CancellationToken ct){await using var c=new SqlConnection(_settings.SystemConnectionString);await c.OpenAsync(ct);await using var cmd=new SqlCommand("SELECT Resim FROM dbo.Kullanicilar WHERE ID=@user",c){CommandTimeout=_settings.CommandTimeoutSeconds};cmd.Parameters.AddWithValue("@user",userId);return await cmd.ExecuteScalarAsync(ct) as byte[];}}
sealed class UserAccountService{private readonly FormMenu _menu;private readonly UserAccountStore _store;
public UserAccountService(FormMenu menu,UserAccountStore store)=>(_menu,_store)=(menu,store);
/// <summary>
/// YukleAsync must finish first, because AktifKullanici is read from the loaded menu.
/// </summary>
internal async Task<byte[]?> Photo(CancellationToken ct){await _menu.YukleAsync(ct);return await _store.Photo(_menu.AktifKullanici.Id,ct);}}
/// <summary>
/// Each prefix maps to the type named on its branch, tested in order, and anything unmatched gives
/// null. WebP needs at least 12 bytes because it also checks offsets 8–11. A 12-byte buffer with
/// "RIFF" at 0 and "WEBP" at 8 gives image/webp, while an 11-byte one falls through to null.
/// </summary>
static class UserAccountEndpoints{internal static string? ImageType(byte[] bytes)=>bytes.AsSpan().StartsWith(new byte[]{137,80,78,71,13,10,26,10})?"image/png":bytes.AsSpan().StartsWith(new byte[]{255,216,255})?"image/jpeg":bytes.AsSpan().StartsWith("BM"u8)?"image/bmp":bytes.AsSpan().StartsWith("GIF87a"u8)||bytes.AsSpan().StartsWith("GIF89a"u8)?"image/gif":bytes.Length>=12&&bytes.AsSpan(0,4).SequenceEqual("RIFF"u8)&&bytes.AsSpan(8,4).SequenceEqual("WEBP"u8)?"image/webp":null;
/// <summary>
/// Headers are set before the try so error responses also carry them. A missing photo and an
/// unrecognised format both answer 204. Access and company-selection failures answer 403 and 409,
/// and SQL errors answer 503.
/// </summary>
internal static void Map(WebApplication app)
=>app.MapGet("/api/account/photo",async(UserAccountService service,HttpContext context,CancellationToken ct)=>{context.Response.Headers.CacheControl="no-store";context.Response.Headers.XContentTypeOptions="nosniff";try{var bytes=await service.Photo(ct);var type=bytes is null?null:ImageType(bytes);return bytes is null||type is null?Results.NoContent():Results.File(bytes,type);}catch(ErpAccessDeniedException){return Results.StatusCode(403);}catch(CompanySelectionRequiredException){return Results.StatusCode(409);}catch(SqlException){return Results.Problem(statusCode:503,title:"Kullanıcı resmi okunamadı.");}});}
sealed class UserGroupStore(UserManagementStore store){private readonly UserManagementStore _store=store;
/// <summary>
/// Takes only group-level permission rows (YetkiGrubuId&gt;0). The lock hints hold the whole
/// snapshot until the caller's transaction ends.
/// </summary>
internal async Task<Dictionary<string,object?>> State(SqlConnection c,SqlTransaction t,CancellationToken ct)=>new(){["groups"]=await _store.Read(c,t,"SELECT * FROM dbo.KullaniciYetkiGruplari WITH(UPDLOCK,HOLDLOCK) ORDER BY Id",ct),["programs"]=await _store.Read(c,t,"SELECT * FROM dbo.KullaniciYetkileri WITH(UPDLOCK,HOLDLOCK) WHERE YetkiGrubuId>0 ORDER BY YetkiGrubuId,Program,Id",ct)};
/// <summary>
/// userCount is a correlated count, so a group with no users shows 0. Rows are ordered by code,
/// with ties broken by id.
/// </summary>
internal Task<List<Dictionary<string,object?>>> Items(SqlConnection c,SqlTransaction t,CancellationToken ct)=>_store.Read(c,t,"SELECT g.Id id,g.Kodu,g.Adi,(SELECT COUNT(*) FROM dbo.Kullanicilar u WHERE u.YetkiGrubuId=g.Id) userCount FROM dbo.KullaniciYetkiGruplari g ORDER BY g.Kodu,g.Id",ct);
/// <summary>
/// sys.columns reports nvarchar and nchar sizes in bytes, so they are halved: nvarchar(50) shows
/// 100 and returns 50. Max-length columns return -1.
/// </summary>
internal Task<List<Dictionary<string,object?>>> Lengths(SqlConnection c,SqlTransaction t,CancellationToken ct)=>_store.Read(c,t,"SELECT name,CASE WHEN max_length<0 THEN -1 WHEN TYPE_NAME(system_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END length FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.KullaniciYetkiGruplari') AND name IN ('Kodu','Adi')",ct);
internal Task<List<Dictionary<string,object?>>> Schema(SqlConnection c,SqlTransaction t,CancellationToken ct)=>_store.Read(c,t,"SELECT name,CASE WHEN max_length<0 THEN -1 WHEN TYPE_NAME(system_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END length FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.KullaniciYetkiGruplari')",ct);
/// <summary>
/// Returns rows that use the same code under a different id, so a row never conflicts with itself.
/// </summary>
internal Task<List<Dictionary<string,object?>>> Conflicts(SqlConnection c,SqlTransaction t,UserGroupRow row,CancellationToken ct)=>_store.Read(c,t,"SELECT Id FROM dbo.KullaniciYetkiGruplari WHERE Kodu=@code AND Id<>@id",ct,("@code",row.Kodu),("@id",row.Id));
/// <summary>
/// OUTPUT returns the generated id as a one-row result. A null name is stored as an empty string.
/// </summary>
internal Task<List<Dictionary<string,object?>>> Insert(SqlConnection c,SqlTransaction t,UserGroupRow row,CancellationToken ct)=>_store.Read(c,t,"INSERT dbo.KullaniciYetkiGruplari(Kodu,Adi) OUTPUT INSERTED.Id id VALUES(@code,@name)",ct,("@code",row.Kodu),("@name",row.Adi??""));
/// <summary>
/// Returns the affected row count, which is 0 when no group has that id.
/// </summary>
internal Task<int> Update(SqlConnection c,SqlTransaction t,UserGroupRow row,CancellationToken ct)=>_store.Execute(c,t,"UPDATE dbo.KullaniciYetkiGruplari SET Kodu=@code,Adi=@name WHERE Id=@id",ct,("@code",row.Kodu),("@name",row.Adi??""),("@id",row.Id));
internal Task<List<Dictionary<string,object?>>> Find(SqlConnection c,SqlTransaction t,int id,CancellationToken ct)=>_store.Read(c,t,"SELECT Id FROM dbo.KullaniciYetkiGruplari WHERE Id=@id",ct,("@id",id));
/// <summary>
/// Locks the linked user rows, so none can be reassigned to the group while the caller decides on
/// deletion.
/// </summary>
internal Task<List<Dictionary<string,object?>>> LinkedUsers(SqlConnection c,SqlTransaction t,int id,CancellationToken ct)=>_store.Read(c,t,"SELECT ID FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE YetkiGrubuId=@id",ct,("@id",id));
internal Task<int> Delete(SqlConnection c,SqlTransaction t,int id,CancellationToken ct)=>_store.Execute(c,t,"DELETE dbo.KullaniciYetkiGruplari WHERE Id=@id",ct,("@id",id));
/// <summary>
/// Each program costs one round trip. Only the lowest-Id row for the group and program is updated.
/// When nothing was updated, a row is inserted with KullaniciId 0, so the first save creates the
/// grant and later saves overwrite it.
/// </summary>
internal async Task SavePermissions(SqlConnection c,SqlTransaction t,int id,List<MembershipProgramGrant> programs,CancellationToken ct){foreach(var p in programs)await _store.Execute(c,t,"UPDATE dbo.KullaniciYetkileri SET Oku=@read,Ekle=@add,Duzenle=@edit,Cikar=@delete WHERE Id=(SELECT TOP(1) Id FROM dbo.KullaniciYetkileri WHERE YetkiGrubuId=@group AND Program=@program ORDER BY Id); IF @@ROWCOUNT=0 INSERT dbo.KullaniciYetkileri(KullaniciId,YetkiGrubuId,Program,Oku,Ekle,Duzenle,Cikar) VALUES(0,@group,@program,@read,@add,@edit,@delete)",ct,("@group",id),("@program",p.Program),("@read",p.Oku),("@add",p.Ekle),("@edit",p.Duzenle),("@delete",p.Cikar));}
/// <summary>
/// Reads the group's current code and name and throws a 404 CardRuleException if the group is gone.
/// The log table lives in businessDatabase, or in the connection's own database when that is empty.
/// The name is bracket-quoted, with any ] doubled.
/// </summary>
internal async Task Audit(SqlConnection c,SqlTransaction t,int id,string action,bool add,bool delete,ErpIdentity actor,string company,string businessDatabase,CancellationToken ct)
{var old=(await _store.Read(c,t,"SELECT Kodu,Adi FROM dbo.KullaniciYetkiGruplari WHERE Id=@id",ct,("@id",id))).SingleOrDefault()??throw new CardRuleException("Yetki grubu bulunamadı.",404);var database=string.IsNullOrEmpty(businessDatabase)?c.Database:businessDatabase;var log="["+database.Replace("]","]]")+"].dbo.Log";
var detail="Web App · "+action+" · "+BusinessAuditText.Fields(("Kod",old["Kodu"]),("Ad",old["Adi"]));
// The edit flag is true exactly when neither add nor delete is set. The timestamp uses local
// server time.
await _store.Execute(c,t,$"INSERT {log}(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,@header,@detail,@actor,@name,99,1,@id,@company,@add,@edit,@delete)",ct,("@date",DateTime.Now),("@header","Web App · "+action),("@detail",detail),("@actor",actor.Id),("@name",actor.DisplayName+" · Web App"),("@id",id),("@company",company),("@add",add),("@edit",!add&&!delete),("@delete",delete));}
}
