namespace Allevik.Platform.Application;

/// <summary>
/// The customer open-accounts report's filter relayed in a print filter: the report mode.
/// </summary>
public sealed record CustomerOpenAccountsFilter(int Mode);
