/*
 * Maps four customer-aging routes onto CustomerAgingAnalysisService and sends every call through
 * Result. Result wraps the returned object in a 200 response and turns known exceptions into
 * status codes: argument errors become 400, card-rule errors use their own status, access denial
 * becomes 403, a missing company selection becomes 409 and SQL failures become 503.
 */
namespace Allevik.Platform.Server;

using Microsoft.AspNetCore.Mvc;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

static class CustomerAgingAnalysisEndpoints
{
	internal static void Map(WebApplication app)
	{
		app.MapGet("/api/customer-aging/options", async (CustomerAgingAnalysisService service, CancellationToken ct) => await Result(() => service.Options(ct)));
		app.MapGet("/api/customer-aging/customers", async (string? search, CustomerAgingAnalysisService service, CancellationToken ct) => await Result(() => service.Customers(search, ct)));
		app.MapPost("/api/customer-aging/report", async (CustomerAgingAnalysisFilter input, CustomerAgingAnalysisService service, CancellationToken ct) => await Result(() => service.Report(input, ct)));
		app.MapPost("/api/customer-aging/detail", async (CustomerAgingDetailFilter input, CustomerAgingAnalysisService service, CancellationToken ct) => await Result(() => service.Detail(input, ct)));
	}
	/// <summary>
	/// Exceptions outside these catch clauses propagate to the host unchanged. ArgumentException
	/// subclasses also land in the 400 branch.
	/// </summary>
	internal static async Task<IResult> Result(Func<Task<object>> action)
	{
		try { return Results.Ok(await action()); }
		catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
		catch (CardRuleException e) { return Results.Problem(detail: e.Message, statusCode: e.Status); }
		catch (ErpAccessDeniedException) { return Results.Problem(detail: "Cari yaşlandırma analizi veya tutarsal alanlar için yetkiniz bulunmuyor.", statusCode: 403); }
		catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
		catch (SqlException e) { return Results.Problem(detail: "Yaşlandırma analizi okunamadı (SQL " + e.Number + "). Kısmi rapor üretilmedi.", statusCode: 503); }
	}
}
