using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

public sealed record CustomerInspectionMovement(int Id, DateTime Date, string Number, string Description, DateTime Due, decimal Debit, decimal Credit);

/// <summary>
/// One line of the inspected account with the balance after it.
/// </summary>
public sealed record CustomerInspectionLine(CustomerInspectionMovement Movement, decimal Balance);

/// <summary>
/// The customer account as inspected on a day: totals, the open debit past due and not yet due
/// after the credits closed the earliest due debits, and the lines with their running balance.
/// </summary>
public sealed record CustomerInspectionAccount(decimal Debit, decimal Credit, decimal Balance, decimal Overdue, decimal NotDue, IReadOnlyList<CustomerInspectionLine> Lines);

public static class CustomerInspectionRules
{
    /// <summary>
    /// Lines keep the order given. Credits close debits in due-date order (then id), so debits 100
    /// due last month and 200 due next month with a credit of 150 leave 0 overdue and 150 not due.
    /// </summary>
    public static CustomerInspectionAccount Calculate(IEnumerable<CustomerInspectionMovement> movements, DateTime today)
    {
        var list = movements.ToList(); var running = 0m; var lines = new List<CustomerInspectionLine>();
        foreach (var m in list) { running += m.Debit - m.Credit; lines.Add(new(m, running)); }
        decimal debit = list.Sum(m => m.Debit), credit = list.Sum(m => m.Credit), closing = credit, overdue = 0, notDue = 0;
        foreach (var m in list.Where(m => m.Debit > 0).OrderBy(m => m.Due).ThenBy(m => m.Id))
        {
            var open = m.Debit - Math.Min(m.Debit, closing); closing -= m.Debit - open;
            if (m.Due.Date < today.Date) overdue += open; else notDue += open;
        }
        return new(debit, credit, debit - credit, overdue, notDue, lines);
    }
    /// <summary>
    /// The customer movement type names; unknown types give "Diğer".
    /// </summary>
    public static string MovementName(int type) => type switch
    {
        1 => "Nakit Tahsilat", 2 => "Kredi Kartı Tahsilatı", 5 => "Yemek Çeki Tahsilatı", 6 => "Cari Alacak Fişi", 10 => "Nakit Cari Hesap Ödemesi",
        11 => "Kredi Kartı İle Ödeme", 12 => "Çek İle Ödeme", 16 => "Cari Borç Fişi", 21 => "Alım Faturası", 22 => "Müstahsil Makbuzu",
        23 => "Toptan Satış İade Faturası", 24 => "Alınan Hizmet Faturası", 25 => "Alınan Serbest Meslek Makbuzu", 26 => "Alım İade faturası",
        27 => "Perakande Satış Fişi", 28 => "Toptan Satış Faturası", 29 => "Verilen Hizmet Faturası", 30 => "Kesilen Serbest Meslek Makbuzu",
        38 => "Dekont Fişi", 39 => "Kooperatif Tahsilatı", 40 => "İstasyon Veresiye Fişi", 41 => "Demirbaş Alım Belgesi", 44 => "Akreditif Ödemesi",
        45 => "Demirbaş Satış Belgesi", 48 => "Satış İrsaliyesi Ödemeli", 49 => "Veresiye Fişi Ödemeli",
        61 => "Çek Giriş Bordrosu (Müşteri Çeki)", 62 => "Çek Çıkış Bordrosu (Borç Çeki)", 63 => "Çek İade Bordrosu Müşteri Çeki İşlem",
        64 => "Çek İade Bordrosu Borç Çeki İşlem", 65 => "Senet Giriş Bordrosu (Müşteri Senedi)", 66 => "Senet Çıkış Bordrosu (Borç Senedi)",
        67 => "Senet İade Bordrosu Müşteri Senedi İşlem", 68 => "Senet İade Bordrosu Borç Senedi İşlem", 69 => "Çek İade Bordrosu Ciro Çeki İşlem",
        71 => "Gelen Havale", 72 => "Gelen Eft", 73 => "Gönderilen Havale", 74 => "Gönderilen Eft",
        75 => "Dbs Hesaba Geçme (Fatura Tahsilatı)", 76 => "Dbs Ödeme Çıkış (Fatura Ödemesi)", 85 => "Kur Farkı Fişi", 90 => "Devirden Giriş Fişi",
        91 => "Virman Fişi", 92 => "Planlanan Ödeme Fişi", 261 => "Sözleşme Kaydı", 262 => "Sözleşme Diğer Alacaklar", _ => "Diğer"
    };
    /// <summary>
    /// Cheque and note status names; unknown statuses give an empty string.
    /// </summary>
    public static string InstrumentStatus(int status) => status switch
    {
        0 => "Portföyde", 1 => "Ciro Edildi", 2 => "Teminata Verildi", 3 => "Tahsile Verildi", 4 => "Karşılığı Yok", 5 => "Tahsil Edilemiyor",
        6 => "Protestolu", 7 => "Avukata Verildi", 8 => "Tahsil Edildi", 9 => "İade Edildi", _ => ""
    };
}
