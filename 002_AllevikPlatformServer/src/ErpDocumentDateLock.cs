using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Refuses a document whose date lies in a period locked for its module (ModulKitleme); module -1
/// locks every module.
/// </summary>
internal static class ErpDocumentDateLock
{
    internal static async Task Demand(SqlConnection db, SqlTransaction? tx, string company, int module, DateTime date, string label,
        int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(db, tx, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,@module) AND Baslangic<=@date AND Bitis>=@date",
            timeout, ct, ("@company", company), ("@module", module), ("@date", date));
        if (rows.Count > 0) throw new CardRuleException(label + " tarihi kilitli dönemdedir: " + date.ToString("dd.MM.yyyy"), 409);
    }
}
