namespace Allevik.Platform.Server;

/// <summary>
/// The signed-in user's flags the stock status reports depend on, read from the system database.
/// </summary>
internal sealed class StockStatusStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>The user's row must exist exactly once.</summary>
    internal async Task<(bool PricesClosed, bool HiddenUsage)> UserFlags(CancellationToken ct)
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id))).Single();
        return (row.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true, row.GetValueOrDefault("GizliBelgeKullanimi") is true);
    }
}
