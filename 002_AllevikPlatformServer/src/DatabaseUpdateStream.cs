/*
 * Streams a database update as newline-delimited JSON: progress lines from the store's callback,
 * then one result line or one error line.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed record DatabaseUpdateProgress(string Message,int Completed,int Total,string Level="info");
internal sealed class DatabaseUpdateException(string message,int sqlNumber):Exception(message){internal int SqlNumber=>sqlNumber;}
internal static class DatabaseUpdateErrors
{
 /// <summary>
 /// Prefixes the scope, as in Message(4060,"SystemDb"). SQL 4060 gets a hint about the database
 /// name, presence and access; other numbers get a generic text.
 /// </summary>
 internal static string Message(int number,string scope)=>scope+": "+(number==4060
  ?"Veritabanı açılamadı (SQL 4060). Şirketin veritabanı adı, veritabanının bu SQL sunucusunda bulunması/çevrimiçi olması ve bağlantı kullanıcısının erişim yetkisi kontrol edilmelidir."
  :$"Veritabanı işlemi tamamlanamadı (SQL {number}). Bağlantı, şema ve SQL değiştirme izinlerini kontrol edin.")+" Bu veritabanının tamamlanmamış transaction'ı geri alınır. Önceki tamamlanmış veritabanları korunur. Eksik veya erişilemeyen şirket veritabanı otomatik oluşturulmaz.";
}
internal sealed class DatabaseUpdateStream(FirstInstallStore service,SqlCompanyCatalog companies,ErpIdentity user):IResult
{
 public async Task ExecuteAsync(HttpContext context)
 {
  // Response and proxy buffering are turned off, and write flushes every line, so progress reaches
  // the client as it happens.
  var ct=context.RequestAborted;context.Response.ContentType="application/x-ndjson; charset=utf-8";context.Response.Headers.CacheControl="no-store";
  context.Response.Headers["X-Accel-Buffering"]="no";
  context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();
  async Task write(object value){await context.Response.WriteAsync(JsonSerializer.Serialize(value,new JsonSerializerOptions(JsonSerializerDefaults.Web))+"\n",ct);await context.Response.Body.FlushAsync(ct);}
  Task sendProgress(DatabaseUpdateProgress p)=>write(new{type="progress",source="Web App",at=DateTimeOffset.UtcNow,p.Message,p.Completed,p.Total,p.Level});
  // Cancellation and IO errors are rethrown only when the client aborted; otherwise they become an
  // error line.
  try
  {
   var result=await service.Update(user,companies,ct,sendProgress);
   await write(new{type="result",source="Web App",result});
  }
  catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
  catch(IOException) when(ct.IsCancellationRequested){throw;}
  catch(Exception ex)
  {
   WebAppAudit.RecordFailure(ex);
   // Marks the request as failed for code later in the pipeline.
   context.Items["DatabaseUpdateFailed"]=true;
   // Update exceptions keep their own text, a bare SqlException is attributed to SystemDb, card
   // rule messages pass through, and anything else gets a generic text.
   string message=ex is DatabaseUpdateException du ? du.Message : ex is Microsoft.Data.SqlClient.SqlException sql ? DatabaseUpdateErrors.Message(sql.Number,"SystemDb") : ex is Allevik.Platform.Application.CardRuleException rule ? rule.Message : "Veritabanı güncellemesi tamamlanamadı. Son işlem adımını ve sunucu loglarını kontrol edin. Tamamlanan veritabanları korunur.";
   await write(new{type="error",source="Web App",message});
  }
 }
}
