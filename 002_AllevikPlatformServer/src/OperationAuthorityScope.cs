using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Refuses an operation whose authority (user, company, access lists) changed between the moment
/// it was prepared and the moment it is carried out. Values are compared by content, so a list
/// read again with the same entries still matches.
/// </summary>
internal static class OperationAuthorityScope
{
    internal static void Demand<T>(T expected, T current)
    {
        if (JsonSerializer.Serialize(expected) != JsonSerializer.Serialize(current))
            throw new Allevik.Platform.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }
}
