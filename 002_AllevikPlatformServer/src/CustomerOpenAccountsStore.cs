using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class CustomerOpenAccountsStore
{
    /// <summary>
    /// The card scope condition over CAR; the customer map builds it.
    /// </summary>
    internal static string CardScope(SqlCommand q, CustomerAccess access) => CustomerMapStore.CardScope(q, access);
}
