using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Prints one dekont voucher (module 38) for the signed-in user; the voucher's department and hidden
/// flag are checked by the print store.
/// </summary>
internal sealed class DekontService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal const string Program = "13-2-5";

    /// <summary>One voucher, type 1, and no other filter.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        if (input.Module != 38 || input.Type != 1 || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all")
            throw new ArgumentException("Dekont baskısında tek fiş seçin; ek filtre kullanılamaz.");
    }

    private async Task<DekontContext> Context(CancellationToken ct)
    {
        var (user, access) = await identities.ReadAccessAsync(menu, Program, ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        return new(new BankContext(menu.SirketNo!, menu.AktifSirket!.Id, user.Id, user.DisplayName, access), user.Admin || flags.GetValueOrDefault("GizliBelgeKullanimi") is true);
    }

    private async Task<(DekontContext Context, ReportDataSnapshot Snapshot)> Read(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        var context = await Context(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return (context, await new DekontPrintStore(c, context, settings.CommandTimeoutSeconds).Read(input.DocumentId, ct));
    }

    /// <summary>The voucher is read so that a missing, foreign or hidden one is refused before access is returned.</summary>
    internal async Task<CustomerAccess> PrintAccess(ReportPrintFilter input, CancellationToken ct) => (await Read(input, ct)).Context.Bank.Access;

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct) => (await Read(input, ct)).Snapshot;
}
