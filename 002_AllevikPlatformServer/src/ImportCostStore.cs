/*
 * Reads import files and spreads their expenses over the goods lines of the documents linked to
 * them. Read loads the header and the lines of linked documents whose Durumu is null or 0. It
 * splits those lines by GirisCikisKodu into goods (1) and expense (0), and fingerprints header and
 * lines with SHA-256. Preview hands that fingerprint to the client, and Apply re-reads inside a
 * serializable transaction and refuses a mismatch with 409. Apply then writes each goods line's
 * share and per-unit price, adds a log row and commits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Import files (DisTicaretIthalatFisleri) and the documents linked to them through
/// Belgeler.IthalatId: lines that enter stock are the goods, lines that move no stock are the
/// expenses. Applying writes each goods line's share into YansiyanDisTicaretMasraflari(Fiyat).
/// </summary>
internal sealed class ImportCostStore(SqlConnection connection, string company, int timeout)
{
    const string Lines = """
SELECT d.ID,d.BelgeId,d.MalzemeId,d.GirisCikisKodu,d.AnaMiktari,d.Net,d.YansiyanDisTicaretMasraflari,b.No BelgeNo,b.Tarih,m.Kodu,m.Adi
FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND b.IthalatId=@id AND ISNULL(b.Durumu,0)=0 ORDER BY d.ID
""";

    /// <summary>
    /// A missing column or null reads as 0.
    /// </summary>
    static decimal N(Dictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0m);

    /// <summary>
    /// The date range is half-open, from inclusive and until exclusive, and the Documents count
    /// includes linked documents of every Durumu.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> List(DateTime from, DateTime until, CancellationToken ct) =>
        SqlRowReader.Read(connection, null, """
SELECT i.Id,i.No,i.Tarih,i.Aciklama,
(SELECT COUNT(*) FROM dbo.Belgeler b WHERE b.SirketKodu=i.SirketKodu AND b.IthalatId=i.Id) Documents
FROM dbo.DisTicaretIthalatFisleri i WHERE i.SirketKodu=@company AND i.Tarih>=@from AND i.Tarih<@until ORDER BY i.Tarih DESC,i.Id DESC
""", timeout, ct, ("@company", company), ("@from", from), ("@until", until));

    internal async Task<object> Preview(int id, CancellationToken ct)
    {
        var (header, goods, expense, version) = await Read(null, id, ct);
        return new { header, goods, expense, version };
    }

    internal async Task<object> Apply(int id, ImportCostCommand input, int userId, string userName, CancellationToken ct)
    {
        if (input.Basis is not ("amount" or "quantity")) throw new ArgumentException("Dağıtım esası geçersiz.");
        // Disposing the transaction without a commit rolls back the line and log writes.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (_, goods, expense, version) = await Read(tx, id, ct);
        // The fingerprint covers YansiyanDisTicaretMasraflari, so a completed apply changes it,
        // and a second apply with the old preview's version is refused.
        if (version != input.Version) throw new CardRuleException("İthalat dosyası değişti. Önizlemeyi yenileyin.", 409);
        // The weights are each goods line's Net or AnaMiktari depending on Basis, and the returned
        // shares follow the order of goods.
        var shares = ImportCostRules.Distribute(expense, goods.Select(g => N(g, input.Basis == "amount" ? "Net" : "AnaMiktari")).ToArray());
        for (var i = 0; i < goods.Count; i++)
        {
            var quantity = N(goods[i], "AnaMiktari");
            await SqlRecordWriter.Write(connection, tx, "BelgeDetaylari", "ID", Convert.ToInt32(goods[i]["ID"]), new Dictionary<string, object?>
            {
                ["YansiyanDisTicaretMasraflari"] = shares[i],
                ["YansiyanDisTicaretMasraflariFiyat"] = quantity == 0 ? 0m : shares[i] / quantity
            }, timeout, ct);
        }
        // The log row is an edit (Degistirme) under module 22, program 9, keyed by the import
        // file's id, with a local timestamp.
        await SqlRecordWriter.Write(connection, tx, "Log", "ID", 0, new Dictionary<string, object?>
        {
            ["Tarih"] = DateTime.Now, ["Header"] = "Web App · İthalat masrafı yansıttı", ["Details"] = $"Web App · İthalat: {id} · {expense} · {goods.Count} kalem",
            ["KullaniciId"] = userId, ["KullaniciAdiSoyadi"] = userName, ["SirketKodu"] = company, ["ModuleNo"] = 22, ["ProgramNo"] = 9, ["KayitId"] = id,
            ["Ekleme"] = false, ["Degistirme"] = true, ["Silme"] = false
        }, timeout, ct);
        await tx.CommitAsync(ct);
        return new { id, lines = goods.Count, expense };
    }

    async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Goods, decimal Expense, string Version)> Read(SqlTransaction? tx, int id, CancellationToken ct)
    {
        // A missing id and a file of another company both give 404.
        var header = (await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.DisTicaretIthalatFisleri WHERE Id=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", company))).SingleOrDefault()
            ?? throw new CardRuleException("İthalat dosyası bulunamadı.", 404);
        var lines = await SqlRowReader.Read(connection, tx, Lines, timeout, ct, ("@id", id), ("@company", company));
        // Lines with any other GirisCikisKodu are neither goods nor expense and are left out of
        // the distribution.
        var goods = lines.Where(l => N(l, "GirisCikisKodu") == 1).ToList();
        var expense = lines.Where(l => N(l, "GirisCikisKodu") == 0).Sum(l => N(l, "Net"));
        // The fingerprint covers the whole header and all lines, expense lines included, so a
        // change to any of them makes the preview stale.
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { header, lines }))));
        return (header, goods, expense, version);
    }
}
