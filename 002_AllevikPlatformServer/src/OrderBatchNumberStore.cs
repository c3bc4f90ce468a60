using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The numbers a batch conversion has already used with its prefix: invoices (dbo.Belgeler) or
/// dispatches (dbo.MalzemeFisleri) of the company, locked until the caller's transaction ends so
/// a parallel batch cannot take the same number.
/// </summary>
internal static class OrderBatchNumberStore
{
    internal static async Task<OrderBatchNumbering> Read(SqlConnection connection, SqlTransaction transaction, string? company, string target,
        OrderBatchNumberingOptions options, int timeout, CancellationToken ct, long? next = null)
    {
        var table = target switch
        {
            "invoice" => "Belgeler",
            "dispatch" => "MalzemeFisleri",
            _ => throw new ArgumentException("Toplu işlem hedefi geçersiz.")
        };
        var validated = new OrderBatchNumbering(options, Array.Empty<string>());
        var rows = await SqlRowReader.Read(connection, transaction,
            $"SELECT [No] FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND LEFT([No],LEN(@prefix))=@prefix AND LEN([No])=@length",
            timeout, ct, ("@company", company), ("@prefix", options.Prefix), ("@length", options.Prefix.Length + options.Digits));
        return new OrderBatchNumbering(options, rows.Select(row => Convert.ToString(row["No"]) ?? ""), next);
    }
}
