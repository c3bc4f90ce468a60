using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The accounting transfer listing: the documents of a transfer mode (invoices from dbo.Belgeler,
/// receipts from dbo.DekontFisleri) with their accounting state, within the user's departments.
/// Hidden documents are listed only for hidden choice 2.
/// </summary>
internal sealed class AccountingTransferStore(SqlConnection connection, SqlTransaction transaction, AccountingVoucherContext context, int timeout)
{
    private static readonly Dictionary<string, string> Sources = new()
    {
        ["invoices"] = "SELECT b.BelgeId Id,b.Tarih,b.No,b.Turu,b.Aciklama,b.GenelToplam Tutar,ISNULL(b.Muhasebelesti,0) Muhasebelesti,ISNULL(b.MuhasebeFisId,0) MuhasebeFisId,b.BolumKodu FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND ISNULL(b.Durumu,0)=0 AND (@hidden=2 OR ISNULL(b.GizliBelge,0)=0) ORDER BY b.Tarih,b.BelgeId",
        ["receipts"] = "SELECT f.Id,f.Tarih,f.No,f.Turu,f.Aciklama,f.Tutar,ISNULL(f.Muhasebelesti,0) Muhasebelesti,ISNULL(f.MuhasebeFisId,0) MuhasebeFisId,f.BolumKodu FROM dbo.DekontFisleri f WHERE f.SirketKodu=@company AND ISNULL(f.Durumu,0)=0 AND (@hidden=2 OR ISNULL(f.GizliBelge,0)=0) ORDER BY f.Tarih,f.Id"
    };

    internal async Task<DataTable> Report(AccountingTransferFilter filter, CancellationToken ct)
    {
        var sql = Sources.GetValueOrDefault(filter.Mode) ?? throw new ArgumentException("Muhasebe aktarım türü geçersiz.");
        await using var q = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", context.Company);
        q.Parameters.AddWithValue("@hidden", filter.Hidden);
        var table = new DataTable("Table1");
        await using (var reader = await q.ExecuteReaderAsync(ct)) table.Load(reader);
        // Rows of departments outside the user's scope are left out of the listing.
        foreach (var row in table.Rows.Cast<DataRow>().Where(r => !context.Department(r["BolumKodu"] is DBNull ? null : r["BolumKodu"])).ToArray()) table.Rows.Remove(row);
        table.AcceptChanges();
        return table;
    }

    /// <summary>The listing as the client sees it (rows of column values, in order), which its version is taken over.</summary>
    internal static List<Dictionary<string, object?>> Wire(DataTable table) =>
        table.Rows.Cast<DataRow>().Select(r => table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c])).ToList();
}

/// <summary>The accounting vouchers produced from a selection of invoices.</summary>
internal sealed record InvoiceAccountingPrintSelection(int[] VoucherIds);
