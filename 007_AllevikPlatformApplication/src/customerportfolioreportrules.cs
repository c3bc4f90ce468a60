/*
 * Builds customer portfolio report values: copies card fields into a report row, filters balances
 * by sign, and walks movements newest first to match a balance against debits or credits, deriving
 * an amount-weighted due date and interest from that match. Allocate feeds BalanceDue, while Valor
 * repeats the same walk on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application
{
public static class CustomerPortfolioReportRules
{
    /// <summary>
    /// Each space-separated name:type token becomes one column, in listed order.
    /// </summary>
    public static readonly ReportDataColumn[] ValorCardColumns =
        ("Adres:string Aktif:boolean AltGrupKodu:string CepTel:string Fax:string IlceKodu:string " +
         "Ilgili:string IlKodu:string Latide:string Not1:string Not2:string Ozelkod1:string " +
         "Ozelkod2:string Ozelkod3:string Ozelkod4:string Ozelkod5:string Risklimit:decimal " +
         "SiparisRiskLimit:decimal TckNo:string Tel1:string Tel2:string Tel3:string TurAdi:string " +
         "Email:string Twitter:string Facebook:string VergiDaire:string VergiNo:string Efatura:boolean " +
         "EfaturaGbEtiketi:string EfaturaPkEtiketi:string RutGunu:string SevkGunu:string " +
         "BildirimGunu:string OdemeKodu:string EIrsaliye:boolean EIrsaliyeGbEtiketi:string " +
         "EIrsaliyePkEtiketi:string MobilSatisdaGunuGecInsiyatifi:boolean " +
         "MobilSatisRiskInsiyatifli:boolean MobilYoneticiNotu:string PostaKodu:string MahalleAdi:string " +
         "SahisAdi:string SahisSoyadi:string")
        .Split(' ').Select(s => { var p = s.Split(':'); return new ReportDataColumn(p[0], p[1]); }).ToArray();

    public static string DayName(int day) =>
        day is >= 1 and <= 7
            ? new[] { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" }[day - 1]
            : "Belirsiz";

    /// <summary>
    /// Every column is written, so missing card keys become null; TurAdi is derived from the card's
    /// Turu value, with 0, 1 and 2 mapping to names and anything else to empty text.
    /// </summary>
    public static void ValorCard(Dictionary<string, object?> row, IReadOnlyDictionary<string, object?> card)
    {
        foreach (ReportDataColumn column in ValorCardColumns)
            row[column.Name] = column.Name switch
            {
                "RutGunu" or "SevkGunu" or "BildirimGunu" =>
                    DayName((int)CustomerGuideReportRules.Number(card, column.Name)),
                "TurAdi" => card.GetValueOrDefault("Turu") == null
                    ? "" : CustomerGuideReportRules.Number(card, "Turu") switch
                    {
                        0m => "Alıcı+Satıcı", 1m => "Alıcı", 2m => "Satıcı", _ => ""
                    },
                _ => card.GetValueOrDefault(column.Name)
            };
    }
    /// <summary>
    /// Amounts within the threshold count as zero, e.g. 0.005 is neither debit nor credit; unknown
    /// states match everything.
    /// </summary>
    public static bool BalanceState(decimal balance, string state, decimal threshold = .01m) =>
        state switch { "debit" => balance > threshold, "credit" => balance < -threshold,
            "nonzero" => Math.Abs(balance) > threshold, "zero" => Math.Abs(balance) <= threshold, _ => true };

    public static IReadOnlyList<(CustomerPortfolioMovement Movement, decimal Amount)> Allocate(
        IEnumerable<CustomerPortfolioMovement> source, decimal balance, bool byDue = false)
    {
        List<(CustomerPortfolioMovement, decimal)> rows = [];
        var remaining = Math.Abs(balance);
        // Descending order puts null Due values last when byDue is set; equal dates fall back to
        // higher Id first.
        foreach (var m in source.OrderByDescending(m => byDue ? m.Due : m.Date).ThenByDescending(m => m.Id))
        {
            if (remaining <= 0) break;
            // A positive balance consumes debits and a negative one credits, e.g. balance 150
            // against debits 100 then 80 yields 100 and 50.
            var capacity = balance > 0 ? m.Debit : m.Credit;
            if (capacity <= 0) continue;
            var used = Math.Min(remaining, capacity);
            rows.Add((m, used));
            remaining -= used;
        }
        return rows;
    }

    public static (DateTime Date, decimal Days) BalanceDue(
        IEnumerable<CustomerPortfolioMovement> source, decimal balance, DateTime today)
    {
        if (balance == 0) return (today, 0);
        var allocated = Allocate(source, balance);
        // Amount-weighted average of days to each due (or date); the divisor is the whole balance,
        // so any uncovered part counts as zero days. E.g. 100 due in 30 days and 50 due today over
        // 150 give 20.
        var days = allocated.Sum(x => x.Amount * ((x.Movement.Due ?? x.Movement.Date) - today).Days)
                   / Math.Abs(balance);
        return (today.AddDays((double)days).Date, days);
    }

    public static (DateTime Maturity, int Days, decimal Interest) Valor(
        IEnumerable<CustomerPortfolioMovement> source, decimal balance, DateTime today, bool byDue, decimal interest)
    {
        decimal weighted = 0, used = 0, remaining = balance;
        foreach (var m in source.OrderByDescending(m => byDue ? m.Due : m.Date).ThenByDescending(m => m.Id))
        {
            var date = byDue ? m.Due ?? m.Date : m.Date;
            decimal reduction;
            if (balance < 0)
            {
                // For a credit balance, remaining climbs toward zero; movements without credit are
                // skipped rather than ending the walk.
                if (remaining >= 0 || m.Credit <= 0) continue;
                reduction = Math.Min(-remaining, m.Credit);
            }
            else
            {
                if (remaining <= 0 || m.Debit <= 0) break;
                reduction = Math.Min(remaining, m.Debit);
            }
            remaining -= balance < 0 ? -reduction : reduction; used += reduction; weighted += reduction * (decimal)(date - today).TotalDays;
        }
        var maturity = today;
        if (used != 0)
            try { maturity = today.AddDays(Convert.ToDouble(weighted / used)); } catch (ArgumentOutOfRangeException) { }
        int days = Convert.ToInt32((maturity - today).TotalDays);
        // Interest treats the rate as per 30 days on the absolute balance: 1000 at rate 3 over 15
        // days gives 10 × 0.1 × 15 = 15.
        return (maturity, days, Math.Abs(balance) / 100m * (interest / 30m * (decimal)(maturity - today).TotalDays));
    }
}
}
