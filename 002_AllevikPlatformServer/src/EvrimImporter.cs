/*
 * Immutable records carry import or pool requests with scope, version and confirmation flag, plus
 * the calling user's company and identity.
 */
using Allevik;

namespace Allevik.Platform.Server;

internal sealed record EvrimImportCommand(string Text, string Scope = "", string Version = "", bool Confirmed = false);

internal sealed record EvrimPoolCommand(string Scope, string Version, int[] Ids, bool Confirmed = false);

internal sealed record EvrimImportContext(string Company, int CompanyId, int UserId, string UserName, bool Admin)
{
    /// <summary>
    /// Joins user id, company id and company name with a fixed suffix, e.g. 7, 3, "Co" gives
    /// "7:3:Co:98-014-01".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}:{Company}:98-014-01";
}
