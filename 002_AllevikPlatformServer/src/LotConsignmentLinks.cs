using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// A consignment shipment line (EmanetSevkId pointing at its source line) shares the lot movement
/// of its source line. The movement stays owned by the source line; the shipment lines are its
/// aliases.
/// </summary>
internal sealed class LotConsignmentLinks(SqlConnection connection, SqlTransaction? transaction, string company, int timeout)
{
    static int I(Dictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);

    /// <summary>
    /// The source line that owns the movement when the given line is one of its consignment
    /// shipments; 0 when the line owns the movement itself.
    /// </summary>
    internal async Task<int> Owner(Dictionary<string, object?> line, Dictionary<string, object?> movement, CancellationToken ct)
    {
        var source = I(line, "EmanetSevkId");
        var owner = I(movement, "BelgeDetayId");
        if (source == 0 || owner == I(line, "ID")) return 0;
        if (owner != source) throw new Allevik.Platform.Application.CardRuleException("Emanet sevk kaleminin lot hareketi kaynak kalemle uyuşmuyor. Kalem: " + I(line, "ID"), 409);
        var rows = await SqlRowReader.Read(connection, transaction, "SELECT ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND LotHareketId=@move", timeout, ct, ("@id", source), ("@company", company), ("@move", I(movement, "ID")));
        if (rows.Count != 1) throw new Allevik.Platform.Application.CardRuleException("Emanet kaynak kalemi bulunamadı. Kalem: " + I(line, "ID"), 409);
        return source;
    }

    /// <summary>
    /// Whether consignment shipment lines of this line still use its lot movement.
    /// </summary>
    internal async Task<bool> HasAliases(Dictionary<string, object?> line, Dictionary<string, object?> movement, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, transaction, "SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND EmanetSevkId=@line AND LotHareketId=@move AND ID<>@line", timeout, ct, ("@company", company), ("@line", I(line, "ID")), ("@move", I(movement, "ID")));
        return rows.Count > 0;
    }
}
