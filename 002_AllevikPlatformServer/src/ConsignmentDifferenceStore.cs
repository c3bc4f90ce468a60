/*
 * Reads a customer's account movements for consignment tracking, works out price differences on
 * the debts that a collection closes, and marks or unmarks movements as exempt from that tracking.
 * Every query goes through Rows, which binds @company to the current company. Customer and
 * Movements apply the access checks and build the filtered movement list that List, Calculate and
 * Exemption all start from. A version computed from those rows is sent back by the client, and
 * Calculate and Exemption reject the request with 409 if the rows no longer match. Exemption opens
 * its own serializable transaction and commits only after the updates and the business log entry
 * succeed.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Holds one request's connection, caller context, command timeout, whether GizliBelge rows may be
/// seen, and the company settings dictionary that Movements reads IptalHareketlerGorunmesin from.
/// </summary>
internal sealed class ConsignmentDifferenceStore
{
    private SqlConnection connection;
    private BankContext context;
    private int timeout;
    private bool hidden;
    private Dictionary<string, object?> company;

    // ConsignmentDifferenceStore(SqlConnection connection, BankContext context, int timeout, bool hidden, Dictionary<string, object?> company)
    public ConsignmentDifferenceStore(SqlConnection connection, BankContext context, int timeout, bool hidden, Dictionary<string, object?> company)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
        this.hidden = hidden;
        this.company = company;
    }

    // Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        // @company is placed first and bound to context.Company on every call, so each SQL text
        // can filter on SirketKodu=@company without callers passing it; the caller's parameters
        // follow.
        var values = new (string Name, object? Value)[] { ("@company", context.Company) }.Concat(args).ToArray();
        return SqlRowReader.Read(connection, tx, sql, timeout, ct, values);
    }

    // I(IReadOnlyDictionary<string, object?> r, string f)
    private static int I(IReadOnlyDictionary<string, object?> r, string f)
        => MerchStore.Int(r, f);

    // S(IReadOnlyDictionary<string, object?> r, string f)
    private static string S(IReadOnlyDictionary<string, object?> r, string f)
        => MerchStore.Text(r, f);

    // N(IReadOnlyDictionary<string, object?> r, string f)
    private static decimal N(IReadOnlyDictionary<string, object?> r, string f)
        => Convert.ToDecimal(r.GetValueOrDefault(f) ?? 0m);

    // Customer(int id, SqlTransaction? tx, CancellationToken ct)
    internal async Task<Dictionary<string, object?>> Customer(int id, SqlTransaction? tx, CancellationToken ct)
    {
        // Filtering on SirketKodu keeps customers of other companies out even when the id matches.
        var rows = await Rows(tx, "SELECT * FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id", ct, ("@id", id));
        var row = rows.SingleOrDefault();
        // A missing customer and a customer outside the caller's CRM scope both raise the same
        // access-denied error, so the caller cannot tell them apart.
        if (row == null || !CrmCustomerScope.Allows(row, context.Access))
        {
            throw new ErpAccessDeniedException();
        }
        return row;
    }

    // Movements(ConsignmentQuery input, SqlTransaction? tx, CancellationToken ct)
    internal async Task<List<Dictionary<string, object?>>> Movements(ConsignmentQuery input, SqlTransaction? tx, CancellationToken ct)
    {
        // Called only for its check: it throws before any movement is read if the customer is
        // unknown or out of scope.
        await Customer(input.CustomerId, tx, ct);
        // Both -1 and 0 skip the project check, and any other id must match exactly one
        // ProjeKodlari row of this company. In the SQL below only -1 removes the ProjeId filter,
        // so 0 still filters on ProjeId=0.
        if (input.ProjectId != -1 && input.ProjectId != 0)
        {
            var project = await Rows(tx, "SELECT Id FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.ProjectId));
            if (project.Count != 1)
            {
                throw new ErpAccessDeniedException();
            }
        }
        // The CASE adds WebTypeName, a display label chosen by Turu, and codes it does not list
        // get an empty string. With a transaction the rows are read WITH(UPDLOCK,HOLDLOCK) and
        // stay locked until it ends. ORDER BY Tarih,ID sets the order that List's running balance
        // follows.
        var rows = await Rows(tx, "SELECT h.*, " +
            "CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END WebTypeName " +
            "FROM dbo.CariHareketleri h " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company AND CariId=@id AND (@project=-1 OR ProjeId=@project) ORDER BY Tarih,ID",
            ct, ("@id", input.CustomerId), ("@project", input.ProjectId));
        return rows.Where(r =>
        {
            // When the company setting IptalHareketlerGorunmesin is true, rows whose
            // GirisCikisKodu reads as 0 are dropped. A missing or non-bool setting keeps them.
            if (company.GetValueOrDefault("IptalHareketlerGorunmesin") is bool bool1 && bool1 && N(r, "GirisCikisKodu") == 0)
            {
                return false;
            }
            // Rows flagged GizliBelge are visible only when the store was built with hidden set.
            if (!hidden && r.GetValueOrDefault("GizliBelge") is bool bool2 && bool2)
            {
                return false;
            }
            // && binds tighter than ||, so unrestricted access passes every row. Otherwise both
            // BolumKodu and YetkiKodu must be empty or granted to the caller.
            return context.Access.Unrestricted ||
                (S(r, "BolumKodu") == "" || context.Access.Departments.Contains(S(r, "BolumKodu"))) &&
                (S(r, "YetkiKodu") == "" || context.Access.Codes.Contains(S(r, "YetkiKodu")));
        }).ToList();
    }

    // Movement(System.Collections.Generic.Dictionary<string, object?> r)
    private static ConsignmentMovement Movement(Dictionary<string, object?> r)
        => new(
            I(r, "ID"),
            r.GetValueOrDefault("Tarih") as DateTime?,
            S(r, "No"),
            I(r, "Turu"),
            I(r, "HareketModul"),
            I(r, "HareketBelgeId"),
            N(r, "Borc"),
            N(r, "Alacak"),
            r.GetValueOrDefault("KonsinyeFarkiDonuldu") is bool b1 && b1,
            r.GetValueOrDefault("KonsinyeTakiptenMuaf") is bool b2 && b2);

    // List(ConsignmentQuery input, CancellationToken ct)
    internal async Task<object> List(ConsignmentQuery input, CancellationToken ct)
    {
        // The version is taken from the filtered rows before anything is added, so it matches what
        // Calculate and Exemption later recompute from Movements.
        var rows = await Movements(input, null, ct);
        var version = MerchStore.Version(rows);
        decimal balance = 0;
        var result = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            // Running balance in Tarih,ID order. Example: a row with Borc 100 and then a row with
            // Alacak 40 give Bakiye 100 and then 60.
            balance += N(row, "Borc") - N(row, "Alacak");
            var item = new Dictionary<string, object?>
            {
                { "id", row["ID"] }, { "ID", row["ID"] }, { "Tarih", row["Tarih"] }, { "No", row["No"] },
                { "Aciklama", row.GetValueOrDefault("Aciklama") }, { "Turu", S(row, "WebTypeName") },
                { "Borc", N(row, "Borc") }, { "Alacak", N(row, "Alacak") }, { "Bakiye", balance },
                { "KonsinyeFarkiDonuldu", row.GetValueOrDefault("KonsinyeFarkiDonuldu") is bool b1 && b1 },
                { "KonsinyeTakiptenMuaf", row.GetValueOrDefault("KonsinyeTakiptenMuaf") is bool b2 && b2 }
            };
            // The invoice lookup runs once per row that has a linked invoice, without a
            // transaction or locks. A hidden invoice, seen without the hidden flag, yields null
            // FaturaNo and DonulenFarkTutari, just like a missing one.
            if (I(row, "KonsinyeFarkiDonulenFaturaId") > 0)
            {
                var invoice = (await Rows(null, "SELECT b.No,b.Net FROM dbo.Belgeler b WHERE b.BelgeId=@id AND b.SirketKodu=@company AND (@hidden=1 OR ISNULL(b.GizliBelge,0)=0)", ct, ("@id", I(row, "KonsinyeFarkiDonulenFaturaId")), ("@hidden", hidden))).SingleOrDefault();
                item["FaturaNo"] = invoice?.GetValueOrDefault("No");
                item["DonulenFarkTutari"] = invoice?.GetValueOrDefault("Net");
            }
            result.Add(item);
        }
        // The final balance is returned as an invariant-culture string, so the decimal separator
        // is always a dot.
        return new { rows = AccountingAuditService.Wire(result), version, balance = balance.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }

    // Calculate(ConsignmentCalculate input, SqlTransaction? tx, CancellationToken ct)
    internal async Task<(List<Dictionary<string, object?>> Lines, string Version)> Calculate(ConsignmentCalculate input, SqlTransaction? tx, CancellationToken ct)
    {
        var customer = await Customer(input.CustomerId, tx, ct);
        var rows = await Movements(new ConsignmentQuery(input.CustomerId, input.ProjectId), tx, ct);
        // Rejects the request when the movements differ from the listing the client calculated
        // against.
        if (MerchStore.Version(rows) != input.Version)
        {
            throw new CardRuleException("Cari hareketleri değişti. Listeyi yenileyin.", 409);
        }
        // ConsignmentDifferenceRules.Close decides which debts the chosen collection closes and by
        // what amount. Each closure yields one or more lines below.
        var closures = ConsignmentDifferenceRules.Close(rows.Select(Movement), input.CollectionId);
        var lines = new List<Dictionary<string, object?>>();
        var allDocuments = new List<Dictionary<string, object?>>(rows);
        foreach (var closure in closures)
        {
            var debt = closure.Debt;
            // Share of the debt that is closed. Example: Amount 250 on Debt 1000 gives 0.25, shown
            // as KapanmaOrani 25.
            var ratio = closure.Amount / debt.Debt;
            // Single throws unless exactly one movement has the debt's Id.
            var debtTypeName = S(rows.Single(r => I(r, "ID") == debt.Id), "WebTypeName");
            Dictionary<string, object?>? header = null;
            // Only trade-module debts with a positive document id get their Belgeler header
            // loaded, locked for the rest of the transaction.
            if (debt.Module == (int)SaleModule.Trade && debt.DocumentId > 0)
            {
                var locked = await Rows(tx, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", debt.DocumentId));
                header = locked.SingleOrDefault();
            }
            // A debt with no header still gets one placeholder line carrying its number, date and
            // ratio. A header whose Turu is outside 6 to 8 is skipped and produces no line.
            if (header == null || I(header, "Turu") is not (>= 6 and <= 8))
            {
                if (header == null)
                {
                    lines.Add(new Dictionary<string, object?> { { "UrunKodu", "" }, { "UrunAdi", "(Fatura değil)" }, { "BelgeNo", debt.Number }, { "BelgeTarih", debt.Date }, { "BorcTuru", debtTypeName }, { "KapanmaOrani", Math.Round(ratio * 100, 2) }, { "BelgeDetayId", 0 } });
                }
                continue;
            }
            // A hidden header, seen without the hidden flag, or one outside the caller's
            // departments or codes aborts the whole calculation instead of being skipped.
            if ((!hidden && header.GetValueOrDefault("GizliBelge") is bool h1 && h1) || (!context.Access.Unrestricted && ((S(header, "BolumKodu") != "" && !context.Access.Departments.Contains(S(header, "BolumKodu"))) || (S(header, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(header, "YetkiKodu"))))))
            {
                throw new ErpAccessDeniedException();
            }
            // Headers and detail rows join the movements in allDocuments, so the returned version
            // also reflects the documents the lines came from.
            allDocuments.Add(header);
            var detailRows = await Rows(tx, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company ORDER BY ID", ct, ("@id", debt.DocumentId));
            allDocuments.AddRange(detailRows);
            foreach (var detail in detailRows)
            {
                // Each detail's product row is read and locked on its own. A product the caller
                // may not see aborts the calculation.
                var code = await Rows(tx, "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", I(detail, "MalzemeId")));
                var product = code.SingleOrDefault();
                if (product != null && !context.Access.Unrestricted && ((S(product, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(product, "YetkiKodu"))) || (S(product, "BolumKodu") != "" && !context.Access.Departments.Contains(S(product, "BolumKodu")))))
                {
                    throw new ErpAccessDeniedException();
                }
                // With no matching product the current price is 0. Otherwise a pricing service is
                // built for this detail and prices the product for this customer as of today.
                var current = product == null ? 0m : await new ErpPricingService(connection, context.Company, timeout, null).ConsignmentDifference(product, customer, company, DateTime.Today, tx, ct);
                // ConsignmentDifferenceRules.Difference computes invoice price, unit difference,
                // line difference and the settled share from quantity, net, current price and the
                // closed ratio.
                var difference = ConsignmentDifferenceRules.Difference(N(detail, "Miktar"), N(detail, "Net"), current, ratio);
                lines.Add(new Dictionary<string, object?>
                {
                    { "UrunKodu", product?.GetValueOrDefault("Kodu") ?? "" }, { "UrunAdi", product?.GetValueOrDefault("Adi") ?? detail.GetValueOrDefault("Aciklama") }, { "BelgeNo", header.GetValueOrDefault("No") }, { "BelgeTarih", header["Tarih"] }, { "BorcTuru", debtTypeName },
                    { "Miktar", N(detail, "Miktar") }, { "FaturaNetFiyat", difference.InvoicePrice }, { "GuncelSatisFiyat", current }, { "BirimFark", difference.UnitDifference },
                    { "SatirFarkTutari", difference.LineDifference }, { "KapanmaOrani", Math.Round(ratio * 100, 2) }, { "KapananFarkTutari", difference.SettledDifference },
                    { "Aciklama", difference.InvoicePrice > current ? "Belgedeki satış fiyatı yüksek" : "" }, { "BelgeDetayId", detail["ID"] }
                });
            }
        }
        // Version order is movements, then headers and details in loop order, then the computed
        // lines, so any change to a source row or a result line changes it.
        var orderedDocuments = allDocuments.Concat(lines).ToArray();
        return (lines, MerchStore.Version(orderedDocuments));
    }

    // Exemption(ConsignmentExemption input, CancellationToken ct)
    internal async Task Exemption(ConsignmentExemption input, CancellationToken ct)
    {
        // A null or empty selection is refused before a transaction is opened.
        if (input.Ids == null || input.Ids.Length == 0)
        {
            throw new ArgumentException("En az bir hareket seçin.");
        }

        // Serializable isolation together with the lock hints in Movements holds the read rows
        // until commit. If anything throws first, disposing the uncommitted transaction rolls it
        // back.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await Movements(new ConsignmentQuery(input.CustomerId, input.ProjectId), tx, ct);
        if (MerchStore.Version(rows) != input.Version)
        {
            throw new CardRuleException("Hareketler değişti. Listeyi yenileyin.", 409);
        }
        // Every requested id must be one of the movements this caller can see after filtering.
        // Otherwise nothing is updated.
        if (input.Ids.Any(id => !rows.Any(r => I(r, "ID") == id)))
        {
            throw new ErpAccessDeniedException();
        }
        // Distinct keeps a repeated id from being updated twice.
        foreach (var id in input.Ids.Distinct())
        {
            // Clearing the exemption writes NULL rather than false. CariId in the WHERE limits the
            // update to this customer's rows.
            await Rows(tx, "UPDATE dbo.CariHareketleri SET KonsinyeTakiptenMuaf=@exempt WHERE ID=@id AND SirketKodu=@company AND CariId=@customer", ct, ("@exempt", input.Exempt ? true : null), ("@id", id), ("@customer", input.CustomerId));
        }
        // The business log entry is written inside the same transaction, so it is kept only if the
        // updates commit.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, (int)BusinessArea.CurrentAccount, (int)BusinessOperation.Flag, input.CustomerId, input.Exempt ? "Konsinye takip muafiyeti" : "Konsinye takip muafiyeti geri alındı", false, ct);
        await tx.CommitAsync(ct);
    }
}
