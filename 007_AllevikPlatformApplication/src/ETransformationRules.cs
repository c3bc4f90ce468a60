/*
 * Builds e-ledger period codes, normalises counterparty text, picks e-invoice labels and renders
 * accounting lines as a BOM-prefixed CSV. Csv orders the lines, validates the active rows (Status
 * 0) and resolves one comment per voucher. It then writes one numbered row per active line and
 * reports the journal and line ranges it covered.
 */
using System.Globalization;
using System.Text;

namespace Allevik.Platform.Application;
using LedgerLine = Allevik.Platform.Contracts.LedgerLine;
using LedgerCsv = Allevik.Platform.Contracts.LedgerCsv;
using TaxpayerLabelResult = Allevik.Platform.Contracts.TaxpayerLabelResult;

public static class ETransformationRules
{
    public static LedgerPeriod Period(int year, int month)
    {
        if (year < 1 || year > 9998 || month < 1 || month > 12) throw new ArgumentException("Geçerli yıl ve ay seçin.");
        // The suffix joins the four-digit year, the two-digit month and the six-digit month, so
        // year 2024, month 3 gives 202403000003.
        var suffix = year.ToString("0000", CultureInfo.InvariantCulture) + month.ToString("00") + month.ToString("000000");
        return new LedgerPeriod(year, month, "EDF" + suffix, "YEV" + suffix, "KEB" + suffix,
            new DateOnly(year, month, 1), new DateOnly(year, month, DateTime.DaysInMonth(year, month)));
    }

    /// <summary>
    /// Going back three months and then forward one lands two months before today; an intermediate
    /// month 12 rolls to month 1 of the next year.
    /// </summary>
    public static LedgerPeriod DefaultPeriod(DateOnly today) { var value = today.AddMonths(-3); return Period(value.Month == 12 ? value.Year + 1 : value.Year, value.Month == 12 ? 1 : value.Month + 1); }
    /// <summary>
    /// Either a listed code or a failure word in the upper-cased description counts as an error.
    /// </summary>
    public static bool ResponseError(string? code, string? description) => (code?.Trim() is "1230" or "1170" or "1163") || (description ?? "").ToUpperInvariant().Contains("BAŞARISIZ") || (description ?? "").ToUpperInvariant().Contains("BASARISIZ");
    /// <summary>
    /// Each listed character becomes a space, which keeps the length; null yields an empty string.
    /// </summary>
    public static string Clean(string? text) { var value = text ?? ""; var removed = "',!?+%*\\/&:;\r\n"; for (var i = 0; i < removed.Length; i++) value = value.Replace(removed[i], ' '); return value; }
    public static string? NullText(string? value) { var text = value?.Trim(); return string.IsNullOrEmpty(text) || text.All(c => c == '-') ? null : text; }
    public static bool TurkishCountry(string? value)
    {
        var text = (value ?? "").Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
        // Turkish upper-casing plus letter folding lets Türkiye match TURKIYE once spaces, dots,
        // dashes and slashes are removed.
        foreach (var (from, to) in new[] { ('İ','I'), ('Ü','U'), ('Ö','O'), ('Ş','S'), ('Ğ','G'), ('Ç','C') }) text = text.Replace(from, to);
        foreach (var remove in " .-/") text = text.Replace(remove.ToString(), "");
        return text is "TURKIYE" or "TURKEY";
    }
    /// <summary>
    /// A blank country never counts as export unless the tax number matches the fixed value.
    /// </summary>
    public static bool ExportCustomer(string? country, string? tax) => tax?.Trim() == "2222222222" || (!string.IsNullOrWhiteSpace(country) && !TurkishCountry(country) && !country.Trim().Equals("TR", StringComparison.OrdinalIgnoreCase));
    public static string TaxpayerTax(int? companyType, string? tax, string? national) => companyType == 0 ? national ?? "" : tax ?? "";

    /// <summary>
    /// With several labels, a registered taxpayer keeps its old label only if it is still listed.
    /// Otherwise the first label wins, and the old GB value is reused only when that label is
    /// unchanged.
    /// </summary>
    public static TaxpayerLabelResult Labels(bool registered, string? oldPk, string? oldGb, string[] pk, string[] gb, string name)
    {
        if (registered && pk.Length > 1) return pk.Contains(oldPk) ? new(true, oldPk, oldGb, name + " Kullanıcısı Etiket Geçerli") : new(false, "", "", name + " Kullanıcısı Değil - E-arşiv");
        if (pk.Length == 0) return new(false, "", "", name + " Kullanıcısı Değil - E-arşiv");
        var first = pk[0]; return new(true, first, registered && first == oldPk ? oldGb : gb.FirstOrDefault() ?? "",
            registered ? first == oldPk ? name + " Kullanıcısı Etiket Geçerli" : name + " Kullanıcısı Etiket Değişmiş!" : pk.Length > 1 ? "Yeni " + name + " Kullanıcısı Birden Fazla Etiket Var" : "Yeni " + name + " Kullanıcısı!");
    }

    public static LedgerCsv Csv(LedgerPeriod period, string tax, IReadOnlyList<LedgerLine> lines, int previousLine, bool checkComment)
    {
        // This ordering decides which line number each row receives below.
        var rows = lines.OrderBy(l => l.JournalNumber).ThenBy(l => l.Id).ToArray();
        if (rows.Length == 0 || !rows.Any(l => l.Status == 0)) throw new ArgumentException("İlgili dönemde geçerli muhasebe fişi bulunamadı.");
        // Each voucher takes the comment of its lowest-Id line across all statuses, preferring the
        // line comment to the entry comment.
        var comments = rows.GroupBy(l => l.VoucherId).ToDictionary(g => g.Key, g => { var first = g.OrderBy(l => l.Id).First(); return string.IsNullOrWhiteSpace(first.LineComment) ? first.EntryComment : first.LineComment; });
        var missing = rows.Where(l => l.Status == 0 && string.IsNullOrWhiteSpace(comments[l.VoucherId])).Select(l => l.VoucherNumber).Distinct().ToArray();
        if (checkComment && missing.Length > 0) throw new ArgumentException("Bu fişlerde açıklama girili değil. E-Defter çekimi durduruldu: " + string.Join(", ", missing));
        // Guards the later null-forgiving uses of JournalNumber and AccountCode.
        if (rows.Any(l => l.Status == 0 && (l.JournalNumber is null || l.AccountCode is null))) throw new ArgumentException("Yevmiye numarası veya muhasebe hesabı bulunmayan satırlar var.");
        string N(decimal? ex) => ex?.ToString(CultureInfo.InvariantCulture) ?? "";
        var csv = new StringBuilder("IDENTIFIER,BATCH_ID,PERIOD_COVERED_START,PERIOD_COVERED_END,ENTERED_BY,ENTERED_DATE,ENTRY_COMMENT,TOTAL_DEBIT,TOTAL_CREDIT,ENTRY_NUMBER_COUNTER,PAYMENT_METHOD,DOCUMENT_TYPE,DOCUMENT_TYPE_DESCRIPTION,DOCUMENT_NUMBER,DOCUMENT_REFERENCE,DOCUMENT_DATE,LINE_NUMBER,ACCOUNT_MAIN_ID,ACCOUNT_MAIN_DESCRIPTION,ACCOUNT_SUB_ID,ACOUNT_SUB_DESCRIPTION,AMOUNT,DEBIT_CREDIT_CODE,DETAIL_COMMEN\n");
        // Numbering continues from previousLine; overflow throws instead of wrapping.
        var lineNo = checked(previousLine + 1); var first = lineNo; var last = 0;
        foreach (var line in rows.Where(l => l.Status == 0))
        {
            var date = line.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var type = line.DocumentType switch { 0 => "check", 1 => "invoice", 2 => "order - customer", 3 => "order - vendor", 4 => "voucher", 5 => "shipment", 6 => "receipt", _ => "other" };
            var comment = Clean(string.IsNullOrWhiteSpace(comments[line.VoucherId]) ? "-" : comments[line.VoucherId]);
            // A main account shorter than three characters falls back to at most the first three
            // characters of the account code.
            var acc = line.MainAccount ?? ""; if (acc.Length < 3) acc = line.AccountCode![..Math.Min(3, line.AccountCode.Length)];
            var document = Clean(line.DocumentNumber == "" ? "-" : line.DocumentNumber); if (type == "other" && document == "") document = "-";
            // Both total columns carry line.Total. The amount is the debit when positive,
            // otherwise the credit, and any positive credit marks the row C.
            var values = new[] { tax, "NULL", period.From.ToString("yyyy-MM-dd"), period.To.ToString("yyyy-MM-dd"), Clean(line.EnteredBy), date, comment, N(line.Total), N(line.Total),
                line.JournalNumber.ToString()!, Clean(line.PaymentMethod), type, Clean(type == "other" ? "Diğer" : line.DocumentTypeText ?? "Diğer"), document,
                line.VoucherNumber, date, lineNo.ToString(CultureInfo.InvariantCulture), acc, Clean(line.MainAccountName), line.AccountCode!, Clean(line.AccountName),
                N(line.Debit > 0 ? line.Debit : line.Credit), line.Credit > 0 ? "C" : "D", comment };
            // Fields with a comma, quote or line break are quoted, with inner quotes doubled; tax,
            // account code and voucher number are not passed through Clean.
            csv.AppendJoin(',', values.Select(v => v != null && v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)).Append('\n');
            last = line.JournalNumber!.Value; lineNo = checked(lineNo + 1);
        }
        // GetBytes emits no BOM, so the preamble is prepended.
        var bytes = new UTF8Encoding(true); var data = bytes.GetPreamble().Concat(bytes.GetBytes(csv.ToString())).ToArray();
        return new LedgerCsv(data, rows.First(l => l.Status == 0).JournalNumber.GetValueOrDefault(), last, first, lineNo - 1);
    }
}
