/*
 * Pairs an id with raw JSON values keyed by name.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Application
{
    public sealed record ServiceInterestChange(int Id, Dictionary<string, System.Text.Json.JsonElement> Values);
}
