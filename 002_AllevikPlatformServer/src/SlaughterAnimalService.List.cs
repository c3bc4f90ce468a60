/*
 * Lists the slaughter animals the user may see on one company connection, returning the rows with
 * the access context's scope.
 */
namespace Allevik.Platform.Server;

internal sealed partial class SlaughterAnimalService
{
 internal async Task<object>List(CancellationToken ct){var context=await Access(null,ct);using var conn=_menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);return new{rows=await new SlaughterAnimalStore(conn,context,_settings.CommandTimeoutSeconds).List(ct),context.Scope};}
}
