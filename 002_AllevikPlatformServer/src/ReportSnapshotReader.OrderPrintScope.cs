/*
 * Fingerprints an order's print scope by reading its print record in a repeatable-read
 * transaction, then hashing company, active user, header, lines and pending-only flag.
 */
using System.Text.Json;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    async Task<string> OrderPrintScope(ReportPrintFilter input, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Repeatable read keeps rows that PrintRecord reads from changing until the transaction
        // ends.
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var g = await (orders ?? throw new InvalidOperationException("Sipariş servisi bulunamadı."))
            .PrintRecord(c, t, OrderKind(input), input.DocumentId, ct, true);
        // Equal inputs yield the same 64-character uppercase hex SHA-256 string.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { menu.SirketNo, UserId = menu.AktifKullanici.Id, g.Header, g.Lines, input.PendingOnly })));
    }
}
