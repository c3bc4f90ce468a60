/*
 * Writes one imported sales order and its lines into the ERP order tables, with every read and
 * write on the caller's SQL transaction. Write first checks salesperson authority and that the
 * customer, each material and each warehouse belong to the context company. It then checks the
 * date lock and either uses the given number or takes one from the numbering templates. After
 * rejecting a duplicate number under a lock, it inserts the header with zero totals and then each
 * detail row, summing the line amounts. Finally it updates the header totals and writes an audit
 * entry.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Input for Write. An empty Number makes Write generate one, and Lines must already carry resolved
/// material and warehouse rows.
/// </summary>
internal sealed record SimpleOrderDocument(
    string Number, string DocumentNumber, string Reference, DateTime Date, DateTime Due, string Description, SimpleOrderLine[] Lines, int SalespersonId, int BranchId, string AuditTitle);

internal sealed class ErpSimpleOrderWriter(
    SqlConnection db,
    SimpleInvoiceWriteContext context,
    int timeout)
{
    /// <summary>
    /// Runs a query on this writer's connection with its timeout and returns each row as a
    /// column-to-value dictionary.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Rows(SqlTransaction tx, string sql, CancellationToken ct, params (string name, object value)[] values) =>
        SqlRowReader.Read(db, tx, sql, timeout, ct, values);

    /// <summary>
    /// Reads the table schema inside the transaction on every call and validates the values against
    /// it before writing. It passes 0 as the key value, and callers use the returned int as the new
    /// row's id.
    /// </summary>
    private async Task<int> Insert(string table, string key, Dictionary<string, object?> values, SqlTransaction tx, CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, table, timeout, ct), values, true);
        return await SqlRecordWriter.Write(db, tx, table, key, 0, values, timeout, ct);
    }

    /// <summary>
    /// A missing key or a null value gives an empty string, so a company comparison fails instead
    /// of throwing.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";

    internal async Task<int> Write(
        SimpleOrderDocument f, Dictionary<string, object> customer, Dictionary<string, object> company, SqlTransaction tx, CancellationToken ct)
    {
        await CustomerSalespersonAuthority.Demand(db, tx, context.Company, CustomerSalespersonAuthority.Enabled(company), Convert.ToInt32(customer["CariId"]), f.SalespersonId, timeout, ct);
        // Allows 1 to 99,999 lines. The warehouse null check must come before S reads the
        // warehouse, and the short-circuit order guarantees that. Any mismatch throws access
        // denied rather than a rule error.
        if (f.Lines.Length == 0 || f.Lines.Length > 99_999 || S(customer, "SirketKodu") != context.Company ||
            f.Lines.Any(l => S(l.Resolved.Material, "SirketKodu") != context.Company || l.Resolved.Warehouse == null || S(l.Resolved.Warehouse, "SirketKodu") != context.Company))
        {
            throw new ErpAccessDeniedException();
        }
        await ErpDocumentDateLock.Demand(db, tx, context.Company, 5, f.Date, "Sipariş", timeout, ct);
        var number = f.Number;
        if (string.IsNullOrEmpty(number))
        {
            var scope = new ErpNumberScope(context.Company, context.UserId, context.Department, 5, 2);
            var numbers = await ErpNumbering.Read(db, tx, scope, ct);
            // Prefers a dynamic template owned by the current user, then any standard one. If
            // neither exists it throws.
            var numberOption = numbers.FirstOrDefault(n => n.Mode == "dynamic" && n.UserId == context.UserId) ??
                               numbers.FirstOrDefault(n => n.Mode == "standard") ??
                               throw new CardRuleException("Sipariş numarası için ERP şablonu bulunamadı.");
            number = numberOption.Preview;
            // Consumes the previewed number inside the same transaction, so a rollback also rolls
            // back the consumption.
            await ErpNumbering.Consume(db, tx, scope, numberOption.Mode, numberOption.Id, number, ct);
        }
        // UPDLOCK with HOLDLOCK keeps a lock on this company, type and number until the
        // transaction ends. Two concurrent writes of the same number therefore cannot both pass
        // the check. This applies to supplied and generated numbers alike.
        var used = await Rows(tx, """
                                  SELECT TOP(1) SiparisId FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK)
                                  WHERE SirketKodu=@company AND Turu=2 AND No=@number
                                  """, ct, ("@company", context.Company), ("@number", number));
        if (used.Count > 0) throw new CardRuleException("Aynı numaralı sipariş zaten var.");
        var date = OrderImportService.Now;
        // The header warehouse comes from the last line. The guard above ensures it is not null.
        var defaultWarehouse = f.Lines[^1].Resolved.Warehouse!;
        // Header totals start at zero and are overwritten once all lines are inserted.
        var order = new Dictionary<string, object?>
        {
            ["EklemeZamani"] = date,
            ["EkleyenKullaniciAdiSoyadi"] = context.UserName + " · Web App",
            ["EkleyenKullaniciId"] = context.UserId,
            ["BelgeNo"] = f.DocumentNumber,
            ["GizliBelge"] = false,
            ["CariId"] = customer["CariId"],
            ["Durumu"] = 0,
            ["EkKdv"] = 0m,
            ["Aciklama"] = f.Description,
            ["GenelIskTutar1"] = 0m,
            ["GenelIsk1"] = 0m,
            ["TevfikatTutar"] = 0m,
            ["Masraf"] = 0m,
            ["No"] = number,
            ["Ozelkod"] = f.Reference,
            ["SirketKodu"] = context.Company,
            ["Tarih"] = f.Date,
            ["Turu"] = (short)2,
            ["MiktarBrutKg"] = 0m,
            ["MiktarNetKg"] = 0m,
            ["MiktarHacimDs"] = 0m,
            ["GerceklesmeDurumu"] = 0,
            ["CariSubeId"] = f.BranchId,
            ["Vade"] = f.Due,
            ["BolumKodu"] = context.Department,
            ["PlasiyerId"] = f.SalespersonId,
            ["AmbarId"] = defaultWarehouse["ID"],
            ["DovizTuru"] = (short)1,
            ["DovizKuru"] = 1m
        };
        var id = await Insert("Siparisler", "SiparisId", order, tx, ct);
        decimal gross = 0, discount = 0, net = 0, tax = 0;
        foreach (var item in f.Lines)
        {
            var resolved = item.Resolved;
            var line = resolved.Line;
            var material = resolved.Material;
            var amounts = ErpImportedInvoiceRules.Amounts(line.Quantity, line.Price, line.Vat, line.Discounts);
            // Single throws if the material has no unit with sequence 1 or has more than one.
            var unit = InvoiceUnits.Read(material).Single(u => u.Sequence == 1);
            var detail = new Dictionary<string, object?>
            {
                ["AmbarKodu"] = S(resolved.Warehouse!, "AmbarKodu"),
                ["MalzemeId"] = material["MalzemeId"],
                ["Tarih"] = f.Date,
                ["No"] = number,
                ["AnaMiktari"] = line.Quantity,
                ["SiparisId"] = id,
                ["BolumKodu"] = context.Department,
                ["Brm"] = unit.Name,
                ["BrmCarpani"] = 1m,
                ["DovizTuru"] = (short)1,
                ["DovizKuru"] = 1m,
                ["DovizBirimFiyat"] = line.Price,
                ["BrmFiyati"] = line.Price,
                ["DovizGenelTutar"] = line.Quantity * line.Price,
                ["BrmFiyatiPesin"] = 0m,
                ["KdvOran"] = line.Vat,
                ["GerceklesenAnaMiktar"] = 0m,
                ["GerceklesenMiktar"] = 0m,
                ["BrmSira"] = 1,
                ["Aciklama"] = line.Description,
                ["Brut"] = amounts.Gross,
                ["EkKdv"] = 0m,
                ["PlasiyerId"] = f.SalespersonId,
                ["GirisCikisKodu"] = -1,
                ["IskTutari"] = amounts.Discount,
                ["Net"] = amounts.Net,
                ["Masraf"] = 0m,
                ["Miktar"] = line.Quantity,
                ["Kdv"] = amounts.Tax,
                ["GenelIsk1"] = 0m,
                ["GenelIskTutar1"] = 0m,
                ["GenelTutar"] = amounts.Total,
                ["IsTanimId"] = 0,
                ["SirketKodu"] = context.Company,
                ["Turu"] = (short)2,
                ["TevfikatPay"] = 0m,
                ["TevfikatPayda"] = 0m,
                ["TevfikatTutar"] = 0m
            };
            // Fills Isk1 to Isk6 and Isk1Tutar to Isk6Tutar. Both discount arrays need at least
            // six entries, or indexing throws.
            for (var i = 0; i < 6; i++)
            {
                detail["Isk" + (i + 1)] = line.Discounts[i];
                detail["Isk" + (i + 1) + "Tutar"] = amounts.Discounts[i];
            }

            if (!string.IsNullOrEmpty(item.PaymentCode))
            {
                // Looks up the payment type by code under a lock, so a concurrent import cannot
                // create the same code at the same time.
                var payments = await Rows(tx, "SELECT TOP(1) * FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code ORDER BY ID",
                    ct, ("@company", context.Company), ("@code", item.PaymentCode));
                var payment = payments.FirstOrDefault();
                // Only a numeric code creates a missing payment type. For example, "30" creates
                // Gun=30 described as "Oto Vade Tanım 30", while an unknown non-numeric code
                // leaves OdemeId unset.
                if (payment is null && int.TryParse(item.PaymentCode, out var days))
                {
                    var paymentId = await Insert("OdemeTipleri", "ID", new Dictionary<string, object?>
                    {
                        ["SirketKodu"] = context.Company,
                        ["OdemeKodu"] = item.PaymentCode,
                        ["Aciklama"] = "Oto Vade Tanım " + item.PaymentCode,
                        ["Gun"] = days,
                        ["Taksitli"] = false,
                        ["TaksitSayisi"] = 0,
                        ["TaksitAraligiTuru"] = 0,
                        ["TaksitAraligiDeger"] = 0
                    }, tx, ct);
                    // A minimal row holding only the new ID, so the assignment below works the
                    // same as for a found row.
                    payment = new() { ["ID"] = paymentId };
                    await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.LoginName, 0, 0, paymentId, "Aktarım ödeme planı", true, ct);
                }
                if (payment is not null) detail["OdemeId"] = payment["ID"];
            }
            // "is true" matches only a boxed boolean true, so other values such as 1 do not enable
            // it. The code is set only when the first discount is at least 100, meaning the line
            // is fully discounted.
            if ((company.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin") is true ||
                 company.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin") is true) && line.Discounts[0] >= 100m)
            {
                detail["KdvMuafiyetKodu"] = "250";
            }

            // Each line is inserted before its amounts are added, so a failed insert leaves the
            // totals unchanged.
            await Insert("SiparisDetaylari", "ID", detail, tx, ct);
            gross += amounts.Gross;
            discount += amounts.Discount;
            net += amounts.Net;
            tax += amounts.Tax;
        }
        // Rewrites the header totals by its id. For example, net 200 and tax 40 give GenelToplam
        // 240, and DovizGenelToplam is the same because the rate is fixed at 1.
        await SqlRecordWriter.Write(db, tx, "Siparisler", "SiparisId", id, new()
        {
            ["Brut"] = gross, ["Isk"] = discount, ["Net"] = net, ["Kdv"] = tax,
            ["GenelToplam"] = net + tax, ["DovizGenelToplam"] = net + tax
        }, timeout, ct);
        // Logs the new order under kind 5, subtype 2, the same kind used for the date lock and the
        // numbering scope.
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.LoginName,
            5, 2, id, f.AuditTitle, true, ct);
        return id;
    }

}

/// <summary>
/// Warehouse defaults to null, but Write rejects any line whose warehouse is missing.
/// </summary>
internal sealed record SimpleInvoiceResolvedLine(
    SimpleImportedInvoiceLine Line, Dictionary<string, object> Material, Dictionary<string, object>? Warehouse = null);
