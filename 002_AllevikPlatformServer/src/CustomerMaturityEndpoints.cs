/*
 * Computes an average maturity for a request, either with no rate when no ERP database is
 * configured or demo mode is forced, or with a rate read from dbo.Sirketler for the active company
 * after access checks. The endpoint turns the service's exceptions into HTTP problem responses.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class CustomerMaturityService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config)
{
    internal async Task<object> Calculate(CustomerMaturityRequest request, CancellationToken ct)
    {
        // The demo path skips menu loading, permission checks and the database entirely.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo"))
            return CustomerMaturityRules.Calculate(request);
        await menu.YukleAsync(ct);
        // Both the company check and the customer read permission must pass; either failing
        // becomes a 403 at the endpoint.
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "98-018"))
            throw new ErpAccessDeniedException();
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var q = new SqlCommand(
            "SELECT AylikValorFaizOrani FROM dbo.Sirketler WHERE ID=@id", connection)
        {
            CommandTimeout = settings.CommandTimeoutSeconds
        };
        q.Parameters.AddWithValue("@id", menu.AktifSirket.Id);
        var rate = await q.ExecuteScalarAsync(ct);
        // A null result or database null passes a null rate rather than zero.
        return CustomerMaturityRules.Calculate(request,
            rate == null || rate is DBNull ? null : Convert.ToDecimal(rate));
    }
}

internal static class CustomerMaturityEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/customer-maturity/calculate", async (
            CustomerMaturityRequest request,
            CustomerMaturityService service,
            CancellationToken ct) =>
        {
            try {
                return Microsoft.AspNetCore.Http.Results.Ok(
                    await service.Calculate(request, ct));
            } catch (CardRuleException exception) {
                return Microsoft.AspNetCore.Http.Results.Problem(
                    statusCode: exception.Status, detail: exception.Message);
            } catch (ErpAccessDeniedException) {
                return Microsoft.AspNetCore.Http.Results.Problem(
                    statusCode: 403,
                    detail: "Ortalama vade hesabına erişim yetkiniz bulunmuyor.");
            } catch (CompanySelectionRequiredException) {
                return Microsoft.AspNetCore.Http.Results.Problem(
                    statusCode: 409, detail: "Önce şirket seçin.");
            } catch (SqlException) {
                return Microsoft.AspNetCore.Http.Results.Problem(
                    statusCode: 503,
                    detail: "Şirketin valör parametresi okunamadı.");
            }
        });
    }
}
