/*
 * Maps the user, permission group and KPI routes, each of which hands its work to
 * UserManagementService. Every handler is wrapped in Result, which turns the service's exceptions
 * into problem responses: 403 for denied access, 409 when no company is chosen, 400 for bad
 * arguments, and 409 for SQL errors. SQL errors 207 and 208 (invalid column or object name) add a
 * prompt to run the database update.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The ERP users, permission groups and KPI rights screens under /api/users, which
/// MembershipBoundaryPolicy keeps to central (non-membership) sign-ins.
/// </summary>
internal static class UserManagementEndpoints
{
    /// <summary>
    /// Every handler returns through Result, so exceptions thrown by the service never reach the
    /// client unhandled.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/users", (UserManagementService s, CancellationToken ct) => Result(() => s.List(ct)));
        // The code comes from the query string, and a request without it fails binding before the
        // service runs.
        app.MapGet("/api/users/company-options", (string code, UserManagementService s, CancellationToken ct) => Result(() => s.CompanyOptions(code, ct)));
        // Id 0 opens an empty new user.
        app.MapGet("/api/users/{id:int}", (int id, UserManagementService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        // New and existing users post to the same route, with the id and version carried in the
        // body.
        app.MapPost("/api/users", (UserSave input, UserManagementService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        // Deletes are posted with a body rather than sent as HTTP DELETE, so the scope and version
        // travel with them.
        app.MapPost("/api/users/delete", (UserDelete input, UserManagementService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        // A missing page starts at 1.
        app.MapGet("/api/users/{id:int}/history", (int id, int? page, UserManagementService s, CancellationToken ct) => Result(() => s.History(id, page ?? 1, ct)));
        app.MapGet("/api/users/{id:int}/kpi", (int id, UserManagementService s, CancellationToken ct) => Result(() => s.KpiOpen(id, ct)));
        // The KPI body carries the user id, the widgets, the hide flag and the column count.
        app.MapPost("/api/users/kpi", (UserKpiSave input, UserManagementService s, CancellationToken ct) => Result(() => s.KpiSave(input, ct)));
        app.MapGet("/api/users/{id:int}/permission-source", (int id, UserManagementService s, CancellationToken ct) => Result(() => s.PermissionSource(id, ct)));
        // Both versions are posted so the source and the target can each be checked.
        app.MapPost("/api/users/permissions/paste", (UserPermissionPaste input, UserManagementService s, CancellationToken ct) => Result(() => s.PastePermissions(input, ct)));
        app.MapGet("/api/users/groups", (UserManagementService s, CancellationToken ct) => Result(() => s.GroupList(ct)));
        app.MapPost("/api/users/groups", (UserGroupSave input, UserManagementService s, CancellationToken ct) => Result(() => s.GroupSave(input, ct)));
        app.MapPost("/api/users/groups/permissions", (UserGroupPermissions input, UserManagementService s, CancellationToken ct) => Result(() => s.GroupPermissionSave(input, ct)));
        // Group deletion uses a posted body, like user deletion.
        app.MapPost("/api/users/groups/delete", (UserGroupDelete input, UserManagementService s, CancellationToken ct) => Result(() => s.GroupDelete(input, ct)));
    }

    /// <summary>
    /// As CompanyMailService's groups: SQL errors 207 and 208 ask for the database update, any
    /// other SqlException is a 409.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Kullanıcı yönetimi için yetkiniz yok.", statusCode: 403); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); } catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); } catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); } catch (SqlException e) { return Results.Problem(title: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Kullanıcı kayıtları işlenemedi. SQL erişimini kontrol edin.", statusCode: 409); } }
}
