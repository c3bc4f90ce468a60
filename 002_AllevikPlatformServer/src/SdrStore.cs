/*
 * Holds the shared connection, access context, command timeout and data protector that the partial
 * SdrStore class uses for credentials, locking, export reads and audit logging. Rows is the common
 * query path: it substitutes the access scope into the SQL and binds the parameters.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class SdrStore(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext authority, int timeout, Microsoft.AspNetCore.DataProtection.IDataProtector versions)
{
    private IntegrationImportContext Actor => authority.Actor;

    internal static string S(IReadOnlyDictionary<string, object?> row, string key) => IntegrationRecordValues.S(row, key);

    private static int I(IReadOnlyDictionary<string, object?> row, string key) => (int)IntegrationRecordValues.N(row, key);

    private async Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction tx, CancellationToken ct, bool scope = false, string alias = "r", params (string, object?)[] args)
    {
        using var command = new SqlCommand { Connection = db, Transaction = tx, CommandTimeout = timeout };
        // MaterialService.Scope receives the command before the caller's parameters are bound, and
        // its returned text replaces the "{scope}" token.
        command.CommandText = scope ? sql.Replace("{scope}", MaterialService.Scope(command, Actor.Access, alias)) : sql;
        // A null value is bound as DBNull.Value.
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await MaterialService.Read(command, ct);
    }

    // store non-sensitive lifecycle audits durably for every outcome
    internal async Task Audit(string attempt, string outcome, CancellationToken ct)
    {
        // The audit entry uses its own transaction on the connection and commits immediately, with
        // record Id 0 and the attempt text stored in the details.
        using var tx = db.BeginTransaction();
        await ErpBusinessLog.Write(db, tx, timeout, Actor.Company, Actor.UserId, Actor.LoginName, 98, 14, 0, "Açılım SDR " + outcome, false, ct, false, details: "SDR:" + attempt);
        await tx.CommitAsync(ct);
    }
}
