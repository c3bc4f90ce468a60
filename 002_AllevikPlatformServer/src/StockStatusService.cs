namespace Allevik.Platform.Server;

/// <summary>
/// The rights of the stock status reports (the classic material menu reports).
/// </summary>
internal sealed class StockStatusService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, StockStatusStore store)
{
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The customer access under the program, whether amounts are hidden (never for admins), whether
    /// hidden documents may be shown (always for admins) and the company's actual-document setting.
    /// </summary>
    internal async Task<(CustomerAccess Access, bool HidePrices, bool Hidden, bool Actual)> Access(CancellationToken ct, string program)
    {
        if (Demo) throw new ErpAccessDeniedException();
        var (user, access) = await identities.ReadAccessAsync(menu, program, ct);
        var (pricesClosed, hiddenUsage) = await store.UserFlags(ct);
        return (access, !user.Admin && pricesClosed, user.Admin || hiddenUsage, await menu.FiiliGercekBelgeYapisiAsync(ct));
    }
}
