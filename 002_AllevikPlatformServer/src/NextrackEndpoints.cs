/*
 * Records describe a Nextrack list request over a date range, which may carry a connection draft
 * with an API key.
 */
namespace Allevik.Platform.Server;
using System;
using System.Net.Http;
using System.Security.Claims;

internal sealed record NextrackConnectionDraft(string Version, string Address, string? ApiKey = null, bool ClearKey = false)
{
    /// <summary>
    /// Replaces the synthesized ToString so ApiKey is not printed.
    /// </summary>
    public override string ToString() => "Nextrack bağlantı taslağı";
}
internal sealed record NextrackList(bool Collection, DateTime Start, DateTime End, NextrackOptions Options, NextrackConnectionDraft? Connection = null);
