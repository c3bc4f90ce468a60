/*
 * Handles bank vouchers that pay a loan (type 10) or a credit card (type 13). It loads and
 * authorizes the paid account, checks a line before saving and spreads the paid amount over open
 * installments or card spends. It also checks a stored voucher's movements against its allocations
 * and undoes those allocations on reversal. Reads take UPDLOCK,HOLDLOCK, so the rows they touch
 * stay locked inside the class's transaction. Loan amounts are matched in foreign currency
 * (DovizTutar), card amounts in local currency (Tutar/Amount).
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class BankVoucherStore {
	/// <summary>
	/// Loads the loan (type 10, table Kredi) or the card (any other type, table KrediKartlari) for
	/// the bank's company and locks it. A missing row raises access denied, as does a loan outside
	/// the user's departments or a card whose authority code fails. The linked bank account is then
	/// passed to Account with false before the row is returned.
	/// </summary>
	private async Task<Dictionary<string, object>> PaymentAccount(
		int type, int id, CancellationToken ct) {
		string table = type == 10 ? "Kredi" : "KrediKartlari";
		var rows = await Rows(
			$"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
			ct, ("@id", id), ("@company", Bank.Company));
		var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
		if (type == 10 && !context.Department(row.GetValueOrDefault("BolumKodu"))
			|| type == 13 && !context.Code(row.GetValueOrDefault("YetkiKodu"))) {
			throw new ErpAccessDeniedException();
		}
		await Account(I(row, "BankaHesapId"), false, ct);
		return row;
	}

	/// <summary>
	/// A voucher id of zero or less (an unsaved voucher) yields no rows. Loan rows come through
	/// LoanPaymentRows, which narrows each paid amount to this voucher. Card rows are the spends
	/// whose OdemeBankaFisId points at the voucher.
	/// </summary>
	private async Task<List<Dictionary<string, object>>> PaymentRows(
		int type, int voucher, CancellationToken ct)
		=> voucher <= 0
			? []
			: type == 10
				? await LoanPaymentRows(voucher, ct)
				: await Rows(
					"SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) "
					+ "WHERE OdemeBankaFisId=@id ORDER BY ID",
					ct, ("@id", voucher));

	/// <summary>
	/// Other types give an empty array. Otherwise the array holds the payment rows first, then each
	/// distinct loan or card row in ascending id order, then the graph of each distinct linked fee
	/// invoice.
	/// </summary>
	private async Task<object[]> PaymentGraph(
		Dictionary<string, object> header, List<Dictionary<string, object>> items,
		CancellationToken ct) {
		int type = I(header, "Turu");
		if (type is not (10 or 13)) {
			return [];
		}
		var result = new List<object> {
			await PaymentRows(type, I(header, "ID"), ct)
		};
		foreach (int id in items.Select(r => I(r,
			type == 10 ? "KrediId" : "KrediKartiId"))
			.Where(id => id > 0).Distinct().Order()) {
			result.Add(await PaymentAccount(type, id, ct));
		}
		foreach (int id in items.Select(h => I(h, "KrediMasrafOdemeFaturasi"))
			.Where(id => id > 0).Distinct()) {
			result.Add(await InvoiceStore().LinkedGraph(id, transaction, ct));
		}
		return result.ToArray();
	}

	/// <summary>
	/// Types other than 10 and 13 must carry no loan, card or plan link on any movement.
	/// </summary>
	private async Task GuardPaymentExisting(
		Dictionary<string, object> header, List<Dictionary<string, object>> items,
		CancellationToken ct) {
		int type = I(header, "Turu");
		if (type is not (10 or 13)) {
			if (items.Any(h => I(h, "KrediId") > 0 || I(h, "KrediKartiId") > 0
				|| I(h, "KrediOdemePlanıd") > 0)) {
				throw new CardRuleException("Kredi/kart bağlantısı kaynak modüle ait.");
			}
			return;
		}
		// A fee header is loan-only.
		var expenseIds = items.Select(h => I(h, "KrediMasrafOdemeFaturasi"))
			.Where(id => id > 0).Distinct().ToArray();
		// A fee invoice is allowed only on a loan, and only one per voucher.
		if (expenseIds.Length > 1 || type == 13
			&& expenseIds.Length != 0) {
			throw new CardRuleException("Kredi masraf bağlantıları tutarsız.");
		}
		// Loan: at most debit/virman fee/credit. Card: exactly debit/credit.
		if (items.Count != (I(header, "Durumu") == 0
			? expenseIds.Length == 0 ? 2 : 3 : 0)) {
			throw new CardRuleException("Ödeme fişinin çift hareketi uyuşmuyor.");
		}
		if (items.Count > 0) {
			// Exactly one non-virman row (the main side) and exactly one virman row carrying the
			// account id (the counter side) are required. On a loan, a third virman row without
			// KrediId is the fee row.
			if (items.Count(r => !B(r, "VirmanSatirHareketi")) != 1
				|| items.Count(r => B(r, "VirmanSatirHareketi")
					&& I(r, type == 10
						? "KrediId" : "KrediKartiId") > 0) != 1) {
				throw new CardRuleException("Ödeme karşı hareketinin sayısı tutarsız.");
			}
			var main = items.SingleOrDefault(r => !B(r, "VirmanSatirHareketi"));
			var counter = items.SingleOrDefault(r => B(r, "VirmanSatirHareketi")
				&& I(r, type == 10
					? "KrediId" : "KrediKartiId") > 0);
			if (main == null || counter == null) {
				throw new CardRuleException("Ödeme karşı hareketi bulunamadı.");
			}
			string key = type == 10 ? "KrediId" : "KrediKartiId";
			var account = await PaymentAccount(type, I(main, key), ct);
				// The main side is credit-only and the virman rows are debit-only. The main credit
				// must equal the sum of their debits, in both local and foreign amounts. For
				// example, a main Alacak of 1000 is valid against virman debits of 900 and 100.
				if (I(counter, key) != I(main, key)
					|| I(counter, "BankaId") != I(account, "BankaHesapId")
					|| N(main, "Borc") != 0m || N(counter, "Alacak") != 0m
					|| N(main, "Alacak") != items.Where(h => B(h, "VirmanSatirHareketi"))
						.Sum(h => N(h, "Borc"))
					|| N(main, "DovizTutar") != items.Where(h => B(h, "VirmanSatirHareketi"))
						.Sum(h => N(h, "DovizTutar"))
					|| items.Any(r => I(r, "CariId") > 0 || I(r, "DbsKayitId") > 0
						|| N(r, "Komisyon") != 0m)) {
				throw new CardRuleException("Ödeme hareketlerinin hesap/tutar ilişkileri uyuşmuyor.");
			}
		}
		foreach (int id in expenseIds) {
			var invoice = await InvoiceStore().GuardLinked(id, I(header, "ID"), transaction, ct);
			// This picks the fee row: the virman row with no loan id. Its debit and bank account
			// must match the invoice total and bank account.
			var main = items.Single(h => B(h, "VirmanSatirHareketi") && I(h, "KrediId") == 0);
			if (N(main, "Borc") != N(invoice.Invoice, "GenelToplam")
				|| I(main, "BankaId") != I(invoice.Invoice, "BankaId")) {
				throw new CardRuleException("Kredi hizmet faturası tutarı/hesabı uyuşmuyor.");
			}
		}
		var plan = await PaymentRows(type, I(header, "ID"), ct);
		if (items.Count > 0) {
			var main = items.Single(r => !B(r, "VirmanSatirHareketi"));
			// A card voucher with no spend rows skips this check, but a loan must always sum its
			// installment allocations to the main DovizTutar.
			if (type == 10 || plan.Count > 0) {
				if (plan.Sum(r => N(r, "OdenenTutar"))
					!= (type == 10 ? N(main, "DovizTutar") : N(main, "Tutar"))) {
					throw new CardRuleException("Ödeme dağılım toplamı banka hareketiyle uyuşmuyor.");
				}
			}
		}
		IEnumerator<Dictionary<string, object>> rows = plan.GetEnumerator();
		while (rows.MoveNext()) {
			var row = rows.Current;
			// A loan's fee flag must match whether the voucher has a fee invoice. A card spend
			// that is approved or paid from a cash box is treated as protected.
			if ((type == 10 && (S(row, "SirketKodu") != Bank.Company
				|| !context.Department(row.GetValueOrDefault("BolumKodu"))
				|| B(row, "HizmetFaturasiOlustu") != (expenseIds.Length != 0)))
				|| (type == 13 && (B(row, "Onaylandi")
				|| I(row, "OdemeKasaId") > 0))) {
				throw new CardRuleException("Ödeme planı korunmuş veya başka kayda bağlı.");
			}
			// OdenenTutar here is this voucher's share; on loans it is overlaid by
			// LoanPaymentRows. It must be positive and at most the installment or spend amount.
			if (N(row, "OdenenTutar") <= 0m
				|| N(row, "OdenenTutar") > N(row, type == 10
					? "TaksitTutari" : "Tutar")) {
				throw new CardRuleException("Ödeme planı bağlantısı tutarsız.");
			}
			int accountId = I(row, type == 10 ? "KrediId" : "KrediKartId");
			// With no movements, any remaining plan row fails this check.
			if (!items.Any(h => I(h, type == 10
				? "KrediId" : "KrediKartiId") == accountId)) {
				throw new CardRuleException("Ödeme planı farklı hesaba bağlı.");
			}
		}
	}

	private async Task<BankVoucherLine> PreparePayment(
		BankVoucherSave input, BankVoucherLine line, CancellationToken ct) {
		// A null invoicePolicy counts as not allowed.
		if (line.CreateExpenseInvoice && (input.Type != 10
			|| invoicePolicy?.Add != true)) {
			throw new ErpAccessDeniedException();
		}
		// Payment lines may not carry customer, commission, DBS or accounting-account links, nor
		// the other payment kind's ids.
		if (line.CustomerId != 0 || line.Commission != 0m || line.DbsRecordId != 0
			|| line.AccountingAccountId != 0
			|| (input.Type == 10 && line.CardId != 0)
			|| (input.Type == 13
			&& (line.LoanId != 0 || line.LoanPlanId != 0))) {
			throw new ArgumentException("Ödeme fişinin bağlı alanları geçersiz.");
		}
		var account = await PaymentAccount(input.Type, input.Type == 10
			? line.LoanId : line.CardId, ct);
		var counter = await Account(I(account, "BankaHesapId"), true, ct);
		// Only a new voucher (Id 0) is blocked on a closed loan; editing an existing one is not.
		if (input.Type == 10 && input.Id == 0 && B(account, "Kapandi")) {
			throw new CardRuleException("Kapanmış krediye taksit ödemesi yapılamaz. Kredi rehberini yenileyin.");
		}
		if (input.Type == 10 && line.CreateExpenseInvoice
			&& (I(account, "HizmetKartiIdFaiz") <= 0 || I(account, "HizmetKartiIdVergi") <= 0)) {
			throw new CardRuleException("Kredi ödemelerinde hizmet faturası oluşturmak için faiz ve vergi hizmet kartı bilgileri dolu olmalıdır.");
		}
		// The line's own bank must differ from the account's bank. Amount must equal ForeignAmount
		// × Rate exactly: 100 at rate 32.5 needs Amount 3250.
		if (line.BankId == I(counter, "ID") || line.Amount != line.ForeignAmount * line.Rate
			|| line.ForeignAmount <= 0m) {
			throw new ArgumentException("Ödeme hesabı veya kur/tutar ilişkisi geçersiz.");
		}
		if (input.Type == 10
			&& I(account, "DovizTuru") != line.CurrencyId) {
			throw new ArgumentException("Kredi dövizi ile ödeme dövizi aynı olmalıdır.");
		}
		// The counter side reuses the line's currency, rate and foreign amount, so both legs carry
		// the same value.
		return line with {
			CounterBankId = I(counter, "ID"),
			CounterCurrencyId = line.CurrencyId,
			CounterRate = line.Rate,
			CounterForeignAmount = line.ForeignAmount
		};
	}

	private async Task ReversePayments(int type, int voucher, CancellationToken ct) {
		// The invoice link is cleared on all of the voucher's movements before the invoice is
		// cancelled.
		if (type == 10 && voucher > 0) {
			var invoices = await Rows(
				"SELECT DISTINCT KrediMasrafOdemeFaturasi Id FROM dbo.BankaHareketleri "
				+ "WHERE BankaFisId=@id AND KrediMasrafOdemeFaturasi>0", ct, ("@id", voucher));
			foreach (var invoice in invoices) {
				await InvoiceStore().GuardLinked(I(invoice, "Id"), voucher, transaction, ct);
				await Execute("UPDATE dbo.BankaHareketleri SET KrediMasrafOdemeFaturasi=0 "
					+ "WHERE BankaFisId=@id", ct, ("@id", voucher));
				await InvoiceStore().CancelLinked(I(invoice, "Id"), voucher, transaction, ct);
			}
		}
		// Card spends are reset to unpaid and unlinked; loan installments go back through
		// ReverseLoanAllocation.
		foreach (var row in await PaymentRows(type, voucher, ct)) {
			if (type == 10) {
				await ReverseLoanAllocation(row, voucher, ct);
			} else {
				await Execute("UPDATE dbo.KrediKartHarcamaDetay SET OdenenTutar=0,Odendi=0,"
					+ "OdemeBankaFisId=0 WHERE ID=@id", ct, ("@id", I(row, "ID")));
			}
		}
	}

	private async Task<BankInvoiceResult> AllocatePayment(
		BankVoucherSave input, int voucher, BankVoucherLine line, CancellationToken ct) {
		int type = input.Type;
		// Loan lines must always auto-allocate; a card line without it allocates nothing and
		// returns null.
		if (!line.AutoAllocate) {
			if (type == 10) {
				throw new ArgumentException("Kredi taksit dağılımı kapatılamaz.");
			}
			return null;
		}
		// Open items are read oldest due date first, then by id. A loan may be narrowed to one
		// plan row when LoanPlanId is nonzero.
		var rows = type == 10
			? await Rows(
				"SELECT * FROM dbo.KrediOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE KrediId=@id "
				+ "AND SirketKodu=@company AND ISNULL(TaksitTutari,0)>ISNULL(OdenenTutar,0) "
				+ "AND (@plan=0 OR Id=@plan) ORDER BY Vade,Id", ct,
				("@id", line.LoanId), ("@company", Bank.Company), ("@plan", line.LoanPlanId))
			: await Rows(
				"SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE KrediKartId=@id "
				+ "AND ISNULL(Odendi,0)=0 ORDER BY Vade,ID", ct, ("@id", line.CardId));
		// A loan is allocated from the foreign amount, a card from the local amount.
		var plan = BankPaymentRules.Allocate(type == 10
			? line.ForeignAmount : line.Amount, rows.Select(r => new BankPaymentDue(
			I(r, type == 10 ? "Id" : "ID"),
			N(r, type == 10 ? "TaksitTutari" : "Tutar"),
			N(r, "OdenenTutar"))), type == 10);
		decimal interest = 0m, tax = 0m;
		foreach (var allocation in plan) {
				var row = rows.Single(r => I(r, type == 10
					? "Id" : "ID") == allocation.Id);
				if ((type == 10 && !context.Department(row["BolumKodu"])
					|| type == 13
					&& (B(row, "Onaylandi") || I(row, "OdemeBankaFisId") > 0
					|| I(row, "OdemeKasaId") > 0))) {
					throw new CardRuleException("Taksit başka ödemeye/faturaya bağlı veya onaylı.");
				}
				// Interest and tax are summed across all allocated installments for one combined
				// fee invoice.
				if (type == 10 && line.CreateExpenseInvoice) {
					var split = BankServiceInvoiceRules.LoanExpense(allocation.Amount,
						N(row, "TaksitTutari"), N(row, "FaizTutari"), N(row, "VergiTutari"), line.Rate);
					interest += split.Interest; tax += split.Tax;
				}
				if (type == 10) {
					await AddLoanAllocation(row, voucher, allocation.Amount, false, ct);
				} else {
					// A card spend is marked paid with this allocation as its paid amount.
					await Write("KrediKartHarcamaDetay", allocation.Id, new() {
						["OdenenTutar"] = allocation.Amount, ["Odendi"] = true,
						["OdemeBankaFisId"] = voucher
					}, ct, false);
				}
			}
		// No invoice is created unless this is a loan line asking for one and the split produced
		// interest or tax.
		if (type != 10 || !line.CreateExpenseInvoice
			|| interest + tax == 0m) {
			return null;
		}
		if (interest + tax > line.Amount) {
			throw new ArgumentException("Faiz/vergi tutarı ödeme toplamını aşamaz.");
		}
		var loan = await PaymentAccount(10, line.LoanId, ct);
		var expenseLines = new List<BankServiceInvoiceLine>();
		if (interest > 0m) {
			expenseLines.Add(new(I(loan, "HizmetKartiIdFaiz"), interest, 0m, "Hizmet Kredi Faizi"));
		}
		if (tax > 0m) {
			expenseLines.Add(new(I(loan, "HizmetKartiIdVergi"), tax, 0m, "Hizmet Kredi Vergisi"));
		}
		var numbers = await ErpNumbering.Read(connection, transaction, new(Bank.Company,
			Bank.UserId, input.Department, 3, 4), ct, true);
		// The first numbering entry with a non-empty preview supplies the invoice number; if there
		// is none, saving stops.
		var number = numbers.FirstOrDefault(n => !string.IsNullOrEmpty(n.Preview))
			?? throw new CardRuleException("Alınan hizmet faturası için ERP numara şablonu tanımlayın.");
		int warehouse = line.ExpenseWarehouseId;
		// Without a chosen warehouse, the company's warehouse with RehberSira 1 is preferred, then
		// the lowest ID.
		if (warehouse <= 0) {
			var defaults = await Rows("SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID", ct, ("@company", Bank.Company));
			warehouse = I(defaults.FirstOrDefault() ?? new(), "ID");
		}
		var invoice = new BankServiceInvoiceInput(0, 54,
			context.Scope, "", I(loan, "BankaHesapId"), input.Department, warehouse,
			input.Date, number.Preview, number.Mode, number.Id, line.CurrencyId, line.Rate,
			input.Hidden, input.SalespersonId, line.ProjectId, line.ExpenseCostCenterId > 0
			? line.ExpenseCostCenterId : I(loan, "MasrafMerkeziId"),
			S(loan, "Aciklama") + " Kredi Taksidi Faiz/Vergi Masrafları",
			"Kredi Masrafları", [.. expenseLines]);
		// The invoice is created in the same transaction, so it is rolled back with the
		// allocations if a later step fails.
		var result = await InvoiceStore().CreateInTransaction(invoice, transaction, ct);
		// Each allocated installment and its web allocation row for this voucher are flagged as
		// having a fee invoice.
		foreach (var allocation in plan) {
			await Execute("UPDATE dbo.KrediOdemePlani SET HizmetFaturasiOlustu=1 "
				+ "WHERE Id=@id AND SirketKodu=@company; UPDATE dbo.WebLoanPaymentAllocation "
				+ "SET HasExpense=1 WHERE PaymentPlanId=@id AND VoucherId=@voucher "
				+ "AND SirketKodu=@company", ct, ("@id", allocation.Id),
				("@voucher", voucher), ("@company", Bank.Company));
		}
		return result;
	}

	private async Task<List<Dictionary<string, object>>> LoanPaymentRows(
		int voucher, CancellationToken ct)
	{
		// Returns installments whose web allocation names this voucher. It also returns
		// installments whose OdemeBankaHareketId equals the voucher id but which have no web
		// allocation row at all.
		var rows = await Rows("SELECT p.*,a.Amount WebAllocation,a.HasExpense WebExpense\r\n"
			+ "FROM dbo.KrediOdemePlani p WITH(UPDLOCK,HOLDLOCK)\r\n"
			+ "LEFT JOIN dbo.WebLoanPaymentAllocation a WITH(UPDLOCK,HOLDLOCK)\r\n"
			+ "  ON a.PaymentPlanId=p.Id AND a.SirketKodu=p.SirketKodu AND a.VoucherId=@id\r\n"
			+ "WHERE p.SirketKodu=@company AND (a.VoucherId=@id OR\r\n"
			+ "  (p.OdemeBankaHareketId=@id AND NOT EXISTS(SELECT 1 FROM dbo.WebLoanPaymentAllocation x "
			+ "WITH(UPDLOCK,HOLDLOCK) WHERE x.PaymentPlanId=p.Id AND x.SirketKodu=p.SirketKodu)))\r\n"
			+ "ORDER BY p.Id", ct, ("@id", voucher), ("@company", Bank.Company));
		foreach (var row in rows) {
			// The installment's cumulative paid amount is kept as WebTotalPaid. When a web
			// allocation exists, OdenenTutar and the fee flag become this voucher's own values:
			// for example, a total of 500 with a voucher share of 200 becomes OdenenTutar 200 and
			// WebTotalPaid 500.
			row["WebTotalPaid"] = row.GetValueOrDefault("OdenenTutar");
			// Overlay the exact move amount from this voucher; never combine its
			// current web total with it.
			if (row.GetValueOrDefault("WebAllocation") is decimal move) {
				row["OdenenTutar"] = move;
				row["HizmetFaturasiOlustu"] = row["WebExpense"];
			}
		}
		return rows;
	}
}
