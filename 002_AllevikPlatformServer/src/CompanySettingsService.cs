using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A division or bank account row of the company definition; Id 0 adds one.</summary>
internal sealed record CompanyDefinitionRow(int Id, Dictionary<string, JsonElement> Values);

/// <summary>
/// A company definition save: the company card's catalogue fields, its division and bank account
/// rows, the rows to delete, and the version of the state it was read at.
/// </summary>
internal sealed record CompanyDefinitionSave(int CompanyId, string Version, Dictionary<string, JsonElement> Company, CompanyDefinitionRow[] Divisions,
    CompanyDefinitionRow[] BankAccounts, int[]? DeletedDivisions = null, int[]? DeletedBankAccounts = null);

/// <summary>
/// The company definition screen (Şirket Tanımı): a company the ERP admin is authorised for, its
/// divisions and bank accounts, read and saved through CompanyDefinitionStore.
/// </summary>
internal sealed class CompanySettingsService(FormMenu menu, CompanyDefinitionStore store, CompanyDefinitionCatalog catalog, SqlCompanyCatalog companies, ErpDatabaseSettings settings, IConfiguration? configuration = null)
{
    /// <summary>As CompanyMailService: an ERP admin, on a company the session is authorised for.</summary>
    private async Task<CompanyChoice> Demand(int company, CancellationToken ct)
    {
        if (!settings.Configured || configuration?.GetValue<bool>("Platform:ForceDemo") == true) throw new CardRuleException("Şirket tanımı ERP bağlantısı ve yönetici girişi gerektirir.", 409);
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici?.Admin != true || company <= 0) throw new ErpAccessDeniedException();
        return (await menu.YetkiliSirketlerAsync(ct)).SingleOrDefault(c => c.Id == company) ?? throw new ErpAccessDeniedException();
    }

    /// <summary>The company, divisions and bank accounts with their version; secret catalogue fields are left out.</summary>
    internal async Task<object> Read(int company, CancellationToken ct)
    {
        await Demand(company, ct);
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await store.State(c, t, company, ct);
        await t.CommitAsync(ct);
        var card = ((Dictionary<string, object?>)state["company"]!).Where(p => !catalog.Fields.Any(f => f.Secret && f.Key == p.Key)).ToDictionary();
        return new { companyId = company, version = CompanyDefinitionStore.Version(state), fields = catalog.Fields.Select(f => new { f.Key, f.Label, f.Secret }), company = card, divisions = state["divisions"], bankAccounts = state["bankAccounts"] };
    }

    /// <summary>
    /// In one serializable transaction: the version check, the card, the deletions (with the
    /// store's reference guards), the rows, and the audit.
    /// </summary>
    internal async Task<object> Save(CompanyDefinitionSave input, CancellationToken ct)
    {
        // The input is checked before the session, so a bad save is refused in demo too. Only
        // catalogue fields of the company card are written.
        if (input.Company is null || input.Divisions is null || input.BankAccounts is null) throw new ArgumentException("Şirket tanımı geçersiz.");
        var values = input.Company.ToDictionary(p => catalog.Fields.Any(f => f.Key == p.Key) ? p.Key : throw new ArgumentException("Bilinmeyen şirket alanı: " + p.Key), p => Value(p.Value));
        CompanyDefinitionRules.Validate(values, input.CompanyId);
        var selected = await Demand(input.CompanyId, ct);
        var business = new SqlConnectionStringBuilder((await companies.ResolveAsync(input.CompanyId, ct)).ConnectionString).InitialCatalog;
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await store.State(c, t, input.CompanyId, ct);
        if (CompanyDefinitionStore.Version(state) != input.Version) throw new CardRuleException("Şirket tanımı başka oturumda değişti. Yenileyin.", 409);
        await store.Write(c, t, "Sirketler", input.CompanyId, values, ct);
        foreach (var id in input.DeletedDivisions ?? []) await store.DeleteDivision(c, t, id, selected.Code, business, ct);
        foreach (var id in input.DeletedBankAccounts ?? []) await store.DeleteBankAccount(c, t, id, selected.Code, business, ct);
        async Task Rows(string table, string key, CompanyDefinitionRow[] rows, object? stored)
        {
            foreach (var row in rows)
            {
                // A row id must be one of this company's rows.
                if (row.Id != 0 && !((List<Dictionary<string, object?>>)stored!).Any(r => Convert.ToInt32(r[key]) == row.Id)) throw new ErpAccessDeniedException();
                var fields = (row.Values ?? []).ToDictionary(p => p.Key, p => Value(p.Value));
                fields["SirketKodu"] = selected.Code;
                await store.Write(c, t, table, row.Id, fields, ct);
            }
        }
        await Rows("Bolumler", "ID", input.Divisions, state["divisions"]);
        await Rows("SirketBankaHesaplari", "Id", input.BankAccounts, state["bankAccounts"]);
        await store.Audit(c, t, menu.AktifKullanici!, selected.Code, business, input.CompanyId, false, ct, input.DeletedBankAccounts, input.DeletedDivisions);
        await t.CommitAsync(ct);
        return new { saved = true };
    }

    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.Number => value.TryGetInt32(out var number) ? number : value.GetDecimal(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        JsonValueKind.String => value.GetString(),
        _ => throw new ArgumentException("Şirket tanımı değeri geçersiz.")
    };

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/company-definition/{company:int}", (int company, CompanySettingsService s, CancellationToken ct) => Result(() => s.Read(company, ct)));
        app.MapPost("/api/company-definition/save", (CompanyDefinitionSave input, CompanySettingsService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
    }

    /// <summary>As CompanyMailService.Result.</summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Şirket yönetimi için yetkiniz yok.", statusCode: 403); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); } catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); } catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); } catch (SqlException e) { return Results.Problem(title: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Şirket tanımı işlenemedi. SQL erişimini kontrol edin.", statusCode: 409); } }
}
