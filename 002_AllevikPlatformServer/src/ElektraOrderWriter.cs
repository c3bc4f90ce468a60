/*
 * Writes one grouped import as an order header row plus one detail row per source row, all inside
 * the caller's transaction. Write first checks the date lock and rejects an order number that
 * already exists for the company. It then computes per-row amounts with the material's VAT rate
 * and inserts the header. Each detail row is then inserted with the header's id, and a business
 * log entry comes last. Every insert goes through Insert, which checks the values against the
 * table's schema before writing.
 */
using System.Data;
using System.Net.Mail;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;


internal sealed class ElektraOrderWriter(SqlConnection db, IntegrationImportContext context, int timeout)
{
    /// <summary>
    /// Returns the field as text; a missing key or null value becomes an empty string.
    /// </summary>
    static string S(IReadOnlyDictionary<string, object?> r, string field)
        => Convert.ToString(r.GetValueOrDefault(field)) ?? "";

    /// <summary>
    /// Reads the table's schema in the same transaction and validates the values before writing, so
    /// a bad column stops the write before any row is sent. The writer's result is what Write uses
    /// as the header id.
    /// </summary>
    async Task<int> Insert(SqlTransaction t, string table, string key,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(db, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values);
        return await SqlRecordWriter.Write(db, t, table, key, 0, values, timeout, ct);
    }

    internal async Task<object> Write(ElektraResolvedGroup group, ElektraImportOptions options,
        Dictionary<string, object?> customer, Dictionary<string, object?> material,
        Dictionary<string, object?> warehouse, SqlTransaction t, CancellationToken ct)
    {
        const int all = 1;
        var rows = group.Rows;
        // Header number and date come from the last row of the group; a null date there throws
        // when Value is read.
        var last = rows[^1];
        var number = last.Source.Number;
        var date = last.Date!.Value;
        await ErpDocumentDateLock.Demand(db, t, context.Company, 5, date, "Sipariş", timeout, ct);

        // UPDLOCK with HOLDLOCK keeps the lookup locked until the transaction ends, so a
        // concurrent import of the same number waits here instead of also passing the check.
        var duplicate = await SqlRowReader.Read(db, t,
            "SELECT TOP(1) SiparisId FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND No=@no",
            timeout, ct, ("@company", context.Company), ("@no", number));
        // Any existing order with this company, type 2 and number aborts the import; 409 is passed
        // along with the message.
        if (duplicate.Count > 0)
            throw new Allevik.Platform.Application.CardRuleException($"Aynı numaralı sipariş zaten var: {number}", 409, null);

        // One VAT rate from the material is applied to every row.
        var vat = Convert.ToDecimal(material["Kdv"]);
        var amounts = rows
            .Select(r => Allevik.Platform.Application.ElektraImportRules.OrderAmounts(r.Source, vat))
            .ToArray();
        // Header totals are sums of the row amounts; rows totalling 100 and 50 give GenelToplam
        // 150.
        var total = amounts.Sum(a => a.Total);
        var now = OrderImportService.Now;

        var header = new Dictionary<string, object?>
        {
            ["Ozelkod"] = "Elektra",
            ["Turu"] = 2,
            ["SirketKodu"] = context.Company,
            ["BelgeNo"] = "",
            ["Durumu"] = 0,
            ["Aciklama"] = "",
            ["Tarih"] = date,
            ["GerceklesmeDurumu"] = 0,
            ["AmbarId"] = options.WarehouseId,
            ["BolumKodu"] = options.Department,
            ["CariId"] = customer?.GetValueOrDefault("CariId"),
            ["CariSubeId"] = 0,
            ["DovizGenelToplam"] = 0m,
            ["DovizKuru"] = 1m,
            ["DovizTuru"] = 1,
            ["EkKdv"] = 0m,
            ["Masraf"] = 0m,
            ["MiktarBrutKg"] = 0m,
            ["MiktarHacimDs"] = 0m,
            ["MiktarNetKg"] = 0m,
            ["No"] = number,
            ["TevfikatTutar"] = 0m,
            ["Vade"] = date,
            ["OdemeGun"] = 0,
            ["PlasiyerId"] = 0,
            ["Brut"] = amounts.Sum(a => a.Gross),
            ["Net"] = amounts.Sum(a => a.Net),
            ["Kdv"] = amounts.Sum(a => a.Tax),
            ["Isk"] = amounts.Sum(a => a.Discount),
            ["GenelToplam"] = total,
            ["EkleyenKullaniciId"] = context.UserId,
            ["EkleyenKullaniciAdiSoyadi"] = $"{context.UserName} · Web App",
            ["EklemeZamani"] = now
        };
        // Sets all three header-level discount rate and amount pairs to zero.
        for (var discount = 1; discount <= 3; discount++)
        {
            header[$"GenelIsk{discount}"] = 0m;
            header[$"GenelIskTutar{discount}"] = 0m;
        }
        // The header goes in first because every detail row needs its id.
        var id = await Insert(t, "Siparisler", "SiparisId", header, ct);
        for (var index = 0; index < group.Rows.Length; index++)
        {
            var row = group.Rows[index];
            // amounts was built from the same rows in order, so the same index pairs a row with
            // its amounts.
            var amount = amounts[index];
            var materialId = Convert.ToInt32(material["MalzemeId"]);
            // Resolves the unit name, factor and sequence for quantity 1 at the row's price.
            var unit = Allevik.Platform.Application.InvoiceUnits.Resolve(material,
                new Allevik.Platform.Application.InvoiceLineInput(0, materialId, S(material, "Brm1"), 1m,
                    amount.Price, vat, new decimal[6], "", 1, all));
            var values = new Dictionary<string, object?>
            {
                ["SiparisId"] = id,
                ["KayitTarihi"] = now,
                ["PlasiyerId"] = 0,
                ["Tarih"] = header["Tarih"],
                ["No"] = row.Source.Number,
                ["Turu"] = 2,
                ["Aciklama"] = "",
                ["AmbarFisAltSatiri"] = false,
                ["AmbarKodu"] = S(warehouse, "AmbarKodu"),
                ["Brm"] = unit.Name,
                ["AnaMiktari"] = 1m,
                ["BrmCarpani"] = unit.Factor,
                ["BrmSira"] = unit.Sequence,
                ["BedenId"] = 0,
                ["SirketKodu"] = context.Company,
                ["BolumKodu"] = options.Department,
                ["BrmFiyati"] = amount.Price,
                ["Brut"] = amount.Gross,
                ["DetayAciklama"] = "",
                ["DovizTuru"] = 1,
                ["DovizBirimFiyat"] = 0m,
                ["DovizKuru"] = 0m,
                ["DovizGenelTutar"] = 0m,
                ["EkKdv"] = 0m,
                ["GerceklesenAnaMiktar"] = 0m,
                ["GerceklesenMiktar"] = 0m,
                ["GirisCikisKodu"] = -1,
                ["Net"] = amount.Net,
                ["IskTutari"] = amount.Discount,
                ["Kdv"] = amount.Tax,
                ["KdvOran"] = vat,
                ["MalzemeId"] = materialId,
                ["Masraf"] = 0m,
                ["Miktar"] = 1m,
                ["MiktarBrutKg"] = 0m,
                ["MiktarHacimDs"] = 0m,
                ["MiktarNetKg"] = 0m,
                ["TeklifDetayId"] = 0,
                ["TevfikatPay"] = 0m,
                ["TevfikatPayda"] = 0m,
                ["TevfikatTutar"] = 0m,
                ["GenelTutar"] = amount.Total
            };
            // Sets the six line discount columns to zero.
            for (var discount = 1; discount <= 6; discount++)
                values[$"Isk{discount}"] = 0m;
            for (var discount = 1; discount <= 3; discount++)
            {
                values[$"GenelIsk{discount}"] = 0m;
                values[$"GenelIskTutar{discount}"] = 0m;
            }
            await Insert(t, "SiparisDetaylari", "ID", values, ct);
        }
        // Logged in the same transaction after all rows, so it only persists with them.
        await ErpBusinessLog.Write(db, t, timeout, context.Company, context.UserId, context.LoginName,
            5, 2, id, "Elektra sipariş aktarımı", true, ct);
        // Returns the new header id, the order number and the grand total.
        return new { SiparisId = id, SiparisNo = number, GenelTutar = total };
    }
}
