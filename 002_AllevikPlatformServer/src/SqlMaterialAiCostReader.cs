/*
 * Finds the most relevant stock document line for each of up to 100 materials in one round trip.
 * It turns that line's net amounts into a unit cost through
 * MaterialListCalculations.LastDocumentPrice. The ids travel as an XML parameter expanded by
 * SqlXmlList, and each returned row becomes either a costed entry or a not-found entry keyed by
 * material id.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class SqlMaterialAiCostReader
{
    internal static async Task<Dictionary<int, MaterialAiCost>> Read(
        Microsoft.Data.SqlClient.SqlConnection connection,
        string company,
        int[] ids,
        int timeout,
        CancellationToken ct)
    {
        // More than 100 ids, or any id of zero or below, rejects the whole call before the
        // database is touched.
        if (ids.Length > 100 || ids.Any(id => id <= 0))
        {
            throw new ArgumentException("Malzeme maliyet kapsamı geçersiz.");
        }

        // OUTER APPLY keeps ids with no matching line as rows whose columns are null. Type 1 beats
        // 26, which beats 90, and 90 is taken only when GirisCikisKodu>0; ties go to the latest
        // Tarih, then the highest ID.
        using var command = new Microsoft.Data.SqlClient.SqlCommand(
            SqlXmlList.Materialize("@ids") + """
SELECT m.value materialId,d.ID,d.Turu,d.Tarih,d.Net,d.YansiyanAntrepoMasraflariNet,d.YansiyanGiderlerNet,d.YansiyanDisTicaretMasraflari,d.YansiyanFiyatFarkiHizmetBedeliGelirleri,d.AnaMiktari
FROM @ids_allevikRows m OUTER APPLY (
 SELECT TOP(1) h.* FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@company AND h.MalzemeId=CONVERT(int,m.value)
  AND (h.Turu IN(1,26) OR (h.Turu=90 AND h.GirisCikisKodu>0))
 ORDER BY CASE h.Turu WHEN 1 THEN 0 WHEN 26 THEN 1 ELSE 2 END,h.Tarih DESC,h.ID DESC
) d
""",
            connection)
        { CommandTimeout = timeout };

        command.Parameters.Add("@ids", System.Data.SqlDbType.Xml).Value = SqlXmlList.Serialize(ids).Xml;
        command.Parameters.Add("@company", System.Data.SqlDbType.NVarChar, 100).Value = company;
        var rows = await SqlRowReader.Read(command, ct);
        var values = new Dictionary<int, MaterialAiCost>();
        foreach (var row in rows)
        {
            var material = Convert.ToInt32(row["materialId"]);
            // A null ID means the apply found nothing, so the entry keeps its cost and date null.
            // Entries are stored by indexer, so a repeated material id overwrites its entry
            // instead of throwing.
            if (row["ID"] is null)
            {
                values[material] = new MaterialAiCost(null, "Bulunamadı", null);
                continue;
            }

            decimal? Column(string key) => row[key] is null ? null : Convert.ToDecimal(row[key]);
            var type = Convert.ToInt32(row["Turu"]);
            // The query filter admits only these three types, so any other value is treated as
            // invalid data.
            var source = type switch { 1 => "Son alış", 26 => "Üretimden giriş", 90 => "Devir giriş", _ => throw new InvalidDataException() };
            values[material] = new MaterialAiCost(
                MaterialListCalculations.LastDocumentPrice(
                    Column("Net"),
                    Column("YansiyanAntrepoMasraflariNet"),
                    Column("YansiyanGiderlerNet"),
                    Column("YansiyanDisTicaretMasraflari"),
                    Column("YansiyanFiyatFarkiHizmetBedeliGelirleri"),
                    Column("AnaMiktari")),
                source,
                row["Tarih"] as DateTime?);
        }
        return values;
    }
}
