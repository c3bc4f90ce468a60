using Microsoft.Data.SqlClient;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// Cari kaydıyla aynı SQL işleminde, kayıttan önce ve sonra çalışan kancalar.
/// </summary>
internal sealed record CustomerCardSaveHooks(
    Func<SqlConnection, SqlTransaction, CancellationToken, Task>? Before,
    Func<SqlConnection, SqlTransaction, CardSaveResult, CancellationToken, Task>? After);
