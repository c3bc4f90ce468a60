/*
 * Tags SQL failures raised during update work with where they happened: Run times an async action
 * and, if it throws a SqlException, stores the scope, operation, optional company id and elapsed
 * milliseconds in the exception's Data under a fixed key, then rethrows. Context reads that record
 * back, and Describe turns it into a message suffix. Other exception types pass through untagged.
 */
namespace Allevik.Platform.Server;

internal sealed record AutomaticUpdateManualStart(string Scope, string Version);

internal sealed record UpdateSqlContext(UpdateSqlScope Scope, UpdateSqlOperation Operation, int? CompanyId, long ElapsedMilliseconds);

internal static class AutomaticUpdateSqlDiagnostics
{
    private const string Key = "Allevik.WebApp.Update.SqlContext";

    internal static UpdateSqlContext? Context(Exception error)
    {
        return error.Data[Key] as UpdateSqlContext;
    }

    internal static async Task<T> Run<T>(
        UpdateSqlScope scope,
        UpdateSqlOperation operation,
        int? company,
        Func<Task<T>> action)
    {
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            return await action();
        }
        catch (Microsoft.Data.SqlClient.SqlException error)
        {
            // The first tag wins, so when Run calls are nested the innermost operation's context
            // is kept as the exception bubbles outward.
            if (Context(error) is null)
                error.Data[Key] = new UpdateSqlContext(scope, operation, company, elapsed.ElapsedMilliseconds);
            throw;
        }
    }

    internal static Task Open(
        Microsoft.Data.SqlClient.SqlConnection connection,
        UpdateSqlScope scope,
        int? company,
        CancellationToken ct) =>
        Run(scope, UpdateSqlOperation.ConnectionOpen, company, async () =>
        {
            await connection.OpenAsync(ct);
            // The dummy result only lets Open reuse the generic Run.
            return true;
        });

    internal static string Describe(Exception error)
    {
        // Untagged errors give an empty suffix, so callers can append it unconditionally.
        if (Context(error) is not { } context) return "";
        var operation = context.Operation switch
        {
            UpdateSqlOperation.ConnectionOpen => "Bağlantı açma",
            UpdateSqlOperation.UpdateLease => "Güncelleyici kilidi",
            UpdateSqlOperation.CompanyList => "Şirket listesi",
            UpdateSqlOperation.CompanyResolve => "Şirket bağlantı tanımı",
            UpdateSqlOperation.CalendarRead => "Çalışma takvimi okuma",
            _ => "Sorgu çalıştırma",
        };
        return $" · Kapsam: {(context.Scope == UpdateSqlScope.SystemDb ? "SistemDB" : "ŞirketDB")}" +
               (context.CompanyId is { } id ? $" · Şirket ID: {id}" : "") +
               $" · İşlem: {operation}";
    }
}
