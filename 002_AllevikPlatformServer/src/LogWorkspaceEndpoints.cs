using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The log workspace by mode (users, errors, commerce, security, passages, navigation, records,
/// webapp) under /api/log-workspace/{mode}.
/// </summary>
internal static class LogWorkspaceEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/log-workspace/{mode}/options", (string mode, LogWorkspaceService s, CancellationToken ct) => Result(() => s.Options(mode, ct)));
        // WebLoginSecurity counts this path's wrong passwords as it does the sign-in's.
        app.MapPost("/api/log-workspace/navigation/unlock", (LogWorkspaceUnlock input, LogWorkspaceService s, CancellationToken ct) => Result(() => s.Unlock(input, ct)))
            .AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
        app.MapPost("/api/log-workspace/{mode}/list", (string mode, LogWorkspaceQuery input, LogWorkspaceService s, CancellationToken ct) => Result(() => s.List(mode, input, ct)));
        app.MapPost("/api/log-workspace/{mode}/detail", (string mode, LogWorkspaceDetail input, LogWorkspaceService s, CancellationToken ct) => Result(() => s.Detail(mode, input, ct)));
    }

    /// <summary>
    /// As CompanyMailService's groups: SQL errors 207 and 208 ask for the database update, any
    /// other SqlException is a 409.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Log ekranı için yetkiniz yok.", statusCode: 403); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); } catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); } catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); } catch (SqlException e) { return Results.Problem(title: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Log kayıtları okunamadı. SQL erişimini kontrol edin.", statusCode: 409); } }
}
