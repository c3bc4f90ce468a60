using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The material movement admin screens (program 1-2-1): which editor and document a movement line
/// belongs to, and the return-type conversion of its document (an empty body previews, the preview's
/// scope and version confirm). The user reads the program in the session's company; a conversion
/// first reads the movement for change and needs the edit right of its document's program.
/// </summary>
internal sealed class MaterialMovementService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    const string Program = "1-2-1";

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/material-movements/{id:int}/document", (int id, int? material, MaterialMovementService s, CancellationToken ct) =>
            MaterialOptionSetEndpoints.Result(() => s.Document(id, material ?? 0, ct)));
        foreach (var action in new[] { "convert-purchase", "convert-sales" })
            app.MapPost("/api/material-movements/{id:int}/" + action, (int id, int? material, MaterialVoucherCommand? input, MaterialMovementService s, CancellationToken ct) =>
                MaterialOptionSetEndpoints.Result(() => s.Convert(id, material ?? 0, action, input, ct)));
    }

    /// <summary>
    /// The context, the company's movement flags and the user's price block, then the company
    /// connection; the stores open their own transactions on it.
    /// </summary>
    async Task<object> Use(int id, int material, Func<ErpIdentity, MaterialMovementAdminContext, SqlConnection, Func<bool, Task<MaterialMovementDocument>>, Task<object>> action, CancellationToken ct)
    {
        var (user, access) = await identities.ReadAccessAsync(menu, Program, ct);
        var scope = MaterialCardRules.Fingerprint(new Dictionary<string, string> { ["user"] = user.Id.ToString(), ["company"] = menu.AktifSirket.Id.ToString(), ["code"] = menu.SirketNo });
        var context = new MaterialMovementAdminContext(menu.SirketNo, user.Id, user.DisplayName, access, scope);
        Dictionary<string, object?> flags;
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            flags = (await SqlRowReader.Read(system, null, "SELECT IptalHareketlerGorunmesin,SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun,(SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user) Kapali FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
                settings.CommandTimeoutSeconds, ct, ("@user", user.Id), ("@id", menu.AktifSirket.Id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        }
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var hidePrices = !user.Admin && flags["Kapali"] is true;
        var store = new MaterialMovementDocumentStore(connection, context, settings.CommandTimeoutSeconds, hidePrices, flags["IptalHareketlerGorunmesin"] is true);
        return await action(user, context, connection, inspect => store.Read(id, material, flags["SatisIadeIslemleriAlimIcındeGorunsun"] is true, flags["AlimIadeIslemleriSatisIcındeGorunsun"] is true, ct, inspect));
    }

    internal Task<object> Document(int id, int material, CancellationToken ct) =>
        Use(id, material, async (_, _, _, read) => await read(true), ct);

    internal Task<object> Convert(int id, int material, string action, MaterialVoucherCommand? input, CancellationToken ct) => Use(id, material, async (user, context, connection, read) =>
    {
        var document = await read(false);
        MaterialMovementDocuments.Conversion(document.Type, action);
        if (!await identities.CustomerPermission(user, "Duzenle", ct, MaterialMovementDocuments.Program(document.Type, document.Kind))) throw new ErpAccessDeniedException();
        return await new MaterialMovementConversionStore(connection, context, settings.CommandTimeoutSeconds).Convert(id, material, action, input, ct, document.Type);
    }, ct);
}
