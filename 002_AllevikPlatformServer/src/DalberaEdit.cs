/*
 * Immutable record pairing a Ticket string with a set of named raw JSON values to change.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Allevik.Platform.Server
{
    internal sealed record DalberaEdit(string Ticket, Dictionary<string, JsonElement> Changes);
}
