/*
 * Normalizes currency text and turns it into numeric currency ids, picks a buying rate for a day
 * from a list of quotes, and parses pasted spreadsheet rows into movement records. Currency feeds
 * CurrencyId, while BuyingRate and ExcelRows stand alone and keep no state. ExcelRows checks each
 * row and then the whole batch, and it throws ArgumentException with a Turkish message at the
 * first problem it finds.
 */
using System.Globalization;
namespace Allevik.Platform.Application;

public static class BankLiveDirectoryRules
{
    /// <summary>
    /// Trims and upper-cases the input, then maps TL, TR and TRL to TRY, EURO to EUR and GB to GBP.
    /// Null becomes an empty string, and any other code passes through upper-cased.
    /// </summary>
    public static string Currency(string? value) => value?.Trim().ToUpperInvariant() switch {
        "TL" or "TR" or "TRL" => "TRY", "EURO" => "EUR", "GB" => "GBP", var x => x ?? "" };
    /// <summary>
    /// TRY, USD, EUR and GBP get fixed ids 1, 2, 3 and 5. Any other code is looked up in the
    /// dictionary and gives 0 when it is missing, including the empty string that a null code
    /// becomes.
    /// </summary>
    public static int CurrencyId(string? code, IReadOnlyDictionary<string, int> currencies) =>
        Currency(code) switch { "TRY" => 1, "USD" => 2,
            "EUR" => 3, "GBP" => 5, var x => currencies.GetValueOrDefault(x) };
    public static decimal BuyingRate(DateTime day, int currency, bool fixedRate, IEnumerable<BankRateQuote> quotes)
    {
        // Id 0 gives a rate of 0. Any id of 1 or below, or a fixed-rate request, gives a rate of 1
        // without looking at the quotes.
        if (currency == 0) return 0m;
        if (currency <= 1 || fixedRate) return 1m;
        // Quotes are matched by exact date equality, so their dates must carry no time part to
        // match.
        day = day.Date;
        // Bankanın tatilde yayımlamadığı yerde önceki çalışma gününü kullan: Cumartesi→Cuma, Pazar→Cuma.
        var table = quotes.Where(q => q.Currency == currency).ToArray();
        var q0 = table.FirstOrDefault(q => q.Date == day);
        if (q0 != null) return q0.Buying;
        // On a weekend with no Friday quote the result is 0, and no further search is made. On a
        // weekday with no exact quote, the newest quote from the previous ten days is used.
        var offset = day.DayOfWeek == DayOfWeek.Saturday ? 1 : day.DayOfWeek == DayOfWeek.Sunday ? 2 : 0;
        var q = offset > 0 ? table.FirstOrDefault(q => q.Date == day.AddDays(-offset))
            : table.Where(q => q.Date >= day.AddDays(-10) && q.Date < day).OrderByDescending(q => q.Date).FirstOrDefault();
        return q?.Buying ?? 0;
    }
    public static IReadOnlyList<BankLiveExcelRow> ExcelRows(IReadOnlyList<string[]> rows)
    {
        // Both the empty batch and a batch over 10,000 rows are rejected before any row is read.
        if (rows.Count is < 1 or > 10000) throw new ArgumentException("1–10.000 hareket satırı yapıştırın.");
        var culture = CultureInfo.GetCultureInfo("tr-TR"); var result = new List<BankLiveExcelRow>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i]; if (row == null || row.Length != 6) throw new ArgumentException($"{i + 1}. satır altı sütun içermelidir: İşlem No, Tarih, Açıklama, Tutar, Borç, Alacak.");
            // An empty or null cell counts as 0. Text is parsed with Turkish number formatting, so
            // "1.234,56" reads as 1234.56.
            decimal Number(int column)
            {
                var text = row[column]?.Trim() ?? ""; if (text == "") return 0m;
                if (decimal.TryParse(text, NumberStyles.Number, culture, out var value)) return value;
                throw new ArgumentException($"{i + 1}. satırdaki tutar geçersiz.");
            }
            // The Amount column wins. Only when it is zero is the amount taken as debit minus
            // credit, so debit 0 and credit 250 gives -250.
            var amount = Number(3);
            if (amount == 0m)
            {
                var debit = Number(4); var credit = Number(5);
                if (debit > 0m || credit > 0m) amount = debit - credit;
            }
            // Rows whose amount is still zero are skipped without an error.
            if (amount == 0m) continue;
            var dateText = row[1]?.Trim() ?? "";
            // When text parsing fails, the cell is read as an Excel serial number through
            // FromOADate, which throws for serials outside its range.
            if (!DateTime.TryParse(dateText, culture, DateTimeStyles.None, out var date))
            {
                if (!double.TryParse(dateText, NumberStyles.Float, culture, out var serial)) throw new ArgumentException($"{i + 1}. satırdaki tarih geçersiz.");
                try { date = DateTime.FromOADate(serial); } catch (ArgumentException) { throw new ArgumentException($"{i + 1}. satırdaki Excel tarihi geçersiz."); }
            }
            if (date.Year < 1753) throw new ArgumentException($"{i + 1}. satırdaki tarih ERP için geçersiz.");
            result.Add(new BankLiveExcelRow(row[0]?.Trim() ?? "", date, row[2] ?? "", amount));
        }
        // Duplicates are checked only among the rows that were kept, keyed on number, date and
        // amount. Descriptions are ignored.
        if (result.GroupBy(r => (r.Number, r.Date, r.Amount)).Any(g => g.Count() > 1)) throw new ArgumentException("Yapıştırılan hareketler mükerrer kayıt içeriyor.");
        // The batch fails when every row had a zero amount.
        return result.Count == 0 ? throw new ArgumentException("Sıfırdan farklı tutarı olan hareket bulunamadı.") : result;
    }
}
