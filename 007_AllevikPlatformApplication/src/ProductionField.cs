/*
 * Holds a field name, a display title and a type string defaulting to "text".
 */
namespace Allevik.Platform.Application;

public sealed record ProductionField(string Field, string Title, string Type = "text");
