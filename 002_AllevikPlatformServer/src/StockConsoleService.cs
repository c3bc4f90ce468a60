using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Rights of the stock console: the stock report's read right gives the material scope, and a user
/// whose monetary fields are closed is refused because the console shows values.
/// </summary>
internal sealed class StockConsoleService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, "1-3-2");
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        if (rows.Count != 1 || (!user.Admin && rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)) throw new ErpAccessDeniedException();
        return access;
    }
}
