/*
 * Builds customer aging data: per-document open lines with running totals, one summary row per
 * customer, and the bank-account card rules. The detail calculation sorts movements, optionally
 * reduces the oldest open amounts by the part of open debit not covered by a positive balance, and
 * keeps a running open total. The summary projection reads each source row by key and rewrites it
 * into the fixed report columns. The bank rules give defaults, validate edits, convert them for
 * storage and require an IBAN.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Allevik.Platform.Application;

/// <summary>
/// One output row of the detail calculation: OpenAmount and OpenForeignAmount are after any
/// automatic reduction, and RunningOpen is the sum of OpenAmount over this and all earlier rows.
/// </summary>
public sealed record AgingDetailLine(int Id, DateTime Date, DateTime Due, string Type, string Number, string Description, string Currency, decimal Amount, decimal OpenAmount, decimal ForeignAmount, decimal OpenForeignAmount, int TermDays, int DifferenceDays, decimal RunningOpen, decimal Valor);
public static class CustomerAgingDetailRules
{
    /// <summary>
    /// Any code not listed falls through to the generic label.
    /// </summary>
    public static string TypeName(int type) => type switch { 10 => "Nakit Cari Hesap Ödemesi", 11 => "Kredi Kartı İle Ödeme", 16 => "Cari Borç Fişi", 85 => "Kur Farkı Fişi", 90 => "Devirden Giriş Fişi", 91 => "Virman Fişi", 26 => "Alım İade faturası", 27 => "Perakande Satış Fişi", 28 => "Toptan Satış Faturası", 29 => "Verilen Hizmet Faturası", 73 => "Gönderilen Havale", 74 => "Gönderilen Eft", 62 => "Çek Çıkış Bordrosu (Borç Çeki)", 64 => "Çek İade Bordrosu Borç Çeki İşlem", 66 => "Senet Çıkış Bordrosu (Borç Senedi)", 68 => "Senet İade Bordrosu Borç Senedi İşlem", _ => "Diğer" };
    public static AgingDetailLine[] Calculate(IReadOnlyList<AgingDetailMovement> movements, decimal balance, decimal openDebit, DateTime today, bool automatic, string sort)
    {
        if (sort is not ("date" or "due")) throw new ArgumentException("Yaşlandırma detay sıralaması geçersiz.");
        // Reduction pool: open debit minus the positive part of the balance, never below zero.
        // With openDebit 500 and balance 300 it is 200; a negative balance counts as 0, so the
        // whole 500 is removed.
        var remaining = automatic ? Math.Max(0, openDebit - Math.Max(0, balance)) : 0;
        var running = 0m; var result = new List<AgingDetailLine>();
        // Sorting by the chosen date, then by Id, decides which rows are reduced first and how the
        // running total builds up.
        foreach (var row in movements.OrderBy(r => sort == "date" ? r.Date : r.Due).ThenBy(r => r.Id))
        {
            // Only positive open amounts are reduced. Rows with a zero or negative open amount
            // stay as they are and are dropped on the next line.
            var open = row.OpenAmount; var reduction = Math.Min(Math.Max(0, open), remaining); open -= reduction; remaining -= reduction;
            if (open <= 0) continue;
            // The foreign open amount is scaled by the share that stays open: open 40 of 100 with
            // foreign open 50 gives 20. The guard avoids dividing by a near-zero amount.
            var foreignOpen = row.OpenAmount > .0000001m ? row.OpenForeignAmount * (open / row.OpenAmount) : row.OpenForeignAmount;
            var date = row.Date ?? DateTime.MinValue; var due = row.Due ?? date;
            running += open;
            // TermDays is 0 unless both dates exist. DifferenceDays is due minus today, so a due
            // date 5 days past gives -5.
            result.Add(new(row.Id, date, due, row.TypeName, row.Number, row.Description, row.Currency, row.Amount, open, row.ForeignAmount, foreignOpen, row.Date is null || row.Due is null ? 0 : (due.Date - date.Date).Days, row.Due is null ? 0 : (due.Date - today.Date).Days, running, row.Valor));
        }
        return result.ToArray();
    }
}
public static class CustomerAgingSummaryRules
{
    /// <summary>
    /// Each space-separated "name:type" token becomes one report column.
    /// </summary>
    public static readonly ReportDataColumn[] Columns = "CariKodu:string CariAdi:string ProjeAdi:string CariGrupKodu:string CariGrupAdi:string TemsilciAdi:string TemsilciKodu:string Vade:dateTime VadeGun:decimal GecTutar:decimal ValorTutar:decimal AcikTutar:decimal CariBakiye:decimal AcikAlacak:decimal ProjeKodu:string CariId:int GecVadeGun:decimal GecVade:dateTime OrtIslemTarihi:dateTime".Split(' ').Select(s => { var p = s.Split(':'); return new ReportDataColumn(p[0], p[1]); }).ToArray();
    public static ReportDataTable Project(CustomerMenuReportFilter f, IEnumerable<Dictionary<string, object>> source, decimal interest)
    {
        // The day-count fields are turned into dates as offsets from noon on the filter's end
        // date.
        var rows = new List<Dictionary<string, object>>(); var defaultDate = f.To.ToDateTime(new TimeOnly(12, 0));
        foreach (var r in source)
        {
            decimal N(string k) => CustomerGuideReportRules.Number(r, k);
            var balance = N("Bakiye"); if (f.DebtorsOnly && balance <= f.Minimum) continue;
            // Automatic mode caps open at the balance and late at open. Balance 300, open 500 and
            // late 400 become 300 and 300.
            var open = N("AcikBorc"); var late = N("GecikmisBorc"); if (f.Automatic) { open = Math.Max(0, Math.Min(open, balance)); late = Math.Min(late, open); }
            // ValorTutar is open times the interest percentage: 300 at 2 gives 6.
            rows.Add(new Dictionary<string, object?>{["CariKodu"]=r.GetValueOrDefault("Kodu"),["CariAdi"]=r.GetValueOrDefault("Adi"),["ProjeAdi"]=r.GetValueOrDefault("ProjeAdi"),["CariGrupKodu"]=r.GetValueOrDefault("GrupKodu"),["CariGrupAdi"]=r.GetValueOrDefault("GrupAdi"),["TemsilciAdi"]=r.GetValueOrDefault("TemsilciAdi"),["TemsilciKodu"]=r.GetValueOrDefault("TemsilciKodu"),["Vade"]=defaultDate.AddDays((double)N("OrtalamaVade")),["VadeGun"]=N("OrtalamaVade"),["GecTutar"]=late,["ValorTutar"]=open/100m*interest,["AcikTutar"]=open,["CariBakiye"]=balance,["AcikAlacak"]=N("AcikAlacak"),["ProjeKodu"]=r.GetValueOrDefault("ProjeKodu"),["CariId"]=r.GetValueOrDefault("CariId"),["GecVadeGun"]=N("GecikmisBorcVadesi"),["GecVade"]=defaultDate.AddDays((double)N("GecikmisBorcVadesi")),["OrtIslemTarihi"]=defaultDate.AddDays((double)N("OrtIslemTarihi"))});
        }
        return new("CariYaslandirmaOzet",Columns,rows);
    }
}
public static class CustomerBankRules
{
    /// <summary>
    /// SwiftCode and DovizTuru are read-only, so the writable keys are the other four.
    /// </summary>
    public static readonly Allevik.Platform.Contracts.CardField[] Fields = [new("BankaId","Banka Adı","Genel","lookup"),new("BankaSube","Banka Şube","Genel","text"),new("BankaHesapNo","Banka Hesap No","Genel","text"),new("BankaIban","Banka IBAN","Genel","text"),new("SwiftCode","Swift Kodu","Genel","text",ReadOnly:true),new("DovizTuru","Döviz Türü","Genel","text",ReadOnly:true)];
    public static Dictionary<string,string> Defaults()=>Fields.ToDictionary(f=>f.Key,f=>f.Key=="BankaId"?"0":"");
    public static void Validate(IReadOnlyDictionary<string,string> values)
    {
        // At most four entries are allowed, matching the number of writable fields.
        if(values==null||values.Count>4)throw new CardRuleException("Banka hesap alanları geçersiz.");
        // Each key must name a writable field. Values are capped at 4000 characters, and BankaId
        // must parse as a non-negative int.
        foreach(var pair in values){var f=Fields.SingleOrDefault(f=>f.Key==pair.Key&&!f.ReadOnly)??throw new CardRuleException("Korumalı veya desteklenmeyen banka hesap alanı.");if((pair.Value?.Length??0)>4000)throw new CardRuleException(f.Label+" çok uzun."); if(pair.Key=="BankaId"&&(!int.TryParse(pair.Value,out var id)||id<0))throw new CardRuleException("Banka seçimi geçersiz.");}
    }
    /// <summary>
    /// Relies on Validate having run first, because int.Parse throws on a bad BankaId. Null text
    /// values are stored as empty strings.
    /// </summary>
    public static Dictionary<string,object?> Write(IReadOnlyDictionary<string,string> values)=>values.ToDictionary(p=>p.Key,p=>(object?)(p.Key=="BankaId"?int.Parse(p.Value):p.Value??""));
    /// <summary>
    /// A blank or missing IBAN fails, whatever else the row holds.
    /// </summary>
    public static void Required(IReadOnlyDictionary<string,object?> row){if(string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("BankaIban"))))throw new CardRuleException("ERP kayıt akışında IBAN boş olan banka hesabı kaydedilmez. IBAN girin.");}
}
