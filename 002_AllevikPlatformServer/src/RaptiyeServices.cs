/*
 * Holds Koska connection data and call results. ToString returns a fixed label, so the password
 * never appears.
 */
namespace Allevik.Platform.Server;

internal sealed record KoskaConnection(string Address, string UserName, string Password, string CustomerNo, string CompanyTitle)
{
    public override string ToString() => "Koska bağlantısı";
}

internal sealed record KoskaResult(bool Success, string Message, int AssetId);
