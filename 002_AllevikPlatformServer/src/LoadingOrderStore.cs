using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads loading orders of the context's company, inside the caller's transaction when one is
/// given. A loading order of another company, or of a department the user may not see, reads as
/// access denied. Graph reads the header (dbo.YuklemeEmirleri) and the documents put on it
/// (dbo.YuklemeemirBelgeleri), which is what an order conversion checks; its line, slip and
/// warehouse lists stay empty.
/// </summary>
internal sealed class LoadingOrderStore(SqlConnection connection, BankContext context, int timeout)
{
    SqlTransaction? transaction;

    internal LoadingOrderStore UseTransaction(SqlTransaction value)
    {
        transaction = value;
        return this;
    }

    internal static int I(Dictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) : 0;

    internal async Task<LoadingOrderGraph> Graph(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Yükleme emri seçin.");
        var header = (await SqlRowReader.Read(connection, transaction,
            "SELECT * FROM dbo.YuklemeEmirleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", timeout, ct,
            ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var department = Convert.ToString(header.GetValueOrDefault("BolumKodu")) ?? "";
        if (!context.Access.Unrestricted && department != "" && !context.Access.Departments.Contains(department))
            throw new ErpAccessDeniedException();
        var documents = await SqlRowReader.Read(connection, transaction,
            "SELECT * FROM dbo.YuklemeemirBelgeleri WITH(HOLDLOCK) WHERE YuklemeemirId=@id AND SirketKodu=@company ORDER BY Id", timeout, ct,
            ("@id", id), ("@company", context.Company));
        return new(header, documents, [], [], []);
    }
}
