using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// Opens the production document screens (free production, subcontract production, tree work
/// orders) for the active session: checks the program's rights, opens the company connection and
/// builds the store's context with the customers that program may see.
/// </summary>
internal sealed class ProductionDocumentService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";

    /// <summary>
    /// Demo mode grants only reading.
    /// </summary>
    internal async Task<bool> Permission(string op, CancellationToken ct, string program)
    {
        if (Demo) return op == "Oku";
        await menu.YukleAsync(ct);
        return await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) && await identities.CustomerPermission(menu.AktifKullanici, op, ct, program);
    }

    /// <summary>
    /// Reading is always required, then the asked operation; demo has no company database, so it
    /// stops here. The connection lives only until the work finishes.
    /// </summary>
    internal async Task<T> WithProgram<T>(string program, string op, Func<SqlConnection, ProductionDocumentContext, int, Task<T>> work, CancellationToken ct)
    {
        if (!await Permission("Oku", ct, program) || op != "Oku" && !await Permission(op, ct, program)) throw new ErpAccessDeniedException();
        if (Demo) throw new CardRuleException("Örnek ortamda üretim kaydı kapalıdır.", 409);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var user = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        company["SirketKodu"] = menu.SirketNo;
        var customers = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, program);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var admin = menu.AktifKullanici.Admin;
        return await work(c, new ProductionDocumentContext(menu.SirketNo, 0, menu.AktifKullanici.Id, menu.AktifKullanici.UserName, menu.AktifKullanici.DisplayName, Scope, customers, admin,
            admin || user.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true, false, company), settings.CommandTimeoutSeconds);
    }

    /// <summary>
    /// The production document print (module 9, type 7): one positive document id with no other
    /// filter and visibility "all"; anything else is refused before the database is opened.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        if (input.Module != 9 || input.Type != 7 || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds?.Length is > 0 || input.MaterialIds?.Length is > 0
            || input.Departments?.Length is > 0 || input.ProjectIds?.Length is > 0 || input.Visibility != "all")
            throw new ArgumentException("Üretim baskı filtreleri geçersiz.");
        return await WithProgram("5-2-2", "Oku", (c, x, t) => new ProductionDocumentStore(c, x, t, false).Print(input.DocumentId, ct), ct);
    }
}
