namespace Allevik.Platform.Application;

/// <summary>
/// What the bank voucher document (inspect, copy and print) accepts.
/// </summary>
public static class BankVoucherDocumentRules
{
    /// <summary>Card-view types (service invoices) have no voucher document.</summary>
    public static void DemandType(int type)
    {
        if (!BankVoucherRules.Modes.Any(m => m.Type == type && m.Writable)) throw new CardRuleException("Bu banka fişi türü belge olarak açılamaz.", 409);
    }

    /// <summary>
    /// A voucher made by an invoice, and the POS and DBS types that close outside records, can't be
    /// copied: the copy would book the same source twice.
    /// </summary>
    public static void DemandCopy(int type, bool invoiceModule)
    {
        if (invoiceModule || type is 7 or 51 or 52) throw new CardRuleException("Bu banka fişi kopyalanamaz.", 409);
    }

    /// <summary>
    /// The printed copy shows the print count it is recorded with: YazdirilmaSayisi of the voucher
    /// table one above the stored count (a missing count prints as 1).
    /// </summary>
    public static ReportDataSnapshot ForPrint(ReportDataSnapshot data) => data with
    {
        Tables = data.Tables.Select(t => t.Name != "BankaFisi" ? t : t with
        {
            Rows = t.Rows.Select(r => new Dictionary<string, object?>(r) { ["YazdirilmaSayisi"] = Convert.ToInt32(r.GetValueOrDefault("YazdirilmaSayisi") ?? 0) + 1 }).ToList()
        }).ToList()
    };
}
