/*
 * Creates a material card and a sales price for every pasted flat row in one serializable
 * transaction, logging each card. The paste is parsed first. The user must then be outside demo
 * mode, allowed into the session's company, and hold both the read and the add right on the
 * program. Each row's project and property type codes are resolved inside the transaction, and the
 * property type's VAT rate feeds both the card and the price. One failing row throws, and no card
 * from the paste is kept.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>Pasted flat rows (ConstructionQuickCreateRules.ClipboardFields order) and whether the pasted prices include VAT.</summary>
internal sealed record ConstructionQuickCardInput(string? Text, bool Included);

/// <summary>
/// Construction quick flat cards (14-5-6): every pasted row opens a material card and its sales price
/// in the session's company, as ErpMaterialCardCreator opens a card; the project and property type
/// codes name rows of ProjeKodlari and TasinmazTipi, whose VAT rate the card and price take. The user
/// reads 14-5-6 in the company and holds its add right; all rows go in one transaction.
/// </summary>
internal sealed class ConstructionQuickCardService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Demo when the ERP database is not configured or Platform:ForceDemo is set.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal static void Map(WebApplication app) =>
        app.MapPost("/api/sectoral/construction/quick-cards", (ConstructionQuickCardInput input, ConstructionQuickCardService s, CancellationToken ct) => Result(() => s.Create(input, ct)));

    internal async Task<object> Create(ConstructionQuickCardInput input, CancellationToken ct)
    {
        // Parsing runs ahead of the demo and permission checks, so a paste it rejects is refused
        // first.
        var rows = ConstructionQuickCreateRules.Clipboard(input.Text ?? "");
        // Demo mode cannot create cards, so it answers 403.
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) || !await identities.CustomerPermission(actor, "Oku", ct, ConstructionQuickCreateRules.Program)
            || !await identities.CustomerPermission(actor, "Ekle", ct, ConstructionQuickCreateRules.Program)) throw new ErpAccessDeniedException();
        // One timestamp serves every card, price and insert stamp of the paste.
        var timeout = settings.CommandTimeoutSeconds; var company = menu.SirketNo!; var now = DateTime.Now; var ids = new List<int>();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // n is the 1-based row number used in the error messages.
        foreach (var (row, n) in rows.Select((r, i) => (r, i + 1)))
        {
            // An empty code leaves the card without a project or property type (and so without VAT).
            var project = row.ProjectCode.Trim().Length == 0 ? null : (await SqlRowReader.Read(c, t, "SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Durumu=0",
                timeout, ct, ("@company", company), ("@code", row.ProjectCode.Trim()))).SingleOrDefault() ?? throw new ArgumentException($"{n}. satır: proje kodu bulunamadı.");
            // The property type is looked up by code alone, without a company filter; HOLDLOCK
            // keeps the row stable until commit.
            var type = row.PropertyTypeCode.Trim().Length == 0 ? null : (await SqlRowReader.Read(c, t, "SELECT Id,KdvOrani FROM dbo.TasinmazTipi WITH(HOLDLOCK) WHERE Kodu=@code",
                timeout, ct, ("@code", row.PropertyTypeCode.Trim()))).SingleOrDefault() ?? throw new ArgumentException($"{n}. satır: taşınmaz tipi kodu bulunamadı.");
            // The VAT stays null when there is no property type or its KdvOrani is NULL.
            var vat = type?["KdvOrani"] is { } rate and not DBNull ? Convert.ToDecimal(rate) : (decimal?)null;
            var values = ConstructionQuickCreateRules.Material(row, type is null ? null : Convert.ToInt32(type["Id"]), vat, project is null ? null : Convert.ToInt32(project["Id"]));
            // Without a division, BolumKodu is written as an empty string rather than null.
            values["SirketKodu"] = company; values["BolumKodu"] = menu.BolumNo ?? ""; values["DisProgramFiziksel"] = "";
            values["EklemeZamani"] = now; values["EkleyenKullaniciId"] = actor.Id; values["EkleyenKullaniciAdiSoyadi"] = actor.DisplayName;
            // Id 0 makes this an insert, and the returned key links the price row below.
            var id = await SqlRecordWriter.Write(c, t, "Malzemeler", "MalzemeId", 0, values, timeout, ct);
            // Included tells the rules whether the pasted price already contains the VAT.
            var price = ConstructionQuickCreateRules.Price(row, vat, input.Included, now);
            price["SirketKodu"] = company; price["MalzemeId"] = id;
            await SqlRecordWriter.Write(c, t, "Fiyatlar", "ID", 0, price, timeout, ct);
            await ErpBusinessLog.Write(c, t, timeout, company, actor.Id, actor.DisplayName, 1, 1, id, "Web App · " + ConstructionQuickCreateRules.Title, true, ct, details: "Web App · Malzeme: " + row.Code);
            ids.Add(id);
        }
        // Reached only when every row succeeds; otherwise disposing the transaction drops all the
        // cards and prices.
        await t.CommitAsync(ct);
        return new { ids };
    }

    /// <summary>
    /// CardRuleException is caught before ArgumentException, so its own status is kept.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ArgumentException ex) { return Results.Problem(title: ex.Message, statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Hızlı malzeme (daire) kart açma için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Web App · Hızlı kart açma tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı.", statusCode: ex.Number is 1205 or 1222 ? 409 : 503); }
    }
}
