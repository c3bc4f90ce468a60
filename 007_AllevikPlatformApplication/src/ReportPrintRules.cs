/*
 * Checks report print filters and builds cash-book rows for printing. Validate first confirms that
 * each optional filter is paired with its own module and type. It hands some of these checks to
 * other rule classes. It then checks general ids, copy counts, dates, visibility and list sizes,
 * and throws ArgumentException on the first failure. Cash runs Validate, then for each account
 * works out an opening balance and produces either a single summary row, one row per movement with
 * a running balance, or a carry-forward row.
 */
namespace Allevik.Platform.Application;

public static class ReportPrintRules
{
    /// <summary>
    /// Returns 23:59:59.099 on the given day, and Cash uses it as the inclusive upper time bound
    /// for movements.
    /// </summary>
    public static DateTime End(DateOnly date)
    {
        var value = date.ToDateTime(TimeOnly.MinValue);
        value = value.AddHours(23);
        value = value.AddMinutes(59);
        value = value.AddSeconds(59);
        return value.AddMilliseconds(99);
    }
    public static void Validate(ReportPrintFilter input)
    {
        // The received-order filter is accepted only for the system reports type under Reports,
        // and only when its code is "2-3-15".
        if (input.ReceivedOrderReport is not null && (input.Module != (int)Module.Reports || input.Type != (int)Report.SystemReports || input.ReceivedOrderReport.Code != "2-3-15"))
        {
            throw new ArgumentException("Alınan sipariş baskı filtresi bu raporda kullanılamaz.");
        }
        // The mode must be exactly "tickets" or "freight", on the weighbridge records form.
        if (input.WeighbridgeMode is not null && (input.Module != (int)Module.WeighbridgeQualityForms || input.Type != (int)WeighbridgeReportForms.WeighbridgeRecords || input.WeighbridgeMode is not ("tickets" or "freight")))
        {
            throw new ArgumentException("Kantar baskı modu geçersiz.");
        }
        if ((input.ProductionCosting is not null || input.ProductionCostingVersion is not null) && (input.Module != (int)Module.ProductionStock || input.Type != (int)Production.UnitCostReport))
        {
            throw new ArgumentException("Üretim maliyet filtresi bu raporda kullanılamaz.");
        }
        // Transfer validation runs when the filter is present or when module and type select the
        // transfer print mode, so that mode is checked even with no filter.
        if (input.AccountingTransfer is not null || AccountingTransferPrint.IsMode(input.Module, input.Type))
            AccountingTransferPrint.Validate(input);
        if (input.InvoiceReport is not null
            && (input.Module != (int)Module.Reports || input.Type != (int)Report.InvoiceReports)) throw new ArgumentException("Fatura raporu filtresi bu modda kullanılamaz.");
        if (input.WorkOrderQuantity.HasValue && (input.Module != (int)Module.ProductionStock || input.Type != (int)Production.WorkOrder)) throw new ArgumentException("Parçalı iş emri miktarı bu raporda kullanılamaz.");
        // Two combinations pass under ProductionStock: type 1–3 with "production" or "cost", or
        // work-order progress or forecast with "operational-work-orders". Type 2 with
        // "operational-work-orders" throws.
        if (input.ProductionKind is not null && (input.Module != (int)Module.ProductionStock || ((input.Type is < 1 or > 3 || input.ProductionKind is not ("production" or "cost"))
            && ((input.Type != (int)Production.WorkOrderProgress && input.Type != (int)Production.WorkOrderForecast) || input.ProductionKind != "operational-work-orders"))))
        {
            throw new ArgumentException("Üretim baskı modu geçersiz.");
        }

        var restaurantPrinter = input.RestaurantPrinter is not null;
        if (restaurantPrinter && (input.Module != (int)Module.Restaurant || input.Type != (int)Restaurant.Printers))
        {
            throw new ArgumentException("Restoran yazıcı filtresi geçersiz.");
        }

        // Slaughter rules run for the slaughter module even when no Slaughter filter is set.
        if (input.Module == (int)Module.SlaughterMeatIndustry || input.Slaughter is not null)
        {
            SlaughterReportRules.Validate(input);
        }

        if (input.RetailLabelProgram is not null &&
            (input.Module != (int)Module.Sales || input.Type != (int)Sales.RetailLabelReport ||
             input.RetailLabelProgram is not ("10-1-2" or "10-2-10")))
        {
            throw new ArgumentException("Perakende etiket raporu kapsamı geçersiz.");
        }
        // Needs a positive DocumentId and 1–500 distinct positive ids on either budget movements
        // type. For example, [4, 4] fails the Distinct count check.
        if (input.BudgetMovementIds is not null &&
            (input.Module != (int)Module.Budget ||
             input.Type is not (int)BudgetReport.BudgetMovements and not (int)BudgetReport.BudgetMovementsLog || input.DocumentId <= 0 ||
             input.BudgetMovementIds.Length is < 1 or > 500 || input.BudgetMovementIds.Any(id => id <= 0) ||
             input.BudgetMovementIds.Distinct().Count() != input.BudgetMovementIds.Length))
        {
            throw new ArgumentException("Bütçe hareket baskısı seçimi geçersiz.");
        }
        // Up to seven distinct codes from 0–6. An empty array passes when module and type match.
        if (input.BankAccountTypes is not null && (input.Module != (int)Module.Bank || input.Type != (int)CashBank.BankAccounts
            || input.BankAccountTypes.Length > 7 || input.BankAccountTypes.Any(t => t is < 0 or > 6) || input.BankAccountTypes.Distinct().Count() != input.BankAccountTypes.Length))
            throw new ArgumentException("Banka hesap türü filtresi geçersiz.");
        // Only a non-empty array is checked, so an empty custody list is accepted on any report.
        if (input.FixedAssetCustodyIds is { Length: > 0 } && (input.Module != (int)Module.Assets
            || input.Type is not ((int)Asset.Custody or (int)Asset.CustodyFilter)
            || input.FixedAssetCustodyIds.Any(id => id <= 0)
            || input.FixedAssetCustodyIds.Distinct().Count() != input.FixedAssetCustodyIds.Length))
            throw new ArgumentException("Demirbaş zimmet baskısı seçimi geçersiz.");

        if (input.PersonnelProgram is not null && (input.Module != (int)Module.Personeller || !PersonnelRules.Programs.Contains(input.PersonnelProgram)))
        {
            throw new ArgumentException("Personel rapor menüsü geçersiz.");
        }
        if (input.Balance is not null)
        {
            if (input.Module != (int)Module.PreAccounting || input.Type != (int)PreAccountingReport.BalanceSheet)
            {
                throw new ArgumentException("Bilanço filtresi bu raporda kullanılamaz.");
            }
            // Once the filter is confirmed to belong to the balance sheet, its own fields are
            // checked by the balance rules.
            PreAccounting.PreAccountingBalanceRules.Validate(input.Balance);
        }

        if (input.MobileCollectionIds is not null && (input.Module != (int)Module.SalesCashAccounting || input.Type != (int)SalesCash.MobileCollectionBordero
            || input.MobileCollectionIds.Length is < 1 or > 500 || input.MobileCollectionIds.Any(i => i <= 0) || input.MobileCollectionIds.Distinct().Count() != input.MobileCollectionIds.Length))
            throw new ArgumentException("Tahsilat bordrosu için 1–500 farklı kayıt seçin.");
        // Cheque statuses and a non-zero sort are rejected outside the cheque list mode.
        if (!ChequeListReportRules.IsMode(input.Module, input.Type) && (input.ChequeStatuses is not null || input.ChequeSort != 0)) throw new ArgumentException("Çek listesi filtreleri bu rapor modunda kullanılamaz.");
        // The result is discarded. The call is made only so that an invalid open-accounts filter
        // throws here.
        if (input.OpenAccounts is not null) _ = CustomerOpenAccountsRules.FromPrint(input);
        // Applies only to a non-empty list: at most 100 distinct positive ids, on cheque entry or
        // the cheque/note report.
        if (input.ChequeIds is { Length: > 0 } && (input.Module != (int)Module.ChequeNote ||
            input.Type is not ((int)ChequeNote.ChequeEntry) and not (int)ChequeNote.CheckNoteReport || input.ChequeIds.Length > 100 ||
            input.ChequeIds.Any(id => id <= 0) || input.ChequeIds.Distinct().Count() != input.ChequeIds.Length))
            throw new ArgumentException("Matbu çıktı için en fazla 100 farklı çek/senet seçin.");

        // The general checks come after the filter-specific ones, so a request that fails both
        // gets the specific message.
        if (input.Module <= 0 || input.Type <= 0 || input.LayoutId < 0 || input.DocumentId < 0 || input.CustomerId < 0 ||
            input.Copies is < 1 or > 999)
        {
            throw new ArgumentException("Rapor, belge, tasarım veya kopya sayısı geçersiz.");
        }
        // Both dates are required, From must not come after To, and To may not be
        // DateOnly.MaxValue.
        if (input.From is null || input.To is null || input.From.Value.Year < 1753 || input.From > input.To || input.To == DateOnly.MaxValue)
        {
            throw new ArgumentException("Geçerli bir başlangıç ve bitiş tarihi seçin.");
        }
        // Visibility must be one of the three literals. Each id or department list is optional but
        // capped in size, and its entries must be positive or non-blank and at most 100
        // characters.
        if (input.Visibility is not ("all" or "normal" or "hidden") ||
            input.CashIds?.Length > 100 || input.CashIds?.Any(i => i <= 0) == true ||
            input.ProjectIds?.Length > 500 || input.ProjectIds?.Any(i => i <= 0) == true ||
            input.Departments?.Length > 500 || input.Departments?.Any(d => string.IsNullOrWhiteSpace(d) || d.Length > 100) == true ||
            input.MaterialIds?.Length > 1000 || input.MaterialIds?.Any(i => i <= 0) == true)
        {
            throw new ArgumentException("Rapor filtreleri geçersiz.");
        }
    }
    public static List<Dictionary<string, object?>> Cash(ReportPrintFilter filter, IEnumerable<CashReportAccount> accounts, IEnumerable<CashReportMovement> movements)
    {
        Validate(filter);
        // Only the cash book and cash book balance types under CashBankSafe reach the row
        // building.
        if (filter.Module != (int)Module.CashBankSafe || filter.Type is not ((int)CashBank.CashBook or (int)CashBank.CashBookBalance))
            throw new ArgumentException("Kasa rapor türü geçersiz.");
        // From is inclusive from midnight, and until covers the whole of the To day.
        var from = filter.From!.Value.ToDateTime(TimeOnly.MinValue);
        var until = End(filter.To!.Value);
        var rows = new List<Dictionary<string, object?>>();
        // Builds the columns shared by every row for an account, and always leaves the filter text
        // empty.
        Dictionary<string, object?> Row(CashReportAccount account, decimal opening, decimal closing) => new()
        {
            ["KasaKodu"] = account.Code,
            ["KasaAdi"] = account.Name,
            ["AcilisBakiyesi"] = opening,
            ["KapanisBakiyesi"] = closing,
            ["RaporTarihleri"] = filter.From!.Value.ToString("dd.MM.yyyy") + " / " + filter.To!.Value.ToString("dd.MM.yyyy"),
            ["RaporFiltreleri"] = "",
            ["DovizTuru"] = account.CurrencyName,
            ["KasaDovizTurKodu"] = account.Currency
        };
        // Ordinal code order, then Id, keeps account order stable across cultures and duplicate
        // codes.
        foreach (var account in accounts.OrderBy(a => a.Code, StringComparer.Ordinal).ThenBy(a => a.Id))
        {
            // Sorting by date then Id gives a deterministic running balance when movements share a
            // timestamp.
            var all = movements.Where(m => m.CashId == account.Id && m.Date <= until).OrderBy(m => m.Date).ThenBy(m => m.Id).ToArray();
            // The project filter narrows only the in-range rows. The opening balance ignores
            // projects.
            var inRange = all.Where(m => m.Date >= from &&
                (filter.ProjectIds is not { Length: > 0 } || (m.ProjectId is int project && filter.ProjectIds.Contains(project)))).ToArray();
            var opening = all.Where(m => m.Date < from).Sum(m => m.Debit - m.Credit);
            // With opening 100 and in-range debit 50 and credit 20, the balance report closes at
            // 130. The cash book instead sums every movement up to until, without the project
            // filter.
            var closing = filter.Type == (int)CashBank.CashBookBalance ? opening + inRange.Sum(m => m.Debit - m.Credit) : all.Sum(m => m.Debit - m.Credit);
            var running = opening;
            if (filter.Type == (int)CashBank.CashBookBalance)
            {
                // Adds one summary row per account, holding the in-range debit and credit totals
                // and the closing balance, dated on the To day.
                void Add(Dictionary<string, object?> r)
                {
                    r["Borc"] = inRange.Sum(m => m.Debit); r["Alacak"] = inRange.Sum(m => m.Credit); r["YuruyenBakiye"] = r["Tutar"] = closing;
                    r["Tarih"] = filter.To!.Value.ToDateTime(TimeOnly.MinValue);
                    rows.Add(r);
                }
                Add(Row(account, opening, closing));
            }
            else
            {
                foreach (var m in inRange)
                {
                    running += m.Debit - m.Credit;
                    var values = Row(account, opening, closing);
                    // Extra movement fields are copied first, so the standard keys set afterwards
                    // override any field with the same name.
                    foreach (var pair in m.Fields) values[pair.Key] = pair.Value;
                    values["Tarih"] = m.Date; values["Borc"] = m.Debit; values["Alacak"] = m.Credit; values["Tutar"] = m.Total; values["YuruyenBakiye"] = running;
                    // A rate of zero or less prints as 1.
                    values["DovizKuru"] = m.Rate > 0 ? m.Rate : 1m;
                    // When the movement has no currency, the account's currency is used.
                    values["TryTutar"] = CashRules.TryAmount(m.Debit, m.Credit, m.Total, m.Rate, m.Currency > 0 ? m.Currency : account.Currency, m.Type, m.Converted);
                    rows.Add(values);
                }
                // When an account has no movements in range, it still gets one "Devir" row
                // carrying the closing balance. Its running value equals the opening balance.
                if (inRange.Length == 0)
                {
                    var values = Row(account, opening, closing);
                    values["FisTuru"] = "Devir"; values["Aciklama"] = "Devir"; values["Tarih"] = filter.To!.Value.ToDateTime(TimeOnly.MinValue);
                    values["Tutar"] = values["Borc"] = values["TryTutar"] = closing; values["Alacak"] = 0m; values["YuruyenBakiye"] = running; values["DovizKuru"] = 0m; rows.Add(values);
                }
            }
        }
        return rows;
    }
}
