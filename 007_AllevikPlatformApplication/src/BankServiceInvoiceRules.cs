using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// A bank service invoice: type 54 is the service bought from the bank, 59 the service sold to it.
/// The invoice is posted on the bank account with a bank voucher of the same type.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record BankServiceInvoiceInput(int Id, int Type, string Scope, string Version, int BankId, string DepartmentCode, int WarehouseId, DateTime Date,
    string Preview, string NumberMode, int NumberId, int CurrencyId, decimal CurrencyRate, bool? Hidden, int SalespersonId, int ProjectId, int CostCenterId,
    string Description, string Reference, BankServiceInvoiceLine[] Lines);

/// <summary>
/// One service line: the service card, its net amount, VAT rate in percent and description.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record BankServiceInvoiceLine(int ServiceId, decimal Amount, decimal VatRate, string Description);

public static class BankServiceInvoiceRules
{
    /// <summary>
    /// The invoice document type of a bank voucher type: 54 gives 4 (Alınan Hizmet Faturası) and
    /// 59 gives 9 (Verilen Hizmet Faturası). Any other type is refused.
    /// </summary>
    public static int DocumentType(int type) => type switch { 54 => 4, 59 => 9, _ => throw new ArgumentException("Banka hizmet faturası türü geçersiz.") };

    /// <summary>
    /// VAT is rounded to cents per line, so two lines of 33.33 at 10% give 6.66, not 6.67.
    /// </summary>
    public static (decimal Net, decimal Vat, decimal Total) Calculate(int type, IReadOnlyCollection<BankServiceInvoiceLine> lines)
    {
        DocumentType(type);
        if (lines is null || lines.Count is < 1 or > 1000 || lines.Any(l => l is null || l.ServiceId <= 0 || l.Amount <= 0 || l.VatRate is < 0 or > 100))
            throw new ArgumentException("Hizmet, tutar veya KDV oranı geçersiz.");
        var net = lines.Sum(l => Math.Round(l.Amount, 2));
        var vat = lines.Sum(l => Math.Round(l.Amount * l.VatRate / 100, 2));
        return (net, vat, net + vat);
    }

    /// <summary>
    /// The share of an instalment's interest and tax paid by an allocation, in local currency: paying
    /// 500 of a 1000 instalment with 100 interest and 5 tax at rate 2 gives 100 and 5.
    /// </summary>
    public static (decimal Interest, decimal Tax) LoanExpense(decimal amount, decimal instalment, decimal interest, decimal tax, decimal rate)
    {
        if (instalment <= 0 || amount <= 0 || amount > instalment || rate <= 0) throw new ArgumentException("Taksit tutarı veya kuru geçersiz.");
        return (Math.Round(interest * amount / instalment * rate, 2), Math.Round(tax * amount / instalment * rate, 2));
    }
}
