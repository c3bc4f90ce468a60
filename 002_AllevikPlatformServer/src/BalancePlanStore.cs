using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The company's stored balance plan lines (dbo.MuhasebeBilancoKayitlari): code, name, group and
/// sub group, the active/passive side and the current and previous period amounts with their
/// date captions, in plan order.
/// </summary>
internal sealed class BalancePlanStore(SqlConnection connection, BankContext context, int timeout)
{
    private const string Columns = "Id,SirketKodu,Kod,Adi,Grup,AltGrup,Aktif,NameEnglish,MevcutDonem,OncekiDonem,MevcutDonemTarihleri,OncekiDonemTarihleri,Sira";

    /// <summary>
    /// Inside a transaction the rows stay locked until commit.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, CancellationToken ct) => SqlRowReader.Read(connection, tx,
        $"SELECT {Columns} FROM dbo.MuhasebeBilancoKayitlari {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company ORDER BY Sira,Kod,Id",
        timeout, ct, ("@company", context.Company));
}
