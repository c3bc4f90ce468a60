/*
 * Holds a reminder feed: row dictionaries and a summary array.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed record ReminderFeed(Dictionary<string, object?>[] rows, object?[] summary);
