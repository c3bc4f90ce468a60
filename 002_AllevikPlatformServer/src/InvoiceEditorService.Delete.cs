using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A confirmed delete of the invoice previewed at Version. StockWarningConfirmed lets a delete
/// take stock below zero; ElectronicConfirmed lets an e-invoice or e-archive invoice go.
/// </summary>
internal sealed record InvoiceDeleteInput(string Version, bool Confirmed, bool StockWarningConfirmed = false, bool ElectronicConfirmed = false);

internal sealed partial class InvoiceEditorService
{
    async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, string Version)> DeleteGraph(SqlConnection c, SqlTransaction? t,
        string kind, int id, InvoiceAccess access, CancellationToken ct)
    {
        var header = await InvoiceHeader(c, t, kind, id, access, ct);
        var lines = await Rows(c, t, "SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company ORDER BY ID", ct,
            ("@id", id), ("@type", header["Turu"]), ("@company", menu.SirketNo));
        return (header, lines, AccountingVoucherStore.Version(new { header, lines }));
    }

    /// <summary>The materials whose stock in the line's warehouse would fall below zero without the invoice's incoming lines.</summary>
    async Task<List<string>> DeleteStockWarnings(SqlConnection c, SqlTransaction? t, List<Dictionary<string, object?>> lines, CancellationToken ct)
    {
        var warnings = new List<string>();
        foreach (var group in lines.Where(l => N(l, "GirisCikisKodu") == 1m).GroupBy(l => ((int)N(l, "MalzemeId"), S(l, "AmbarKodu"))))
        {
            var stock = (await Rows(c, t, "SELECT ISNULL(SUM(CASE GirisCikisKodu WHEN 1 THEN AnaMiktari WHEN 2 THEN -AnaMiktari ELSE 0 END),0) Stock FROM dbo.BelgeDetaylari WITH(HOLDLOCK) " +
                "WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarKodu=@warehouse", ct,
                ("@company", menu.SirketNo), ("@material", group.Key.Item1), ("@warehouse", group.Key.Item2))).Single();
            if (N(stock, "Stock") - group.Sum(l => N(l, "AnaMiktari")) < 0m) warnings.Add(group.Key.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return warnings;
    }

    static bool Posted(Dictionary<string, object?> header) => header.GetValueOrDefault("Muhasebelesti") is true || N(header, "MuhasebeFisId") > 0m;

    static bool Electronic(Dictionary<string, object?> header) => header.GetValueOrDefault("Efatura") is true || header.GetValueOrDefault("Earsivfatura") is true;

    /// <summary>What deleting the invoice would do: its version, and what stops or warns (accounting, e-invoice, stock).</summary>
    internal async Task<object> DeletePreview(string kind, int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize(InvoiceProgram(kind), "Cikar", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var (header, lines, version) = await DeleteGraph(c, null, kind, id, access, ct);
        return new
        {
            id, number = S(header, "No"), date = header.GetValueOrDefault("Tarih"), total = N(header, "GenelToplam"), lines = lines.Count, version,
            posted = Posted(header), electronic = Electronic(header), stockWarnings = await DeleteStockWarnings(c, null, lines, ct)
        };
    }

    /// <summary>
    /// Deletes the invoice at the version previewed, in the caller's transaction when given: an
    /// invoice posted to accounting stays; an e-invoice, or one whose delete takes stock below
    /// zero, needs its confirmation. The order lines it billed get their realised quantities back,
    /// and its customer movements (HareketModul 3, Turu of the invoice + 20) go with it.
    /// </summary>
    internal async Task<object> DeleteInvoice(string kind, int id, InvoiceDeleteInput input, CancellationToken ct,
        SqlConnection? connection = null, SqlTransaction? transaction = null)
    {
        if (input is null || !input.Confirmed) throw new ArgumentException("Fatura silme onayı gerekir.");
        DemandLive();
        var access = await Authorize(InvoiceProgram(kind), "Cikar", ct);
        return await InTransaction(connection, transaction, ct, async (c, t) =>
        {
            var (header, lines, version) = await DeleteGraph(c, t, kind, id, access, ct);
            if (version != input.Version) throw new CardRuleException("Fatura değişti. Yeniden açın.", 409);
            if (Posted(header)) throw new CardRuleException("Muhasebeleşmiş fatura silinemez; önce muhasebe fişini kaldırın.", 409);
            if (Electronic(header) && !input.ElectronicConfirmed) throw new CardRuleException("e-Fatura/e-Arşiv faturasının silinmesi ayrıca onaylanmalıdır.", 409);
            if (!input.StockWarningConfirmed && await DeleteStockWarnings(c, t, lines, ct) is { Count: > 0 } warnings)
                throw new CardRuleException("Fatura silinince stok eksiye düşüyor. Uyarıyı onaylayarak yeniden deneyin.", 409, warnings);
            var type = (int)N(header, "Turu");
            foreach (var line in lines.Where(l => N(l, "SiparisId") > 0m))
                await Rows(c, t, "UPDATE dbo.SiparisDetaylari SET GerceklesenMiktar=ISNULL(GerceklesenMiktar,0)-@quantity,GerceklesenAnaMiktar=ISNULL(GerceklesenAnaMiktar,0)-@main " +
                    "WHERE ID=@line AND SirketKodu=@company; SELECT @line Id", ct,
                    ("@quantity", N(line, "Miktar")), ("@main", N(line, "AnaMiktari")), ("@line", (int)N(line, "SiparisId")), ("@company", menu.SirketNo));
            await Rows(c, t, "DELETE FROM dbo.CariHareketleri WHERE HareketBelgeId=@id AND HareketModul=3 AND Turu=@movement AND SirketKodu=@company; " +
                "DELETE FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company; " +
                "DELETE FROM dbo.Belgeler WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company; SELECT @id Id", ct,
                ("@id", id), ("@type", type), ("@movement", type + 20), ("@company", menu.SirketNo));
            await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, menu.SirketNo!, access.User.Id, access.User.UserName, 3, 1, id,
                "Fatura silindi · " + S(header, "No"), false, ct, true);
            return new { id, deleted = true };
        });
    }
}
