/*
 * A date range plus optional salesperson; only the untransferred status flag defaults on.
 */
namespace Allevik.Platform.Server;

internal sealed record MobileCollectionFilter(DateTime From, DateTime To, string? Salesperson = null, bool Untransferred = true, bool Transferred = false, bool Cancelled = false);
