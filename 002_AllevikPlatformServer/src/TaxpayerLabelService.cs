using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The taxpayer label check of one customer card (TaxpayerCheck.CustomerId): the card's read right
/// and visibility through CustomerChildAccess, the e-document module licence, then the customer's
/// labels as the provider's GİB user list gives them now (ErpGibUserClient.Labels, with the
/// company's taxpayer-check or integrator account): e-invoice PK and GB, and e-dispatch PK and GB
/// when Dispatch is set, each judged by ETransformationRules.Labels against the card's stored labels.
/// TaxpayerCheck's other fields (Smart, OnlyMatched, ShowErrors) are not used here.
/// </summary>
internal sealed class TaxpayerLabelService(CustomerChildAccess access, FormMenu menu, ErpDatabaseSettings settings, ErpElectronicModuleLicense electronic, IConfiguration configuration)
{
    internal static void Map(WebApplication app) =>
        app.MapPost("/api/customer-cards/taxpayer-labels/check", (TaxpayerCheck input, TaxpayerLabelService s, CancellationToken ct) => Run(() => s.Check(input, ct)));

    internal async Task<object> Check(TaxpayerCheck input, CancellationToken ct)
    {
        var customer = input.CustomerId ?? 0;
        await access.Demand(customer, "Oku", ct);
        if (access.Demo) throw new CardRuleException("Örnek ortamda mükellef etiket kontrolü yapılamaz.", 409);
        var module = electronic.Read();
        CustomerElectronicRules.Demand(input.Dispatch ? ["Efatura", "EIrsaliye"] : ["Efatura"], module.Invoice, module.DespatchAdvice);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var card = (await SqlRowReader.Read(c, null, "SELECT VergiNo,TckNo,SirketTuru,Efatura,EfaturaPkEtiketi,EfaturaGbEtiketi,EIrsaliye,EIrsaliyePkEtiketi,EIrsaliyeGbEtiketi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
            ("@id", customer), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var tax = CustomerElectronicRules.Tax(ETransformationRules.TaxpayerTax(card["SirketTuru"] is { } type ? Convert.ToInt32(type) : null, Convert.ToString(card["VergiNo"]), Convert.ToString(card["TckNo"])), null);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        using var gib = new ErpGibUserClient(company, null, configuration["Erp:GibUserEndpoint"]);
        return new { customerId = customer, tax, invoice = await Verdict(gib, tax, card, "Efatura", "Invoice", "E-Fatura", ct), dispatch = input.Dispatch ? await Verdict(gib, tax, card, "EIrsaliye", "DespatchAdvice", "E-İrsaliye", ct) : null };
    }

    /// <summary>
    /// The provider's PK and GB lists of one document type judged against the card's flag (Efatura,
    /// EIrsaliye) and its stored labels (flag + PkEtiketi, GbEtiketi).
    /// </summary>
    internal static async Task<Allevik.Platform.Contracts.TaxpayerLabelResult> Verdict(ErpGibUserClient gib, string tax, IReadOnlyDictionary<string, object?> card, string flag, string document, string name, CancellationToken ct) =>
        ETransformationRules.Labels(card[flag] is true, Convert.ToString(card[flag + "PkEtiketi"]), Convert.ToString(card[flag + "GbEtiketi"]), await gib.Labels(tax, document, "PK", ct), await gib.Labels(tax, document, "GB", ct), name);

    static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Cari veya seçili işlem için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Mükellef etiket kontrolü için cari veya şirket okunamadı."); }
    }
}
