using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The material feature option sets (program 1-1-15) as MaterialOptionSetService serves them.
/// </summary>
internal static class MaterialOptionSetEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/material-option-sets", (MaterialOptionSetService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/material-option-sets/{group:int}", (int group, MaterialOptionSetService s, CancellationToken ct) => Result(() => s.Group(group, ct)));
        app.MapGet("/api/material-option-sets/{group:int}/features/{feature:int}", (int group, int feature, MaterialOptionSetService s, CancellationToken ct) => Result(() => s.Editor(group, feature, ct)));
        app.MapPost("/api/material-option-sets", (MaterialOptionGroupInput input, MaterialOptionSetService s, CancellationToken ct) => Result(() => s.SaveGroup(input, ct)));
        app.MapPost("/api/material-option-sets/{group:int}/features", (int group, MaterialOptionFeatureInput input, MaterialOptionSetService s, CancellationToken ct) => Result(() => s.SaveFeature(group, input, ct)));
        app.MapPost("/api/material-option-sets/{group:int}/copy", (int group, MaterialOptionVersion input, MaterialOptionSetService s, CancellationToken ct) => Result(() => s.CopyGroup(group, input, ct)));
        // A detail deletes one value, else a feature deletes the feature, else the whole set goes.
        app.MapPost("/api/material-option-sets/{group:int}/delete", (int group, int? feature, int? detail, MaterialOptionVersion input, MaterialOptionSetService s, CancellationToken ct) =>
            Result(() => s.Delete(group, feature ?? 0, detail ?? 0, input, ct)));
    }

    /// <summary>
    /// Argument errors are 400, rule errors their own status, denied rights 403, a missing company
    /// 409 and SQL errors 503 with the error number.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(detail: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Bu malzeme işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(detail: "Malzeme kaydı okunamadı veya yazılamadı (SQL " + e.Number + ").", statusCode: 503); }
    }
}
