/*
 * Validates a print request and works out which customer-access scope the current user has for it,
 * before any report snapshot is produced. `Demand` validates the filter and then takes the first
 * branch that matches the module and type. Many branches run the matching print or service call
 * and discard its result, so only its completion or the exception it throws counts. They then
 * return a `CustomerAccess` for the branch's program code. The cheque-list helpers and the company
 * credit-card statement read user and company flags before they query the company database.
 * Getters for optional constructor services throw `InvalidOperationException` when the service was
 * not supplied.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

using Allevik.Platform.Application.PreAccounting;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, ReportDataCatalog catalog, InvoiceEditorService? dispatches = null, IConfiguration? configuration = null, AccountingVoucherService? accounting = null, InvoiceEditorService? invoicePrint = null, IConfiguration? invoicePrintConfiguration = null, OrderEditorService? orders = null, CustomerStatementService? statements = null, CustomerGuideReportService? guideReports = null, ChequeReceiptService? cheques = null, RiskAnalysisService? riskAnalysis = null, ChequeWorkspaceService? chequeWorkspace = null, BankService? bankVouchers = null, QuoteContractService? quotes = null, PersonnelService? personnel = null, FixedAssetService? fixedAssets = null, CustomerMenuReportService? customerMenuReports = null, FinanceFiveService? financeFive = null, RestaurantService? restaurant = null, ServiceMaintenanceService? maintenance = null, ProductionRecipeService? production = null, ProductionDocumentService? productions = null, ProductionCostingService? costing = null, DekontService? dekont = null) : IReportSnapshotSource
{
    /// <summary>
    /// Runs the rule check first, then loads the menu so `AktifKullanici` and `SirketNo` are set.
    /// The user needs both company use and "Oku" customer permission on the program chosen by
    /// `input.Type`. The hidden-visibility flag is checked only after the access scope has been
    /// fetched.
    /// </summary>
    private async Task<CustomerAccess> ChequeListAccess(
        ReportPrintFilter input, CancellationToken ct)
    {
        ChequeListReportRules.Validate(input);
        await menu.YukleAsync(ct);
        // With no active user after loading, the request is denied rather than treated as
        // anonymous.
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var program = ChequeListReportRules.Program(input.Type);
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(
            user, menu.SirketNo, ct, program);
        var flags = await BooksBankFlags(ct);
        // Only the exact value "hidden" needs the `HiddenUsage` flag; any other visibility passes
        // this check.
        if (input.Visibility == "hidden" && !flags.HiddenUsage)
            throw new ErpAccessDeniedException();
        return access;
    }
    /// <summary>
    /// Builds a throwaway filter dated today so the same validation and permission checks run
    /// without a real request; the access it returns is ignored. The flags are read again
    /// afterwards for the returned object.
    /// </summary>
    private async Task<object> ChequeListOptions(int type, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        await ChequeListAccess(new(6, type, 0, false, null, 1, today, today, null, 0, 0, "all",
            null, null, null, false, 0, 0, 0m, null, null, null, true, false, false, 0, false, 0,
            null, null, null, null, [], 0, null, false,
            null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null, null, 0), ct);
        var flags = await BooksBankFlags(ct);
        // `canShowGizliBelge` mirrors `HiddenUsage` and `canShowDetayliBelge` mirrors
        // `HiddenCompanies`, so both reflect the same flags the access check used.
        return new { canShowGizliBelge = flags.HiddenUsage,
            canShowDetayliBelge = flags.HiddenCompanies };
    }
    /// <summary>
    /// Takes the access already computed by `Demand` and hands it to the workspace service; a
    /// missing service becomes `InvalidOperationException`.
    /// </summary>
    private async Task<ReportDataSnapshot> ChequeList(ReportPrintFilter input,
        CustomerAccess access, CancellationToken ct) => chequeWorkspace is null
            ? throw new InvalidOperationException("Çek raporu servisi bulunamadı.")
            : await chequeWorkspace.List(input, access, catalog, ct);
	/// <summary>
	/// Accepts only type 1 with a positive `DocumentId`, `CustomerId` 0, and all four id arrays
	/// null or empty (`is not { Length: &gt; 0 }` matches both). For example, Type 1, DocumentId 5,
	/// CashIds [] returns; adding CashIds [3] throws.
	/// </summary>
	private static void ValidateCompanyCardFilter(ReportPrintFilter input)
	{
		if (input.Type == 1 && input.DocumentId > 0 && input.CustomerId == 0 &&
			(input.CashIds is not { Length: > 0 }) &&
			(input.MaterialIds is not { Length: > 0 }) &&
			(input.ProjectIds is not { Length: > 0 }) &&
			(input.Departments is not { Length: > 0 })) return;
		throw new ArgumentException(
			"Toplam ekstre için tek kredi kartı, vade aralığı ve belge görünümü seçin.");
	}
	/// <summary>
	/// Reads the user's hidden-document flag and the company's names and display flag from the
	/// system connection, then queries the company connection through the credit-card read store.
	/// </summary>
	private async Task<ReportDataSnapshot> CompanyCardStatement(
		ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
	{
		catalog.VerifyCompanyCardSources();
		await using var system = menu.SistemBaglantisiOlustur();
		await system.OpenAsync(ct);
		var user = menu.AktifKullanici!;
		// `Single()` throws unless exactly one user row matches the active user's id.
		var flag = (await SqlRowReader.Read(system, null,
			"SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
			settings.CommandTimeoutSeconds, ct,
			("@id", user.Id))).Single();
		var company = (await SqlRowReader.Read(system, null,
			"""
			SELECT Adi,TicariUnvani,GizliBelgeYapisiFiiliGercekSeklindeOlsun
			FROM dbo.Sirketler WHERE ID=@id
			""", settings.CommandTimeoutSeconds, ct,
			("@id", menu.AktifSirket.Id))).Single();
		await using var scope = menu.SirketBaglantisiOlustur();
		await scope.OpenAsync(ct);
		var store = new CompanyCreditCardReadStore(scope, new(menu.SirketNo,
				menu.AktifSirket.Id, user.Id, user.DisplayName, access),
			settings.CommandTimeoutSeconds,
			user.Admin || flag["GizliBelgeKullanimi"] is bool hidden && hidden);
		// `From` and `To` must be set here, because `.Value` on an empty `DateOnly?` throws; both
		// become midnight `DateTime`s.
		var rows = await store.TotalStatement(input.DocumentId, input.From!.Value.ToDateTime(TimeOnly.MinValue),
			input.To!.Value.ToDateTime(TimeOnly.MinValue), input.Visibility, company["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] is bool showHidden && showHidden,
			Convert.ToString(company["Adi"]) ?? "", Convert.ToString(company["TicariUnvani"]) ?? "", ct);
		// The catalog check runs both before and after the store query.
		catalog.VerifyCompanyCardSources();
		// The same name serves as the report and table name, paired with the free-form report
		// layout name.
		return new("KrediKartiToplamExtre", "KrediKartiToplamExtre", "XtraReportBosSerbestRapor",
			[catalog.Table("KrediKartiToplamExtre", "KrediKartiToplamExtre", rows)]);
	}
	/// <summary>
	/// Throws `InvalidOperationException` when no `DekontService` was injected.
	/// </summary>
	private DekontService DekontPrintService() => dekont ?? throw new InvalidOperationException("Dekont baskı servisi bulunamadı.");
	/// <summary>
	/// Creates a new listing service on each call, falling back to an empty configuration when none
	/// was injected.
	/// </summary>
	private InvoiceListingService InvoiceReports() => new(menu, identities, settings,
		configuration ?? new ConfigurationBuilder().Build());
	/// <summary>
	/// The fixed-asset, personnel and quote prints each throw `InvalidOperationException` when
	/// their service is absent.
	/// </summary>
	private Task<ReportDataSnapshot> FixedAssetPrint(ReportPrintFilter input, CancellationToken ct) =>
		(fixedAssets ?? throw new InvalidOperationException("Demirbaş servisi bulunamadı.")).CustodyPrint(input, catalog, ct);
	private Task<ReportDataSnapshot> PersonnelPrint(ReportPrintFilter input, CancellationToken ct) =>
		(personnel ?? throw new InvalidOperationException("Personel servisi bulunamadı.")).Print(input, ct);
	private Task<ReportDataSnapshot> QuotePrint(ReportPrintFilter input, CancellationToken ct) =>
		(quotes ?? throw new InvalidOperationException("Teklif servisi bulunamadı.")).Print(
			input.Type == 2 ? "sales" : "purchases", input.DocumentId, catalog, ct);
	/// <summary>
	/// Cooperative and budget services are built per call with the same empty-configuration
	/// fallback.
	/// </summary>
	private Task<ReportDataSnapshot> CooperativePrint(ReportPrintFilter input, CancellationToken ct) =>
		new CooperativeService(menu, identities, settings, configuration ?? new ConfigurationBuilder().Build()).Print(input, ct);
	private Task<ReportDataSnapshot> BudgetPrint(ReportPrintFilter input, CancellationToken ct) =>
		new BudgetService(menu, identities, settings, configuration ?? new ConfigurationBuilder().Build()).Print(input, ct);
	private AccountingIncomeService IncomeService() =>
		new(menu, identities, settings, Accounting());

	/// <summary>
	/// Branch order matters: module 38 and the trial-balance modes return before the menu is
	/// loaded. Every later branch assumes `YukleAsync` has already run.
	/// </summary>
	internal async Task<CustomerAccess> Demand(ReportPrintFilter input, CancellationToken ct)
	{
		ReportPrintRules.Validate(input);
		if (input.Module == 38)
			return await DekontPrintService().PrintAccess(input, ct);
		// The trial-balance prints' access is AccountingVoucherService.Context's, which loads the menu itself.
		if (TrialMode(input.Module, input.Type))
			return (await TrialPrint(input, ct)).Context.Access;
		// Computed before the menu loads; the warehouse, guide-report and default paths use its
		// `Program`.
		var mode = ReportDataCatalog.Mode(input.Module, input.Type);
		await menu.YukleAsync(ct);
		if (input.Module == 19 && input.Type == 7)
		{
			await WeighbridgePrint(input, ct);
			// Weighbridge, fixed-asset, cooperative, budget and personnel branches return a fixed
			// `CustomerAccess(true, [], [], [])` once their print has completed.
			return new(true, [], [], []);
		}
		if (OperationalWorkOrderMode(input))
		{
			await OperationalWorkOrderPrint(input, ct);
			// Like several branches below, this runs the print and then returns the scope for a
			// fixed program code.
			return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "5-2-15");
		}
		if (Application.AccountingTransferPrint.IsMode(input.Module, input.Type))
			return (await TransferPrint(input, ct)).Context.Access;
		if (input.Module == 29 && input.Type is 101 or 102)
			return await maintenance!.PrintAccess(input, ct);
		if (input.Module == 45)
		{
			// The snapshot is built first, so its errors surface before the restaurant "jobs"
			// access is read.
			await restaurant!.Snapshot(input, ct);
			return (await restaurant.Access("jobs", "Oku", ct)).Access;
		}
		if (input.Module == 26)
		{
			await SalesContractPrint(input, ct);
			return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "14-5-4");
		}
		if (input.Module == 30) return await SlaughterReports().Access(input.Type, ct);
		if (input.Module == 3 && input.Type == 203)
			return await InvoiceReports().Access(InvoiceListingService.PrintFilter(input).Program, ct);
		if (input.Module == 3 && input.Type == 104) return (await ReceivedOrderAccess(input, ct)).Context.Access;
		if (input.Module == 3 && input.Type == 103) return (await SalesRepresentativeAccess(input, ct)).Context.Access;
		if (input.Module == 24 && input.Type == 7)
		{
			await FinancePrint(input, ct);
			return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-3-11");
		}
		if (WarehousePrintMode(input))
		{
			// The scope is fetched once and passed into the warehouse print, which is then
			// returned unchanged.
			var warehouseAccess = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, mode.Program);
			await WarehousePrint(input, warehouseAccess, ct);
			return warehouseAccess;
		}
		if (input.Module == 10)
		{
			await FixedAssetPrint(input, ct);
			return new(true, [], [], []);
		}
		if (input.Module == 39)
		{
			await CooperativePrint(input, ct);
			return new(true, [], [], []);
		}
		if (input.Module == 34)
		{
			await BudgetPrint(input, ct);
			return new(true, [], [], []);
		}
		if (input.Module == 1 && input.MaterialStock is not null)
			return await ClassicMaterialsAccess(input, ct);
		if (input.Module == 18)
		{
			await PersonnelPrint(input, ct);
			return new(true, [], [], []);
		}
		if (input.Module == 99 && input.Type == 102)
		{
			await IncomeService().Print(input, ct);
			return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo,
				ct, "13-1-5");
		}
		// Module 11 types 2, 8 (above), 7, 10 and 12 return early, so the single-voucher rule below
		// applies only to the remaining module 11 types.
		if (input.Module == 11 && input.Type == 7)
			return await Statements().Demand(input, ct);
		if (input.Module == 11 && input.Type == 10)
		{
			await BalancePlanReport(input, ct);
			return (await BalancePlanService().Access("Oku", ct)).Access;
		}
		if (input.Module == 11 && input.Type == 12)
		{
			// A balance request with `Hidden` == 2 also needs the hidden-document right returned
			// by the balance service for program 4-3-32.
			var balance = BalancePrintInput(input);
			var (balanceAccess, hidden) = await BalanceService().Access(ct, "4-3-32");
			if (balance.Hidden == 2 && !hidden) throw new ErpAccessDeniedException();
			return balanceAccess;
		}
		if (ChequeListReportRules.IsMode(input.Module, input.Type)) return await ChequeListAccess(input, ct);
		if (BankBalanceMode(input.Module, input.Type)) return await BankStatusAccess(input, ct);
		if (BooksBankMode(input.Module, input.Type))
			return await BooksBankAccess(input, ct, false);
		if (input.Module == 46)
		{
			await RiskAnalysis().Report(input, ct);
			return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo,
				ct, RiskAnalysisService.PrintProgram(input));
		}
		if (input.CustomerMenu is not null)
		{
			CustomerMenuPrint(input);
			return await MenuReports().Access(input.CustomerMenu.Mode, ct);
		}
		// These two combinations are valid only with `CustomerMenu` set, which returned above;
		// reaching here means the menu filters were not chosen.
		if ((input.Module == 2 && input.Type == 2) ||
			(input.Module == 3 && input.Type == 105))
			throw new ArgumentException(
				"Önce cari menü raporu filtrelerini seçin.");
		if (CustomerGuideReportService.PrintMode(input.Module, input.Type) is not null)
		{
			await GuideReports().Read(CustomerGuideReportService.Filter(input), ct);
			return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, mode.Program);
		}
		if (input.Module == 2 && input.Type is 5 or 6 or 11)
		{
			var filter = CustomerOpenAccountsRules.FromPrint(input);
			return await OpenAccounts().Access(filter.Mode, ct);
		}
		// Module 4 types other than 2, 3 and 4 select a cash box, so `DocumentId` must be 0; for
		// example, type 1 with `DocumentId` 7 throws.
		if (input.Module == 4 && input.Type is not (2 or 3 or 4) && input.DocumentId != 0)
			throw new ArgumentException("Kasa ekstresi/bakiye raporunda kasa seçimi kullanılır; fiş filtresi geçersiz.");
		// Evaluated before the module 9 branches, so its lookup runs for them too.
		var accountingProgram = await InvoiceAccountingProgram(input, ct);
		if (input.Module == 9 && input.Type is 11 or 12) { await TreeWorkOrderPrint(input, ct); return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "5-2-12"); }
		if (input.Module == 9 && input.Type is 6 or 13) { await WorkOrderPrint(input, ct); return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "5-2-1"); }
		if (input.Module == 9 && input.Type == 5) { await costing!.Print(input, ct); return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "5-2-4"); }
		if (input.Module == 9 && input.Type == 7) { await productions!.Print(input, ct); return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "5-2-2"); }
		if (input.Module == 9) { await production!.Print(input, catalog, ct); return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, ProductionRecipeService.Program(ProductionRecipeService.PrintKind(input))); }
		// The program is picked in this order: `RetailLabelProgram`, then `accountingProgram`. For
		// module 3 types 1 and 2 it is next the invoice's professional print program, which falls
		// back to `mode.Program` when null. For module 3 types 3 and 4 it is the dispatch program;
		// otherwise it is `mode.Program`.
		var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct,
			input.RetailLabelProgram ?? accountingProgram ?? (input.Module == 3 &&
			input.Type is 1 or 2
			? (await invoicePrint!.ProfessionalPrintProgram(
				input.DocumentId, ct)) : null) ?? (input.Module == 3 && input.Type is 3 or 4
			? await DispatchPrintProgram(input, ct) : mode.Program));
		if (input.Module == 4 && input.Type is 3 or 4) await CashReceipt(input, access, ct);
		// Permission for 4-1-4 is checked, but its returned scope is discarded; the 4-2-2 read
		// right is then required unless the mode program is already 4-2-2.
		if (input.Module == 4)
			await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo,
				ct, "4-1-4");
		if (input.Module == 4 && mode.Program != "4-2-2" && !await identities.CustomerPermission(menu.AktifKullanici!, "Oku", ct, "4-2-2"))
			throw new ErpAccessDeniedException();
		// Unless access is unrestricted, every requested department must be in the user's set. For
		// example, allowed [A,B] with request [A,C] is denied.
		if (input.Departments is { Length: > 0 } && !access.Unrestricted &&
			input.Departments.Any(department => !access.Departments.Contains(department)))
			throw new ErpAccessDeniedException();
		if (input.Module == 2 && input.Type == 1)
			await (statements ?? throw new InvalidOperationException("Cari ekstre servisi bulunamadı.")).DemandReport(input, ct);
		if (input.Module == 1) MaterialIds(input);
		if (input.Module == 8) ValidateCompanyCardFilter(input);
		// A module 11 print must name one positive voucher id, keep every other filter empty, and
		// use visibility "all".
		if (input.Module == 11 && (input.DocumentId <= 0 || input.CashIds is { Length: > 0 } ||
			input.MaterialIds is { Length: > 0 } || input.CustomerId != 0 ||
			input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
			input.Visibility != "all"))
			throw new ArgumentException("Muhasebe fişi baskısında tek fiş seçin; ek filtre ile kısmi mali fiş üretilemez.");
		if (input.Module == 11)
		{
			// With no accounting program, the voucher is opened as for editing; otherwise only its
			// rows are read under that program.
			if (accountingProgram is null) await Accounting().Open(input.DocumentId, forEdit: true, needsAdmin: false, ct);
			else await Accounting().PrintRows(input.DocumentId, ct, accountingProgram);
		}
		// Invoice prints (module 3, types 1 and 2) follow the same single-document rule before the
		// invoice access check.
		if (input.Module == 3 && input.Type is 1 or 2 &&
			(input.DocumentId <= 0 || input.CashIds is { Length: > 0 } ||
			input.MaterialIds is { Length: > 0 } || input.CustomerId != 0 ||
			input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
			input.Visibility != "all"))
			throw new ArgumentException("Fatura baskısında tek belge seçin; kısmi mali çıktı üretilemez.");
		if (input.Module == 3 && input.Type is 1 or 2)
			await InvoicePrintAccess(input, ct);
		// Dispatch prints need a positive id and no cash or material ids; customer, project and
		// department filters are not checked here.
		if (input.Module == 3 && input.Type is 3 or 4 &&
			(input.DocumentId <= 0 || input.CashIds is { Length: > 0 } ||
			input.MaterialIds is { Length: > 0 }))
			throw new ArgumentException("Yazdırılacak tek bir irsaliye seçin.");
		if (input.Module == 3 && input.Type is 3 or 4) await DispatchPrintAccess(input, ct);
		// Quotes also reject the pending-only filter, which the invoice and voucher rules do not
		// check.
		if (input.Module == 14 && (input.DocumentId <= 0 || input.CashIds is { Length: > 0 } ||
			input.MaterialIds is { Length: > 0 } || input.CustomerId != 0 ||
			input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
			input.Visibility != "all" || input.PendingOnly))
			throw new ArgumentException("Teklif baskısında tek belge seçin; ek filtre kullanılamaz.");
		if (input.Module == 14) await QuotePrint(input, ct);
		if (input.Module == 5 && (input.DocumentId <= 0 || input.CashIds is { Length: > 0 } ||
			input.MaterialIds is { Length: > 0 } || input.CustomerId != 0 ||
			input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
			input.Visibility != "all"))
			throw new ArgumentException("Sipariş baskısında tek belge seçin; ek filtre kullanılamaz.");
		// Orders follow the single-document rule and are then checked by the order print scope.
		if (input.Module == 5) await OrderPrintScope(input, ct);
		// These final prints run after all rule checks; export and lot prints receive the computed
		// scope.
		if (input.Module == 7 && input.Type is 3) await BankVouchers().VoucherPrint(input, ct);
		if (input.Module == 22) await ExportPrint(input, access, ct);
		if (input.Module == 19) await LotPrint(input, access, ct);
		if (input.Module == 6) await ChequeReport(input, ct);
		return access;
	}
	/// <summary>
	/// Shared by voucher printing and by recording a finished bank-voucher print.
	/// </summary>
	private BankService BankVouchers() => bankVouchers ?? throw new InvalidOperationException("Banka fişi servisi bulunamadı.");
	internal Task RecordBankVoucherPrint(ReportPrintFilter input, ReportDataSnapshot snapshot, CancellationToken ct) => BankVouchers().RecordVoucherPrint(input, snapshot, ct);
	/// <summary>
	/// Records a completed risk-analysis print through the same service used in `Demand`.
	/// </summary>
	internal Task RecordRiskPrint(ReportPrintFilter filter, CancellationToken ct) => RiskAnalysis().RecordPrint(filter, ct);
}
