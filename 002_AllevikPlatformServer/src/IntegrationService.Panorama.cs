using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    // Guess: the checkout names no program for Panorama; 98-014-15 follows the last code of the
    // integration menu 98-014.
    private const string PanoramaProgram = "98-014-15";
    private System.Threading.Tasks.Task<IntegrationExportContext> PanoramaAccess(string permission, System.Threading.CancellationToken ct)
        => FinancialExportAccess(PanoramaProgram, ct, permission);
    private PanoramaStore Panorama(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext c) => new(db, c.Bank, databaseSettings.CommandTimeoutSeconds);

    /// <summary>
    /// Only the catalogue's outgoing modes (11, 12, 13, 17) are read by PanoramaStore and built by
    /// PanoramaTransferRules; any other is refused before the rights lookup.
    /// </summary>
    private static PanoramaQuery PanoramaOutgoing(PanoramaQuery q)
        => PanoramaModeCatalog.All.ElementAtOrDefault(q.Mode) is { Direction: "outgoing" } ? q : throw new System.ArgumentException("Panorama aktarım modu geçersiz.");

    /// <summary>
    /// The source definitions without their passwords.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> PanoramaParameters(System.Threading.CancellationToken ct)
    {
        var context = await PanoramaAccess("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return (await Panorama(db, context).Parameters(ct)).Select(p => { p.Remove("Sifre"); return p; }).ToList();
    }

    internal async System.Threading.Tasks.Task<object> PanoramaList(int source, PanoramaQuery query, System.Threading.CancellationToken ct)
    {
        PanoramaOutgoing(query);
        var context = await PanoramaAccess("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Panorama(db, context);
        return await store.Read(query, await store.Parameter(source, ct), null, ct);
    }

    internal async System.Threading.Tasks.Task<object> PanoramaTransfer(int source, int id, PanoramaQuery query, System.Threading.CancellationToken ct)
    {
        PanoramaOutgoing(query);
        var context = await PanoramaAccess("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Panorama(db, context);
        var marker = $"Panorama {query.Mode}:{id}";
        await PanoramaSteps(() => store.Lock(query.Mode, id, ct), () => store.Unresolved(marker, ct),
            status => store.Audit(id, "Web App · " + marker + " " + status, System.Threading.CancellationToken.None),
            async () =>
            {
                var p = await store.Parameter(source, ct);
                var row = (await store.Read(query, p, null, ct, id)).SingleOrDefault() ?? throw new CardRuleException("Aktarılacak kayıt bulunamadı.", 404);
                await store.GuardDate(System.Convert.ToDateTime(row["Tarih"]), query.Mode, null, ct);
                using PanoramaSoapSession session = new();
                PanoramaSmartConnect.Parse(await session.Post(p, "SaveEntitySetWithLogin", store.Build(query, p, row), ct), reply: "SaveEntitySetWithLoginResult");
            },
            () => store.Mark(query.Mode, id, null, ct), () => store.Unlock(query.Mode, id, System.Threading.CancellationToken.None));
        return new { id, message = "Panorama aktarımı tamamlandı." };
    }

    /// <summary>
    /// One record's transfer in the order of the store's steps: the record lock; a refusal while
    /// the last attempt has only its START; START; read, build and send; the mark; SUCCESS. A
    /// failed send leaves the record unmarked and logs REJECTED when refused (Panorama's fault
    /// reply or a rule) or RETRY otherwise. The lock is always released.
    /// </summary>
    internal static async System.Threading.Tasks.Task PanoramaSteps(System.Func<System.Threading.Tasks.Task> take, System.Func<System.Threading.Tasks.Task<bool>> unresolved,
        System.Func<string, System.Threading.Tasks.Task> audit, System.Func<System.Threading.Tasks.Task> send, System.Func<System.Threading.Tasks.Task> mark, System.Func<System.Threading.Tasks.Task> release)
    {
        await take();
        try
        {
            // The outcome of such an attempt is unknown, so it is not sent again.
            if (await unresolved()) throw new CardRuleException("Kaydın önceki Panorama aktarımının sonucu belirsiz; yeniden gönderilmedi.", 409);
            await audit("START");
            try { await send(); }
            catch (System.Exception e)
            {
                await audit(e is CardRuleException ? "REJECTED" : "RETRY");
                throw;
            }
            await mark();
            await audit("SUCCESS");
        }
        finally { await release(); }
    }
}
