/*
 * Immutable records describe a Maya list request, which may carry a connection draft holding
 * credentials.
 */
namespace Allevik.Platform.Server;
using System;
using System.Net.Http;
using System.Security.Claims;

internal sealed record MayaConnectionDraft(string Version, string Address, string? ApiKey = null, bool ClearKey = false, string? HttpUser = null, string? HttpPassword = null, bool ClearPassword = false)
{
    /// <summary>
    /// Replaces the synthesized record ToString, which would otherwise print ApiKey and
    /// HttpPassword.
    /// </summary>
    public override string ToString() => "Maya bağlantı taslağı";
}
internal sealed record MayaList(int Mode, DateTime Day, bool Renew, MayaOptions Options, MayaConnectionDraft? Connection = null);
