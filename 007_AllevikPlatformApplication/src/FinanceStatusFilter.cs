namespace Allevik.Platform.Application;

/// <summary>
/// The finance status report's filter relayed in a print filter.
/// </summary>
public sealed record FinanceStatusFilter;
