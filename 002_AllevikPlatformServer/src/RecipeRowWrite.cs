using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// One row of a recipe screen: Id 0 is a new row; CopyLineId names the stored line a new row was
/// copied from. Values stay raw until the field list reads them.
/// </summary>
internal sealed record RecipeRowWrite(int Id, Dictionary<string, JsonElement> Values, int CopyLineId = 0);
