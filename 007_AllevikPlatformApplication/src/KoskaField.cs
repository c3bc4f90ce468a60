/*
 * A named, typed field with a nullability flag, where any type other than "string" counts as
 * required.
 */
using System.Text.Json;

namespace Allevik.Platform.Application;

public sealed record KoskaField(string Name, string Type, bool Nullable)
{
    public bool Required => Type != "string";
}
