/*
 * Turns invoice text into invoice rows plus skip messages, in one of two layouts. The
 * tab-separated layout throws on bad lines. The fixed-width layout keeps the last document header
 * and applies it to the detail lines after it. Both check size limits first and split lines the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Allevik.Platform.Application;
public sealed record FileInvoiceRow(int Row, string Group, string Number, string DocumentNumber, DateTime Date, DateTime DueDate, string CustomerCode, string CustomerName, string SalespersonCode, string WarehouseCode, string MaterialCode, string MaterialName, string Unit, decimal Quantity, decimal Price, decimal Vat, decimal[] Discounts);
public sealed record FileInvoiceParse(FileInvoiceRow[] Rows, string[] Diagnostics);
public static class FileInvoiceImportRules
{
    private static decimal N(string s) => OrderImportRules.Number(s);
    /// <summary>
    /// Lines with an empty first column are skipped, and those with fewer than 22 columns throw. A
    /// parsed date or expiry-days value carries over to later lines until another parses. The
    /// discount amount in column 19 becomes a percentage of gross, capped at 100.
    /// </summary>
    public static FileInvoiceParse Vp(string text, DateTime today) { Limit(text); List<FileInvoiceRow> rows = []; List<string> problems = []; DateTime documentDate = today; int expiryDays = 0; foreach ((string line, int index) in Lines(text).Select((s, i) => (s, i))) { string[] c = line.Split('\t'); if (c[0] == "") continue; if (c.Length < 22) throw new ArgumentException($"{index + 1}. VP satırında en az 22 sütun bekleniyor."); if (DateTime.TryParse(c[3], Tr, DateTimeStyles.None, out DateTime parsedDate)) documentDate = parsedDate; if (int.TryParse(c[9], out int parsedDays)) expiryDays = parsedDays; decimal quantity=N(c[14]), price=N(c[16]), gross=quantity*price, discount = gross==0 ? 0 : Math.Min(100, N(c[19]) / gross * 100); rows.Add(new(index + 1, c[1], c[1], c[1], documentDate, documentDate.AddDays(expiryDays), c[4], c[5], c[6], c[10], c[12], c[13], c[15], quantity, price, N(c[17].Replace("% ", "")), [discount,0,0,0,0,0])); } return new(rows.ToArray(), problems.ToArray()); }
    public static FileInvoiceParse Pansis(string text, DateTime today) { Limit(text); List<FileInvoiceRow> rows = []; List<string> messages = []; string number="", group="", customer="", salesperson=""; DateTime date=today, due=today;
        foreach ((string line, int index) in Lines(text).Select((s,i)=>(s,i))) {
            // S returns "" when the field would run past the line end, so short lines give empty
            // text instead of throwing.
            string S(int start,int length)=> start+length>line.Length ? "" : line.Substring(start,length).Trim(); decimal D(int start,int length,decimal divisor)=>N(S(start,length))/divisor;
            if (line.Length <= 10) { messages.Add($"{index+1}. kısa satır atlandı."); continue; }
            // A short header clears the header values, so the detail lines after it are skipped
            // until a full header arrives. The due date defaults to the document date.
            if (line[10] is 'F' or 'G' or 'I') { if (line.Length < 93) { messages.Add($"{index+1}. eksik belge başlığı atlandı."); number=group=customer=salesperson=""; } else { number=S(73,3)+S(77,8); group=S(211,16); if(group=="") group=number; customer=S(43,7); salesperson=S(17,5); if(DateTime.TryParseExact(S(63,8),"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime parsed)) {date=parsed; due=parsed;} if(DateTime.TryParseExact(S(85,8),"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)) due=parsed; } continue; }
            // Each of the four deductions becomes a percentage of the amount left after the
            // deductions before it. Example: 500 gross with a tax of 50 gives 10%, and then 45
            // from the remaining 450 is also 10%. A missing VAT is derived from net over the
            // remaining amount, then snapped to the nearest listed rate at or below it. The longer
            // of group and number becomes the row's number.
            bool o=line[10]=='O'; string material=S(o?57:85,7); if(material=="" && line.Length < (o?64:92)) material=S(91,8); decimal quantity=D(o?84:112,9,1000), gross=D(o?95:132,o?17:9,1000); string unit=S(o?93:121,2); decimal tax=D(o?112:140,19,100),other=D(o?150:159,19,100),expense=D(o?169:178,19,100),miscTax=o?0:D(198,19,100),net=D(o?194:231,o?19:10,100), all=quantity*gross; decimal[] amounts={tax,other,expense,miscTax}, d=new decimal[6]; for(int k=0;k<4;k++){d[k]=all==0?0:amounts[k]/(all/100); all-=amounts[k];} decimal vat=N(S(o?189:217,3)); if(vat==0 && all!=0) vat=net/(all/100); vat=o ? vat>=19.9M?20:vat>=17.9M?18:vat>=9.9M?10:vat>=7.9M?8:vat>=0.9M?1:vat : vat>=17.9M?20:vat>=9.9M?10:vat>=0.9M?1:vat; if(material==""||quantity<=0){messages.Add($"{index+1}. satır boş kod veya sıfır/negatif miktar nedeniyle atlandı.");continue;} if(number==""||customer==""){messages.Add($"{index+1}. satırın geçerli belge başlığı bulunamadı.");continue;} string docGroup=group.Length<number.Length?number:group,docNo=group.Length<number.Length?group:number; rows.Add(new(index+1,group,docGroup,docNo.Trim(),date,due,customer,"",salesperson,"",material,"",unit,quantity,gross,vat,d)); }
        return new(rows.ToArray(), messages.ToArray()); }
    /// <summary>
    /// Empty lines are dropped, so reported row numbers count only non-empty lines.
    /// </summary>
    private static IEnumerable<string> Lines(string text) => text.Replace("\r\n","\n").Replace('\r','\n').Split('\n').Where(s=>s.Length>0);
    /// <summary>
    /// Take(10001) stops counting as soon as the line limit is exceeded.
    /// </summary>
    private static void Limit(string text){if(text==null||text.Length>8000000)throw new ArgumentException("Fatura kaynak verisi en fazla 8 MB olabilir."); if(Lines(text).Take(10001).Count()>10000)throw new ArgumentException("Tek aktarım en fazla 10.000 satır içerebilir.");} private static readonly CultureInfo Tr=CultureInfo.GetCultureInfo("tr-TR");
}
