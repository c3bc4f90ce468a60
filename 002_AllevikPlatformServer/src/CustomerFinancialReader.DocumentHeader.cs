using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static partial class CustomerFinancialReader
{
    /// <summary>
    /// The customer box of a document editor: the card's risk limit, its debit, credit and
    /// remaining balance, the latest movement date, a due date (the debit-weighted average due
    /// date when average, else the latest due date of a debit) and the open balance by due age.
    /// When automatic (the box opened by picking the customer) a customer without movements gives
    /// null, so nothing is shown. mailTargets lists the card's e-mail address.
    /// </summary>
    internal static async Task<object?> DocumentHeader(SqlConnection connection, string? company, Dictionary<string, object?> customer,
        bool average, bool automatic, int timeout, CancellationToken ct, bool aging)
    {
        var id = Convert.ToInt32(customer["CariId"]);
        var today = DateTime.Today;
        var totals = (await SqlRowReader.Read(connection, null,
            "SELECT COUNT(*) Rows,ISNULL(SUM(ISNULL(Borc,0)),0) Debit,ISNULL(SUM(ISNULL(Alacak,0)),0) Credit,MAX(Tarih) Financial,MAX(CASE WHEN Borc>0 THEN Vade END) Due," +
            "SUM(CASE WHEN Borc>0 THEN CAST(DATEDIFF(day,@today,ISNULL(Vade,Tarih)) AS decimal(38,6))*Borc END)/NULLIF(SUM(CASE WHEN Borc>0 THEN Borc END),0) AverageDays," +
            "ISNULL(SUM(CASE WHEN ISNULL(Vade,Tarih)<@today THEN ISNULL(Borc,0)-ISNULL(Alacak,0) END),0) Overdue," +
            "ISNULL(SUM(CASE WHEN ISNULL(Vade,Tarih)>=@today AND ISNULL(Vade,Tarih)<DATEADD(day,30,@today) THEN ISNULL(Borc,0)-ISNULL(Alacak,0) END),0) Month," +
            "ISNULL(SUM(CASE WHEN ISNULL(Vade,Tarih)>=DATEADD(day,30,@today) THEN ISNULL(Borc,0)-ISNULL(Alacak,0) END),0) Later " +
            "FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@customer",
            timeout, ct, ("@company", company), ("@customer", id), ("@today", today))).Single();
        decimal D(string key) => totals[key] is { } value ? Convert.ToDecimal(value) : 0m;
        var rows = Convert.ToInt32(totals["Rows"]);
        if (automatic && rows == 0) return null;
        DateTime? due = average && totals["AverageDays"] is { } days ? today.AddDays((double)Math.Round(Convert.ToDecimal(days))) : totals["Due"] as DateTime?;
        var email = Convert.ToString(customer.GetValueOrDefault("Email")) ?? "";
        return new
        {
            customerId = id,
            code = Convert.ToString(customer.GetValueOrDefault("Kodu")) ?? "",
            name = Convert.ToString(customer.GetValueOrDefault("Adi")) ?? "",
            currency = Convert.ToString(customer.GetValueOrDefault("DovizTuru")) ?? "",
            riskCurrency = Convert.ToString(customer.GetValueOrDefault("RiskDovizTuru")) ?? "",
            limit = customer.GetValueOrDefault("Risklimit") is { } limit ? Convert.ToDecimal(limit) : 0m,
            total = D("Debit"), paid = D("Credit"), remaining = D("Debit") - D("Credit"), hasRows = rows > 0,
            dueDate = due, financialDate = totals["Financial"] as DateTime?,
            mailTargets = email == "" ? Array.Empty<object>() : new object[] { new { address = email } },
            aging = aging ? new[] { new CustomerAgingLine("Vadesi geçmiş", D("Overdue")), new CustomerAgingLine("30 gün içinde", D("Month")),
                new CustomerAgingLine("30 günden sonra", D("Later")) } : Array.Empty<CustomerAgingLine>()
        };
    }
}
