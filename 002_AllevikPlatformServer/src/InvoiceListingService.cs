using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The invoice report print (module 3, type 203) through the invoice listing store.
/// </summary>
internal sealed class InvoiceListingService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>The print's invoice report filter; it must name the invoice report program.</summary>
    internal static InvoiceListingFilter PrintFilter(ReportPrintFilter input)
    {
        var filter = input.InvoiceReport ?? throw new ArgumentException("Fatura raporu filtresi gerekli.");
        InvoiceListingRules.Validate(filter);
        if (input.Module != 3 || input.Type != 203 || !InvoiceListingRules.IsReport(filter.Program)) throw new ArgumentException("Fatura raporu filtresi bu modda kullanılamaz.");
        return filter;
    }

    internal async Task<CustomerAccess> Access(string program, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        return await identities.CustomersAsync(user, menu.SirketNo, ct, program);
    }

    /// <summary>Hidden documents, alone or among all, need the user's hidden-document right.</summary>
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        var filter = PrintFilter(input);
        if (Demo) throw new ErpAccessDeniedException();
        var access = await Access(filter.Program, ct);
        var user = menu.AktifKullanici!;
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
            if (filter.Visibility is not "normal" && !user.Admin && flags.GetValueOrDefault("GizliBelgeKullanimi") is not true) throw new ErpAccessDeniedException();
        }
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var table = await new InvoiceListingStore(c, menu.SirketNo!, settings.CommandTimeoutSeconds, access, user.Admin).Read(filter, ct);
        return new("NewDataSet", table.Name, "XtraReportBosSerbestRapor", [table]);
    }
}
