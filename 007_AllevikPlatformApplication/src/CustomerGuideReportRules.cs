using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allevik.Platform.Application;

public static class CustomerGuideReportRules
{
    /// <summary>
    /// The value under key as a number; missing, null and empty values count as 0.
    /// </summary>
    public static decimal Number(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) switch { null or DBNull => 0m, string s when string.IsNullOrWhiteSpace(s) => 0m, var v => Convert.ToDecimal(v, CultureInfo.InvariantCulture) };
    /// <summary>
    /// The value under key as invariant text; missing and null values give an empty string.
    /// </summary>
    public static string Text(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) switch { null or DBNull => "", var v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" };
    /// <summary>
    /// A known mode, one customer, a date range SQL Server can hold, a known visibility, at most
    /// 500 departments; Ba/Bs also needs its year, month and a minimum of zero or more.
    /// </summary>
    public static void Validate(CustomerGuideReportFilter f)
    {
        if (f is null || f.Mode is not ("detailed" or "reconciliation" or "babs" or "invoices" or "movements" or "payments" or "label")) throw new ArgumentException("Cari rapor modu geçersiz.");
        if (f.CustomerId <= 0) throw new ArgumentException("Rapor için bir cari seçin.");
        if (f.From > f.To || f.From.Year < 1753 || f.To.Year > 9998) throw new ArgumentException("Geçerli tarih aralığı seçin.");
        if (f.Visibility is not ("all" or "normal" or "hidden") || (f.Departments?.Length ?? 0) > 500) throw new ArgumentException("Cari rapor filtreleri geçersiz.");
        if (f.Mode == "babs" && (f.Year is < 1753 or > 9998 || f.Month is < 1 or > 12 || f.Minimum < 0)) throw new ArgumentException("Ba/Bs için geçerli yıl, ay ve alt sınır seçin.");
    }
    static Dictionary<string, object?> Heading(IReadOnlyDictionary<string, object?> card, string user) => new()
    {
        ["CariKodu"] = Text(card, "Kodu"), ["CariAdi"] = Text(card, "Adi"), ["Adres"] = Text(card, "Adres"), ["Il"] = Text(card, "Il"), ["Ilce"] = Text(card, "Ilce"),
        ["VergiDairesi"] = Text(card, "VergiDaire"), ["VergiNo"] = Text(card, "VergiNo"), ["Hazirlayan"] = user
    };
    /// <summary>
    /// The balance on the reconciliation date from every movement read: debit 100 and credit 30
    /// give a debit balance of 70 ("Borç"); an even balance has no side.
    /// </summary>
    public static Dictionary<string, object?> Reconciliation(IReadOnlyDictionary<string, object?> card, IEnumerable<Dictionary<string, object?>> rows, DateOnly to, string user)
    {
        var list = rows.ToList(); decimal debit = list.Sum(r => Number(r, "Borc")), credit = list.Sum(r => Number(r, "Alacak")), balance = debit - credit;
        var row = Heading(card, user);
        row["MutabakatTarihi"] = to.ToDateTime(TimeOnly.MinValue); row["Borc"] = debit; row["Alacak"] = credit; row["Bakiye"] = Math.Abs(balance);
        row["BakiyeTuru"] = balance > 0 ? "Borç" : balance < 0 ? "Alacak" : "";
        return row;
    }
    /// <summary>
    /// The month's purchase (Ba) and sales (Bs) invoices by count and amount before VAT (Net). A
    /// side below the minimum counts as empty; null when both are.
    /// </summary>
    public static Dictionary<string, object?>? BaBs(IReadOnlyDictionary<string, object?> card, IEnumerable<Dictionary<string, object?>> rows, CustomerGuideReportFilter f, string user)
    {
        var list = rows.ToList();
        var ba = list.Where(r => InvoiceDocumentTypes.Purchases((int)Number(r, "Turu"))).ToList(); var bs = list.Where(r => InvoiceDocumentTypes.Sales((int)Number(r, "Turu"))).ToList();
        decimal baTotal = ba.Sum(r => Number(r, "Net")), bsTotal = bs.Sum(r => Number(r, "Net"));
        if (baTotal < f.Minimum) { ba = []; baTotal = 0; }
        if (bsTotal < f.Minimum) { bs = []; bsTotal = 0; }
        if (ba.Count == 0 && bs.Count == 0) return null;
        var row = Heading(card, user);
        row["Yil"] = f.Year; row["Ay"] = f.Month; row["BaAdet"] = ba.Count; row["BaTutar"] = baTotal; row["BsAdet"] = bs.Count; row["BsTutar"] = bsTotal;
        return row;
    }
}
