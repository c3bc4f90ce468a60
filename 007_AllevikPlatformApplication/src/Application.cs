/*
 * Validates and shapes bank-account data: split incoming transfers, per-row movement listings with
 * running balances, instalment payment allocation, and exchange-rate selection.
 * BankMovementRules.Populate sends each dictionary row through BankRules.ForeignAmounts,
 * BankRules.Balance and NetAmounts, then writes the derived values back into the same row. Every
 * figure is a decimal. Commission is deducted only for movement types 1–4. Invalid input is
 * reported as an ArgumentException with a user-facing message rather than as a return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;
/// <summary>
/// The split parts of one source amount. Number fields may arrive as JSON strings. Commission
/// defaults to 0, which is the only value Validate accepts.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record BankLiveSplitPart(int CustomerId, int ProjectId, decimal Amount, decimal Commission = 0);
public static class BankLiveSplitRules
{
    /// <summary>
    /// Returns the summed part amounts only when they equal total exactly. The first bad part stops
    /// validation, and its message gives the part's 1-based position. A ProjectId of 0 is accepted
    /// unless projectRequired is set.
    /// </summary>
    public static decimal Validate(decimal total, IReadOnlyList<BankLiveSplitPart> parts, bool projectRequired)
    {
        if (total <= 0 || parts == null || parts.Count < 1 || parts.Count > 1000 || parts.Any(p => p == null)) throw new ArgumentException("1–1000 parça ve pozitif kaynak tutarı gereklidir.");
        decimal sum = 0;
        try
        {
            for (var i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (p.CustomerId <= 0) throw new ArgumentException($"Cari Seçimi Eksik Satırlar var: {i + 1}");
                if (p.ProjectId < 0 || (projectRequired && p.ProjectId <= 0)) throw new ArgumentException($"Proje Seçimi Eksik Satırlar var: {i + 1}");
                if (p.Amount <= 0) throw new ArgumentException($"{i + 1}. parçada tutar sıfırdan büyük olmalıdır.");
                if (p.Commission != 0) throw new ArgumentException("Kaynak parçalı havale/EFT komisyonu 0'dır. Ayrı komisyon dağıtımı bu akışta desteklenmiyor.");
                sum += p.Amount;
            }
        }
        catch (OverflowException) { throw new ArgumentException("Parça tutarları hesaplama sınırını aşıyor."); }
        if (sum != total) throw new ArgumentException("Parçalama tutarları kaynak tutarına tam eşit olmalıdır. Dağıtılan ve kalan tutarları kontrol edin.");
        return sum;
    }
}
public static class BankMovementRules
{
    /// <summary>
    /// Net of commission. A zero amount falls back to debit + credit. The foreign side uses
    /// foreignAmount when currency &gt; 1. For example, debit 100, commission 2, type 1, currency
    /// 1, rate 1 gives (98, 98).
    /// </summary>
    public static (decimal Amount, decimal ForeignAmount) NetAmounts(decimal debit, decimal credit, decimal amount, decimal commission, int type, int currency, decimal foreignAmount, decimal rate)
    {
        if (amount == 0) amount = debit + credit;
        var total = currency > 1 ? foreignAmount : amount;
        return BankRules.Balance(amount, 0, commission, type, total, 0, rate);
    }
    /// <summary>
    /// Mutates each row in place. Missing or null keys read as 0. With accountMode, Bakiye and
    /// DovizliBakiye carry a running total in enumeration order, so the rows must already be
    /// sorted.
    /// </summary>
    public static void Populate(IList<Dictionary<string, object>> rows, bool accountMode)
    {
        decimal local = 0, foreign = 0;
        foreach (var row in rows)
        {
            static decimal D(string key, Dictionary<string, object> r) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0);
            static int I(string key, Dictionary<string, object> r) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
            var foreignAmounts = BankRules.ForeignAmounts(D("Borc", row), D("Alacak", row), I("DovizTuru", row), D("DovizTutar", row));
            var balance = BankRules.Balance(D("Borc", row), D("Alacak", row), D("Komisyon", row), I("Turu", row), foreignAmounts.ForeignDebit, foreignAmounts.ForeignCredit, D("DovizKuru", row));
            var net = NetAmounts(D("Borc", row), D("Alacak", row), D("Tutar", row), D("Komisyon", row), I("Turu", row), I("DovizTuru", row), D("DovizTutar", row), D("DovizKuru", row));
            row["DovizliBorc"] = foreignAmounts.ForeignDebit; row["DovizliAlacak"] = foreignAmounts.ForeignCredit; row["KomisyonsuzTutar"] = net.Amount; row["DovizliKomisyonsuzTutar"] = net.ForeignAmount;
            // Type 90 gets its own label here instead of the one TypeName gives it.
            row["TuruSozel"] = I("Turu", row) == 90 ? "Devir Fişi" : BankRules.TypeName(I("Turu", row));
            // Any module code that is not listed maps to an empty label.
            row["HareketModulSozel"] = I("HareketModul", row) switch { 1 => "Malzemeler", 2 => "Cariler", 3 => "Faturalar", 4 => "Kasa", 5 => "Sipariş", 6 => "Çek Senet", 7 => "Banka", 8 => "Kredi Kartı", 9 => "Üretim", 15 => "Mobil Satış", 16 => "Web Satış", 18 => "Personel", 38 => "Dekont", _ => "" };
            if (accountMode) { local += balance.Amount; foreign += balance.ForeignAmount; row["Bakiye"] = local; row["DovizliBakiye"] = foreign; }
        }
    }
}
public sealed record BankPaymentDue(int Id, decimal Total, decimal Paid);
public sealed record BankPaymentAllocation(int Id, decimal Amount);
public static class BankPaymentRules
{
    /// <summary>
    /// Fills plans in the given order until the amount is used up. For example, 150 against two
    /// unpaid plans of 100 gives allocations of 100 and 50. Plans after the amount is used up are
    /// never checked.
    /// </summary>
    public static BankPaymentAllocation[] Allocate(decimal amount, IEnumerable<BankPaymentDue> plans, bool allowPartial = false)
    {
        if (amount <= 0) throw new ArgumentException("Ödeme tutarı pozitif olmalıdır.");
        var result = new List<BankPaymentAllocation>(); var remaining = amount;
        foreach (var plan in plans)
        {
            if (remaining == 0) break;
            if (plan.Total <= 0 || plan.Paid < 0 || plan.Paid > plan.Total) throw new ArgumentException("Ödeme planı tutarları tutarsız.");
            // Fully paid plans are skipped and get no allocation.
            if (plan.Paid == plan.Total) continue;
            // Partly paid plans are rejected unless allowPartial is set.
            if (plan.Paid != 0 && !allowPartial) throw new ArgumentException("Kısmi ödeme için ayrı ödeme payı kaydı gereklidir.");
            var pay = Math.Min(remaining, plan.Total - plan.Paid); result.Add(new(plan.Id, pay)); remaining -= pay;
        }
        // Any amount left over after all open plans is rejected, so nothing is ever partly
        // allocated.
        if (remaining > 0) throw new ArgumentException("Ödeme tutarı seçilen açık taksitlerin toplamını aşıyor.");
        return [.. result];
    }
}
public static class BankRules
{
    public static readonly string[] AccountTypes = ["Ticari Hesap", "Kredi Hesabı", "Kredi Kartına Bağlı Hesabı", "Visa Blokaj Hesabı", "Çek Tahsil Hesabı", "Senet Tahsil Hesabı", "Vadeli Hesap"];
    /// <summary>
    /// With a foreign currency (&gt; 1), the same foreign amount is placed on whichever side has a
    /// positive local value. Otherwise the local value is mirrored.
    /// </summary>
    public static (decimal ForeignDebit, decimal ForeignCredit) ForeignAmounts(decimal debit, decimal credit, int currency, decimal amount)
        => (debit > 0 ? (currency > 1 ? amount : debit) : 0, credit > 0 ? (currency > 1 ? amount : credit) : 0);
    /// <summary>
    /// The two balances count as equal when they are within half a cent of each other.
    /// </summary>
    public static string BalanceCheck(decimal foreign, decimal live)
        => Math.Abs(foreign - live) <= 0.005m ? "Sorunsuz. Canlı ve Ticari Bakiye Eşit" : "Sorun Var. Canlı ve Ticari Bakiye Eşit Değil.";
    /// <summary>
    /// Returns 1 for the base currency, for fixed rates, or when no usable quote is found. Quotes
    /// are searched from five days before day up to the end of day, newest first.
    /// </summary>
    public static decimal CurrentRate(DateTime day, int currency, bool fixedRate, IEnumerable<BankRateQuote> quotes, bool selling = false)
    {
        if (currency <= 1 || fixedRate) return 1;
        day = day.Date;
        var nearby = quotes.Where(q => q.Currency == currency && q.Date >= day.AddDays(-5) && q.Date < day.AddDays(1)).OrderByDescending(q => q.Date).ToList();
        var selected = nearby.FirstOrDefault(q => q.Date == day);
        if (selected == null)
        {
            // On a weekend without a quote of its own, only Friday's quote is used. For example,
            // on a Sunday it looks for day − 2, and returns 1 if Friday has none. On a weekday,
            // the newest nearby quote is used.
            var offset = day.DayOfWeek == DayOfWeek.Saturday ? 1 : day.DayOfWeek == DayOfWeek.Sunday ? 2 : 0;
            selected = offset > 0 ? nearby.FirstOrDefault(q => q.Date == day.AddDays(-offset)) : nearby.FirstOrDefault();
        }
        if (selected == null) return 1;
        var primary = selling ? selected.Selling : selected.Buying;
        var fallback = selling ? selected.Buying : selected.Selling;
        // A zero requested side falls back to the other side, then to 1.
        return primary > 0 ? primary : fallback > 0 ? fallback : 1;
    }
    /// <summary>
    /// Unlisted positive codes are shown as "Tür n". Zero or negative codes give an empty string.
    /// </summary>
    public static string TypeName(int type) => type switch
    {
        1 => "Gelen Havale", 2 => "Gelen Eft", 3 => "Gönderilen Havale", 4 => "Gönderilen Eft", 5 => "Hesaplar Arası Havale", 6 => "Hesaplar Arası Eft", 7 => "Kredi Kartı Visa Blokaj Çözülmesi", 8 => "Kredi Kartından Nakit Avans", 9 => "Kredi Girişi", 10 => "Hesaptan Kredi Taksidi Ödeme", 11 => "İşlem Fişi", 13 => "Hesaptan Kredi Kartı Ödeme", 14 => "Kredi Kartı İşlemi", 22 => "Kredi Kartı Cari Pos Tahsilatı", 38 => "Dekont Fişi", 44 => "Akreditif Açılışı", 47 => "Akreditif Ödemesi", 51 => "Dbs Hesaba Geçme", 52 => "Dbs Fatura Ödemesi", 54 => "Bankadan Alınan Hizmet Faturası", 58 => "Bankaya Toptan Satış Faturası", 59 => "Bankaya Verilen Hizmet Faturası", 61 => "Müşteri Çek Tahsili", 62 => "Borç Çeki Ödeme", 63 => "Müşteri Seneti Tahsili", 64 => "Borç Senedi Ödeme", 70 => "Banka Hesabtan Çekme", 71 => "Banka Hesaba Yatırma", 72 => "Personele Yapılan Ödemeler", 73 => "Personelden Gelen Ödeme İadeleri", 74 => "Personele Gönderilen Havale Eft", 75 => "Personelden Gelen Havale Eft", 85 => "Kur Farkı Fişi", 90 => "Banka Devir Girişi", 91 => "Hesaplar Arası Virman Fişi", _ => type > 0 ? "Tür " + type : "",
    };

    /// <summary>
    /// Computes the movement's effect on its own, starting from zero balances.
    /// </summary>
    public static (decimal Amount, decimal ForeignAmount) Balance(decimal debit, decimal credit, decimal commission, int type, decimal foreignDebit, decimal foreignCredit, decimal rate)
    {
        decimal l = 0, r = 0; ApplyBalance(debit, credit, commission, type, foreignDebit, foreignCredit, rate, ref l, ref r); return (l, r);
    }

    /// <summary>
    /// Adds one movement to the running totals held by the caller. For types 1–4 the commission is
    /// also subtracted, and on the foreign side it is converted by rate. For example, commission 10
    /// at rate 20 takes 0.5 off the foreign balance. A rate of zero or less subtracts the raw
    /// commission.
    /// </summary>
    public static void ApplyBalance(decimal debit, decimal credit, decimal commission, int type, decimal foreignDebit, decimal foreignCredit, decimal rate, ref decimal local, ref decimal foreign)
    {
        local += debit - credit;
        foreign += foreignDebit - foreignCredit;
        if (type == 1 || type == 2 || type == 3 || type == 4)
        {
            local -= commission;
            foreign -= rate > 0 ? commission / rate : commission;
        }
    }
}
/// <summary>
/// A buying/selling quote for one currency. CurrentRate compares Date with calendar days.
/// </summary>
public sealed record BankRateQuote(int Currency, DateTime Date, decimal Buying, decimal Selling);
