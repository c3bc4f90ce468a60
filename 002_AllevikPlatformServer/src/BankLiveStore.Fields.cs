namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// The company connection, the signed-in user's bank context and the command timeout in seconds.
    /// </summary>
    readonly Microsoft.Data.SqlClient.SqlConnection connection;
    readonly BankContext context;
    readonly int timeout;
}
