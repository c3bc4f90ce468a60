/*
 * Picks the report builder for a print request and, for cash reports, builds the snapshot itself.
 * Read checks the caller's customer access first, then tests module and type numbers in a fixed
 * order where the first match returns. Specific module/type pairs therefore sit above the
 * catch-all branch for the same module. Module 4 requests that reach the end are handled inline:
 * the selected cash accounts are loaded under the authorization scope, then their movements are
 * fetched with department, customer-code, hidden-type and visibility filters, checked, and shaped
 * into rows. The remaining members name movement types, build the open-accounts service, validate
 * customer-menu modes and return optional services.
 */
namespace Allevik.Platform.Server;

using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Mail;
using System.Collections.Concurrent;
using System.Reflection.Metadata;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    internal async Task<ReportDataSnapshot> Read(ReportPrintFilter input, CancellationToken ct)
    {
        // Demand runs before any branch, so every module goes through the access check. The
        // resulting access is passed on only to the branches that filter by it.
        CustomerAccess access = await Demand(input, ct);
        if (input.Module == 38)
        {
            return await DekontPrintService().Print(input, ct);
        }

        // This pair must stay above the generic module 19 branch further down, which would
        // otherwise take type 7 as a lot print.
        if (input.Module == 19 && input.Type == 7)
        {
            return await WeighbridgePrint(input, ct);
        }

        if (OperationalWorkOrderMode(input))
        {
            return await OperationalWorkOrderPrint(input, ct);
        }

        // The mode is looked up here but used only by the inline cash path when it builds the
        // final snapshot.
        ReportRuntimeMode mode = ReportDataCatalog.Mode(input.Module, input.Type);
        if (AccountingTransferPrint.IsMode(input.Module, input.Type))
        {
            // TransferPrint returns a pair, and only its second item, the snapshot, is printed.
            return (await TransferPrint(input, ct)).Item2;
        }

        if (input.Module == 29 && input.Type is 101 or 102)
        {
            return await maintenance.Print(input, ct);
        }

        if (input.Module == 9 && input.Type is 11 or 12)
        {
            return await TreeWorkOrderPrint(input, ct);
        }

        // The module 9 branches for types 11/12, 6/13, 5 and 7 come before the plain module 9
        // branch, which takes every other type.
        if (input.Module == 9 && input.Type is 6 or 13)
        {
            return await WorkOrderPrint(input, ct);
        }

        if (input.Module == 9 && input.Type == 5)
        {
            return await costing.Print(input, ct);
        }

        if (input.Module == 9 && input.Type == 7)
        {
            return await productions.Print(input, ct);
        }

        if (input.Module == 9)
        {
            return await production.Print(input, catalog, ct);
        }

        if (input.Module == 45)
        {
            return await restaurant.Snapshot(input, ct);
        }

        if (input.Module == 26)
        {
            return await SalesContractPrint(input, ct);
        }

        if (input.Module == 30)
        {
            return await SlaughterPrint(input, ct);
        }

        // Module 3 types 203, 104 and 103 are taken here, before the invoice (1, 2) and dispatch
        // branches further down that take the rest of module 3.
        if (input.Module == 3 && input.Type == 203)
        {
            return await InvoiceReports().Print(input, ct);
        }

        if (input.Module == 3 && input.Type == 104)
        {
            return await ReceivedOrderPrint(input, ct);
        }

        if (input.Module == 3 && input.Type == 103)
        {
            return await SalesRepresentativePrint(input, ct);
        }

        if (input.Module == 24 && input.Type == 7)
        {
            return await FinancePrint(input, ct);
        }

        if (WarehousePrintMode(input))
        {
            return await WarehousePrint(input, access, ct);
        }

        if (input.Module == 10)
        {
            return await FixedAssetPrint(input, ct);
        }

        if (input.Module == 39)
        {
            return await CooperativePrint(input, ct);
        }

        if (input.Module == 34)
        {
            return await BudgetPrint(input, ct);
        }

        if (input.Module == 18)
        {
            return await PersonnelPrint(input, ct);
        }

        if (input.Module == 99 && input.Type == 102)
        {
            return await IncomeService().Print(input, ct);
        }

        if (TrialMode(input.Module, input.Type))
        {
            // TrialPrint also returns a tuple, and only its Snapshot member is returned.
            return (await TrialPrint(input, ct)).Snapshot;
        }

        if (input.Module == 11 && input.Type == 7)
        {
            return await Statements().Read(input, ct);
        }

        if (input.Module == 11 && input.Type == 10)
        {
            return await BalancePlanReport(input, ct);
        }

        if (input.Module == 11 && input.Type == 12)
        {
            return await BalanceService().Print(BalancePrintInput(input), ct);
        }

        if (ChequeListReportRules.IsMode(input.Module, input.Type))
        {
            return await ChequeList(input, access, ct);
        }

        if (BankBalanceMode(input.Module, input.Type))
        {
            return await BankStatus(input, access, ct);
        }

        if (BooksBankMode(input.Module, input.Type))
        {
            return await BooksBank(input, access, ct);
        }

        if (input.Module == 7 && input.Type == 3)
        {
            return await BankVouchers().VoucherPrint(input, ct);
        }

        if (input.Module == 22)
        {
            return await ExportPrint(input, access, ct);
        }

        if (input.Module == 33)
        {
            return await MobileCollectionReport(input, access, ct);
        }

        if (input.Module == 46)
        {
            return await RiskAnalysis().Report(input, ct);
        }

        // This sits before the module 2 branches, so a customer menu request such as mode "batch"
        // (2,1) goes to the menu service and not to statements.Report.
        if (input.CustomerMenu is not null)
        {
            return await MenuReports().Print(input.CustomerMenu, ct);
        }

        // A non-null print mode means the guide service owns this module/type. The print filter is
        // converted to the guide query and only the snapshot is returned.
        if (CustomerGuideReportService.PrintMode(input.Module, input.Type) is not null)
        {
            CustomerGuideReportFilter query = CustomerGuideReportService.Filter(input);
            CustomerGuideReportResult result = await GuideReports().Read(query, ct);
            return result.Snapshot;
        }

        // A (2,1) request reaches this point only when no customer menu was attached, because the
        // menu branch above returns first.
        if (input.Module == 2 && input.Type == 1)
        {
            return await statements.Report(input, catalog, ct);
        }

        if (input.Module == 2 && input.Type == 7)
        {
            return await CustomerMovementReceipt(input, access, ct);
        }

        if (input.Module == 2 && input.Type == 10)
        {
            return await CustomerVoucherPrint(input, access, ct);
        }

        // Any module 2 type not matched above falls to the open-accounts collection report.
        if (input.Module == 2)
        {
            return await Collection(input, ct);
        }

        if (input.Module == 1)
        {
            return await Materials(input, access, ct);
        }

        if (input.Module == 8)
        {
            return await CompanyCardStatement(input, access, ct);
        }

        if (input.Module == 19)
        {
            return await LotPrint(input, access, ct);
        }

        if (input.Module == 6)
        {
            return await ChequeReport(input, ct);
        }

        if (input.Module == 14)
        {
            return await QuotePrint(input, ct);
        }

        if (input.Module == 5)
        {
            return await OrderPrint(input, ct);
        }

        if (input.Module == 3 && input.Type is 1 or 2)
        {
            return await InvoicePrint(input, ct);
        }

        if (input.Module == 3)
        {
            return await DispatchPrint(input, ct);
        }

        if (input.Module == 11)
        {
            AccountingVoucherService service = Accounting();
            int id = input.DocumentId;
            CancellationToken stop = ct;
            // When the program lookup yields null, the fixed code "13-2-1" is passed to PrintRows
            // instead.
            string culture = await InvoiceAccountingProgram(input, ct) ?? "13-2-1";
            var voucherRows = await service.PrintRows(id, stop, culture);
            return new ReportDataSnapshot(
                "DataSetMuhasebe",
                "MuhasebeFisi",
                "XtraReportMuhasebeFisi",
                [catalog.Table("DataSetMuhasebe", "MuhasebeFisi", voucherRows)]);
        }

        // Module 4 types 3 and 4 use the receipt builder. Other module 4 types continue to the
        // inline cash report below, and any other module is rejected.
        if (input.Module == 4 && input.Type is 3 or 4)
        {
            return await CashReceipt(input, access, ct);
        }

        if (input.Module != 4)
        {
            throw new CardRuleException("Rapor veri sağlayıcısı bulunamadı.");
        }

        int[]? cashIds = input.CashIds;
        // An empty or null list fails here, before any connection is opened.
        if (cashIds is not { Length: > 0 })
        {
            throw new ArgumentException("Yazdırılacak kasaları seçin.");
        }

        // Type 2 prints one cash voucher, so it needs a positive document id. Other types list
        // movements and can leave it at zero.
        if (input.Type == 2 && input.DocumentId <= 0)
        {
            throw new ArgumentException("Yazdırılacak kasa fişini seçin.");
        }

        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlCommand command = new() { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", menu.SirketNo);
        // Ids are de-duplicated before they are bound as numbered parameters. For example, [5, 5,
        // 9] becomes @cash0=5 and @cash1=9, and the same names are reused in the movement query's
        // IN list.
        string[] ids = cashIds.Distinct().Select((id, i) =>
        {
            string name = "@cash" + i;
            command.Parameters.AddWithValue(name, id);
            return name;
        }).ToArray();
        // CodeScope adds its own parameters to this command and returns an SQL condition, so the
        // command must be reused for both queries.
        string cashScope = CodeScope(command, "k.YetkiKodu", access, "cashCode");
        command.CommandText = $"SELECT k.ID,k.KasaKodu,k.Adi,COALESCE(k.DovizTuru,1) Currency,COALESCE(d.MerkezBankasıKodu,N'') CurrencyName " +
                              $"FROM dbo.KasaKartlari k LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=k.DovizTuru " +
                              $"WHERE k.SirketKodu=@company AND k.ID IN({string.Join(',', ids)}) AND {cashScope} ORDER BY k.KasaKodu,k.ID";
        List<CashReportAccount> accounts = [];
        using (SqlDataReader reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                accounts.Add(new CashReportAccount(
                    reader.GetInt32(0),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Convert.ToInt32(reader.GetValue(3)),
                    reader.GetString(4)));
            }
        }

        // Each distinct id must come back as a row. If fewer come back, an id does not exist or
        // the authorization scope filtered it out. For example, two ids with one row returned are
        // refused as access denied, not printed partially.
        if (accounts.Count != ids.Length)
        {
            throw new ErpAccessDeniedException();
        }

        // Passing null when access is unrestricted lets DepartmentScope skip the
        // permitted-department restriction. Departments chosen in the request are then ANDed on
        // top as a further narrowing.
        string scope = CustomerFinancialReader.DepartmentScope(command, access.Unrestricted ? null : access.Departments);
        if (input.Departments is { Length: > 0 })
        {
            string[] departments = input.Departments.Distinct().Select((value, i) =>
            {
                string name = "@dep" + i;
                command.Parameters.AddWithValue(name, value);
                return name;
            }).ToArray();
            scope += " AND h.BolumKodu IN(" + string.Join(',', departments) + ")";
        }

        scope += " AND " + CodeScope(command, "cu.YetkiKodu", access, "customerCode");
        // Hidden customer types are bound one parameter each, and more than 500 are refused
        // outright. Movements with no customer, or a customer with no type, stay visible.
        if (access.HiddenTypes.Count > 0)
        {
            if (access.HiddenTypes.Count > 500)
            {
                throw new ErpAccessDeniedException();
            }

            string[] hidden = access.HiddenTypes.Select((value, i) =>
            {
                string name = "@hiddenType" + i;
                command.Parameters.AddWithValue(name, value);
                return name;
            }).ToArray();
            scope += " AND (cu.CariId IS NULL OR cu.Turu IS NULL OR cu.Turu NOT IN(" + string.Join(',', hidden) + "))";
        }

        // With the real-document structure present, "hidden" also includes rows whose flag is
        // NULL. "normal" always includes NULL, and any other visibility value adds no filter.
        bool hasRealDocuments = await menu.FiiliGercekBelgeYapisiAsync(ct);
        scope += input.Visibility switch
        {
            "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)",
            "hidden" => hasRealDocuments ? " AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)" : " AND h.GizliBelge=1",
            _ => "",
        };
        // To is dereferenced with !, so callers reaching the cash path must supply an end date.
        // ReportPrintRules.End turns it into the upper bound.
        command.Parameters.Add("@until", System.Data.SqlDbType.DateTime2).Value = ReportPrintRules.End(input.To!.Value);
        // The global customer-code gate runs inside the movement SQL before the existing row cap.
        // Never fetch a bounded prefix first and filter after it (which can hide valid rows).
        command.Parameters.AddWithValue("@document", input.DocumentId);
        // @voucher set to 1 disables the date bound. A voucher print is then selected by @document
        // alone, while a zero @document keeps every movement.
        command.Parameters.AddWithValue("@voucher", input.Type == 2);
        // TOP(50001) reads one row past the 50,000 cap so that overflow can be detected below.
        // InvoiceType is the type of the lowest-BelgeId linked document, and InvoiceCount counts
        // all links for the movement.
        command.CommandText = "SELECT TOP(50001) h.*,cu.Kodu CariKodu,cu.Adi CariAdi,d.MerkezBankasıKodu CurrencyName,p.Kodu ProjeKodu,p.Adi ProjeAdi," +
            "(SELECT TOP(1) b.Turu FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.KasaHareketId=h.ID ORDER BY b.BelgeId) InvoiceType," +
            "(SELECT COUNT(*) FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.KasaHareketId=h.ID) InvoiceCount " +
            "FROM dbo.KasaFisleri h LEFT JOIN dbo.Cariler cu ON cu.CariId=h.CariId AND cu.SirketKodu=@company " +
            "LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=@company " +
            $"WHERE h.SirketKodu=@company AND h.KasaId IN({string.Join(',', ids)}) AND (@voucher=1 OR h.Tarih<=@until) {scope}\n" +
            " AND (@document=0 OR h.ID=@document) ORDER BY h.Tarih,h.ID";
        List<Dictionary<string, object?>> raw = [];
        using (SqlDataReader reader = await command.ExecuteReaderAsync(ct))
        {
            // h.* exposes whatever columns the table has, so the required financial columns are
            // checked before any row is read. A missing column stops the report rather than
            // defaulting amounts.
            HashSet<string> known = Enumerable.Range(0, reader.FieldCount)
                .Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (new[] { "ID", "KasaId", "Tarih", "Borc", "Alacak", "Toplam", "DovizKuru", "DovizTuru", "Turu", "KurFarkinaDonustu", "ProjeId", "No", "Aciklama", "EkAciklama" }
                .Any(name => !known.Contains(name)))
            {
                throw new CardRuleException("ERP kasa raporunun zorunlu alanları eksik; mali tutarlar varsayımla doldurulmadı.");
            }

            while (await reader.ReadAsync(ct))
            {
                // Each row is a case-insensitive dictionary with DBNull turned into null, so the
                // helper lookups below work regardless of column casing.
                Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
                for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                {
                    row[reader.GetName(ordinal)] = reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
                }

                raw.Add(row);
            }
        }

        // Getting 50,001 rows means the set was cut off. A running balance built from a partial
        // set would be wrong, so the report is refused.
        if (raw.Count > 50000)
        {
            throw new CardRuleException(
                "Rapor 50.000 hareket sınırını aşıyor. Tarihi daraltın; kısmi bakiye hesaplanmadı.");
        }

        // A movement may describe more than one fatura; do not silently twin the receipt.
        if (raw.Any(row => Convert.ToInt32(row["InvoiceCount"]) > 1))
        {
            throw new CardRuleException("Bir kasa hareketi birden çok faturaya bağlı. Yinelenen mali rapor üretilmedi; kayıt ilişkilerini kontrol edin.");
        }

        // A voucher print must resolve to exactly one movement. Zero rows, meaning not found or
        // outside the caller's scope, is treated as access denied.
        if (input.Type == 2 && raw.Count != 1)
        {
            throw new ErpAccessDeniedException();
        }

        // KurFarkinaDonustu is true only when the value is a boxed true, and a null ProjeId stays
        // null. FisTuru gets invoice type 0 for voucher prints, so invoice-specific names are
        // never used there.
        CashReportMovement[] movements = [.. raw.Select(row => new CashReportMovement(
            Int(row,"ID"),Int(row,"KasaId"),(DateTime)row["Tarih"]!,Dec(row,"Borc"),Dec(row,"Alacak"),Dec(row,"Toplam"),
            Dec(row,"DovizKuru"),Int(row,"DovizTuru"),Int(row,"Turu"),row.GetValueOrDefault("KurFarkinaDonustu") is true,
            (object?)row.GetValueOrDefault("ProjeId") is { } project ? Convert.ToInt32(project) : null,
            new Dictionary<string,object?>{
            ["FisTuru"]=TypeName(Int(row,"Turu"),input.Type==2?0:Int(row,"InvoiceType")),
            ["Aciklama"]=Str(row,"Aciklama"),["EkAciklama"]=Str(row,"EkAciklama"),["FisNo"]=Str(row,"No"),
            ["CariKodu"]=Str(row,"CariKodu"),["CariAdi"]=Str(row,"CariAdi"),["DovizTuru"]=Str(row,"CurrencyName"),
            ["KasaDovizTurKodu"]=Int(row,"DovizTuru"),
            ["ProjeKodu"]=Str(row,"ProjeKodu"),["ProjeAdi"]=Str(row,"ProjeAdi")}))];
        IReadOnlyList<Dictionary<string, object?>> rows;
        if (input.Type == 2)
        {
            // Both Single calls hold because of the checks above: there is exactly one movement,
            // and its KasaId was limited to the loaded accounts.
            CashReportMovement movement = movements.Single();
            CashReportAccount account = accounts.Single(account => account.Id == movement.CashId);
            rows = [new Dictionary<string, object?>
            {
                ["KasaKodu"] = account.Code, ["KasaAdi"] = account.Name,
                ["FisTuru"] = movement.Fields["FisTuru"], ["Tarih"] = movement.Date,
                ["Aciklama"] = movement.Fields["Aciklama"], ["EkAciklama"] = movement.Fields["EkAciklama"],
                ["Tutar"] = movement.Total, ["Borc"] = movement.Debit, ["Alacak"] = movement.Credit,
                ["RaporFiltreleri"] = input.From + " / " + input.To,
                ["FisNo"] = movement.Fields["FisNo"], ["CariAdi"] = movement.Fields["CariAdi"],
            }];
        }
        else
        {
            // List types hand the accounts and movements to ReportPrintRules.Cash, which produces
            // the row set.
            rows = ReportPrintRules.Cash(input, accounts, movements);
        }

        return new ReportDataSnapshot(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, rows)]);
    }

    /// <summary>
    /// Types 1 and 2 are named from the linked invoice when one exists, and otherwise fall to
    /// CashRules. For example, (1, 9) gives the service-invoice name, (1, 3) the closed-invoice
    /// payment name, (1, 0) CashRules.TypeName(1), and an unlisted type such as 99 gives "".
    /// </summary>
    internal static string TypeName(int type, int invoiceType) => type switch
    {
        1 when invoiceType > 0 => invoiceType == 9 ? "Verilen Hizmet Faturası" : "Kapalı Fatura Ödemesi ",
        2 when invoiceType > 0 => invoiceType == 4 ? "Alınan Hizmet Faturası" : "Kapalı Fatura Ödemesi ",
        72 => "Kendi Kredi Kartı Borç Ödemesi",
        1 or 2 or 5 or 20 or 30 or 31 or 32 or 34 or 35 or 70 or 71 or 73 or 74 or 90 or 91 => CashRules.TypeName(type),
        _ => "",
    };

    /// <summary>
    /// When configuration is null, an empty configuration is supplied.
    /// </summary>
    private CustomerOpenAccountsService OpenAccounts() => new(menu, identities, settings,
        configuration ?? new ConfigurationBuilder().Build(), catalog);

    /// <summary>
    /// A new service instance is built for every call, and the print filter is converted to the
    /// open-accounts filter before reading.
    /// </summary>
    private Task<ReportDataSnapshot> Collection(ReportPrintFilter input, CancellationToken ct) =>
        OpenAccounts().Read(CustomerOpenAccountsRules.FromPrint(input), ct);

    /// <summary>
    /// This runs the full collection report and passes company, active user and the resulting
    /// snapshot to AccountingVoucherStore.Version, so the key changes whenever any of them changes.
    /// </summary>
    private async Task<string> CollectionScopeKey(ReportPrintFilter input, CancellationToken ct)
    {
        string company = menu.SirketNo;
        int user = menu.AktifKullanici.Id;
        ReportDataSnapshot result = await Collection(input, ct);
        return AccountingVoucherStore.Version(new { company, user, result });
    }

    private static void CustomerMenuPrint(ReportPrintFilter filter)
    {
        // The mode must match the request's module and type exactly. For example, "balances"
        // requires Module 2 and Type 2, and an unknown mode maps to (0,0), which is always
        // rejected. CustomerId and DocumentId must both be zero.
        CustomerMenuReportRules.Validate(filter.CustomerMenu!);
        (int module, int type) = filter.CustomerMenu!.Mode switch
        {
            "batch" => (2, 1),
            "balances" => (2, 2),
            "reconciliation" => (2, 3),
            "babs" => (2, 4),
            "detailed" => (2, 8),
            "salesperson-day" => (3, 105),
            _ => (0, 0),
        };
        if (filter.Module != module || filter.Type != type || type == 0
            || filter.CustomerId != 0 || filter.DocumentId != 0)
        {
            throw new ArgumentException("Cari menü raporu ile baskı modu uyuşmuyor.");
        }
    }

    /// <summary>
    /// The customer-menu service is optional. Reaching the menu branch without it throws instead of
    /// falling through to the module 2 builders.
    /// </summary>
    private CustomerMenuReportService MenuReports() => customerMenuReports ??
        throw new InvalidOperationException("Cari menü rapor servisi bulunamadı.");

    /// <summary>
    /// Guide reports are optional as well, and both the print path and the print recording fail
    /// here when the service is absent.
    /// </summary>
    private CustomerGuideReportService GuideReports() => guideReports ??
        throw new InvalidOperationException("Cari rapor servisi bulunamadı.");

    /// <summary>
    /// Recording goes through the same guide service that produced the snapshot.
    /// </summary>
    internal Task RecordCustomerGuidePrint(ReportPrintFilter filter, ReportDataSnapshot snapshot,
        CancellationToken ct) => GuideReports().RecordPrint(filter, snapshot, ct);
}
