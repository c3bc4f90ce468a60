/*
 * Provides a CROSS APPLY that exposes one document header as b for an outer row bd.
 */
namespace Allevik.Platform.Server.Nostalgic;

internal static class NostaljikBelgeBaslikSql
{
    /// <summary>
    /// When bd.Turu, with NULL read as 0, is at most 10, the header comes from Belgeler; otherwise
    /// it comes from MalzemeFisleri. For example, Turu 12 returns MalzemeFisleri.Id under the
    /// column name BelgeId.
    /// </summary>
    public const string CrossApply = @"CROSS APPLY (
    SELECT
        bel.BelgeId,
        bel.Tarih,
        bel.No,
        bel.CariId,
        bel.PlasiyerId,
        bel.Durumu,
        bel.Aciklama
    FROM Belgeler bel
    WHERE ISNULL(bd.Turu, 0) <= 10
      AND bel.BelgeId = bd.BelgeId
    UNION ALL
    SELECT
        mf.Id,
        mf.Tarih,
        mf.No,
        mf.CariId,
        mf.PlasiyerId,
        mf.Durumu,
        mf.Aciklama
    FROM MalzemeFisleri mf
    WHERE ISNULL(bd.Turu, 0) > 10
      AND mf.Id = bd.BelgeId
) b";
}
