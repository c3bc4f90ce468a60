using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Who works on the budget screens: the company, the user, the customers they may see and whether
/// hidden documents are open to them. Scope names the session and stamps these rights, so a screen
/// opened under other rights is refused.
/// </summary>
internal sealed record BudgetContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access, bool CanHidden)
{
    internal string Scope => $"{UserId}:{Company}:{CompanyId}:" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Access, CanHidden })))[..16];
}
