/*
 * Exposes list, preview and apply routes for import costs. Each handler defers to
 * ImportCostService through Result, which turns a returned object into 200 OK and known exceptions
 * into error responses.
 */
using Microsoft.AspNetCore.Http.HttpResults;using Microsoft.Data.SqlClient;using Allevik.Platform.Application;
namespace Allevik.Platform.Server; internal static class ImportCostEndpoints
{
 internal static void Map(WebApplication app)
 {
  // When the query string omits load, it defaults to true, so rows are fetched.
  app.MapGet("/api/import-costs",(DateTime? from,DateTime? to,bool? load,ImportCostService s,CancellationToken ct)=>Result(()=>s.List(from,to,load??true,ct)));
  app.MapGet("/api/import-costs/{id:int}",(int id,ImportCostService s,CancellationToken ct)=>Result(()=>s.Preview(id,ct)));
  app.MapPost("/api/import-costs/{id:int}",(int id,ImportCostCommand input,ImportCostService s,CancellationToken ct)=>Result(()=>s.Apply(id,input,ct)));
 }
 /// <summary>
 /// ArgumentException, including its subclasses, gives 400 with its message. CardRuleException
 /// supplies its own status. Access denial gives 403, a missing company 409, and SQL failures 503
 /// with the error number. Any other exception is not caught here.
 /// </summary>
 private static async Task<IResult> Result(Func<Task<object>> action)
 {try{return Results.Ok(await action());}catch(ArgumentException e){return Results.BadRequest(new{message=e.Message});}catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"İthalat masraf işlemi için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(SqlException e){return Results.Problem(title:$"İthalat masraf işlemi tamamlanamadı (SQL {e.Number}). İşlem geri alındı.",statusCode:503);}}
}
