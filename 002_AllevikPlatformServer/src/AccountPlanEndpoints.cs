using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>An account of the plan as the plan screen saves it; Id 0 adds, Version comes from the list.</summary>
internal sealed record AccountPlanSave(int Id, string Scope, string Version, string Code, string Name);

/// <summary>
/// The account plan (hesap planı) screen: the company's accounts, adding or renaming one, and
/// deleting an account nothing uses.
/// </summary>
internal static class AccountPlanEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/accounting/account-plan", (string? search, AccountingVoucherService s, CancellationToken ct) => Result(() => s.AccountPlan(search, ct)));
        app.MapPost("/api/accounting/account-plan", (AccountPlanSave input, AccountingVoucherService s, CancellationToken ct) => Result(async () => (object)new { id = await s.AccountPlanSave(input, ct) }));
        app.MapPost("/api/accounting/account-plan/delete", (AccountPlanSave input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.AccountPlanDelete(input, ct)));
    }

    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); } catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Hesap planı işlemi için yetkiniz bulunmuyor."); } }
}
