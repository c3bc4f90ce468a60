/*
 * Decides whether the active user may read hidden documents: admins may always, and other users
 * may only when their user row in the system database has GizliBelgeKullanimi set to true.
 */
namespace Allevik.Platform.Server;

internal static class SalesReportSql
{
    /// <summary>
    /// Admins and users with GizliBelgeKullanimi may read hidden documents.
    /// </summary>
    internal static async Task<bool> AllowHidden(FormMenu menu, int timeout, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici.Admin) return true;
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", timeout, ct, ("@id", menu.AktifKullanici.Id));
        // A missing user row or any value other than boolean true gives false.
        return rows.Count == 1 && rows[0].GetValueOrDefault("GizliBelgeKullanimi") is true;
    }
}
