using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The checks a receipt written on behalf of another document (a linked EFT, a station
/// collection) makes inside that document's transaction: its department and hidden flag, its
/// customer, and its number.
/// </summary>
internal static class SourceReceiptReferences
{
    /// <summary>The department must be the user's and a hidden receipt needs the hidden right.</summary>
    internal static void Demand(SqlConnection connection, SqlTransaction transaction, CustomerAccess access, string? department, bool hidden, bool canHidden)
    {
        if (transaction.Connection != connection) throw new InvalidOperationException("Bağlı fiş aynı transaction içinde yazılmalıdır.");
        if (string.IsNullOrWhiteSpace(department)) throw new ArgumentException("Bölüm seçin.");
        if (!access.Unrestricted && !access.Departments.Contains(department) || hidden && !canHidden) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// The customer card, locked until the transaction ends. It must be of this company and in the
    /// user's scope; optional lets 0 pass (null is returned), active refuses a passive card.
    /// </summary>
    internal static async Task<Dictionary<string, object?>?> Customer(SqlConnection connection, SqlTransaction transaction, string company, CustomerAccess access, int customerId, bool optional, bool active, int timeout, CancellationToken ct)
    {
        if (customerId == 0 && optional) return null;
        var row = (await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", timeout, ct, ("@id", customerId), ("@company", company))).SingleOrDefault();
        string Text(string field) => Convert.ToString(row!.GetValueOrDefault(field)) ?? "";
        if (row is null || !access.Unrestricted && (Text("YetkiKodu") != "" && !access.Codes.Contains(Text("YetkiKodu")) || Text("BolumKodu") != "" && !access.Departments.Contains(Text("BolumKodu")) || access.HiddenTypes.Contains(Convert.ToInt16(row.GetValueOrDefault("Turu") ?? 0))))
            throw new ErpAccessDeniedException();
        if (active && row.GetValueOrDefault("Aktif") is false) throw new CardRuleException("Cari hesap pasif.");
        return row;
    }

    /// <summary>
    /// A given number must be free in the table (within the scope's type when perType); a blank
    /// one takes the next number of the scope's first template and advances it.
    /// </summary>
    internal static async Task<string> Number(SqlConnection connection, SqlTransaction transaction, ErpNumberScope scope, string? number, string table, string key, int timeout, CancellationToken ct, bool perType)
    {
        var value = (number ?? "").Trim();
        if (value.Length == 0)
        {
            var template = (await ErpNumbering.Read(connection, transaction, scope, ct, true)).FirstOrDefault(n => n.Preview != "") ?? throw new CardRuleException("Numara şablonu bulunamadı; fiş numarası girin.");
            await ErpNumbering.Consume(connection, transaction, scope, template.Mode, template.Id, template.Preview, ct);
            value = template.Preview;
        }
        if (value.Length > 50) throw new ArgumentException("Fiş numarası en fazla 50 karakter olabilir.");
        // The table and key come from the callers' constants, never from input.
        var taken = await SqlRowReader.Read(connection, transaction, $"SELECT [{key}] FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no" + (perType ? " AND Turu=@type" : ""),
            timeout, ct, ("@company", scope.Company), ("@no", value), ("@type", scope.Operation));
        if (taken.Count > 0) throw new CardRuleException("Bu numarada kayıtlı fiş var.", 409);
        return value;
    }
}
