/*
 * Turns Elektra exports into validated rows, then into order and invoice data. Excel sheets or
 * tab-separated clipboard text become 13-column rows via Rows, and ValidateRows enforces size and
 * field limits. Amounts are parsed with Turkish number formatting, and dates are read as Excel
 * serial day counts. Groups splits rows into runs that share a document number, so input order
 * decides grouping.
 */
using System.Globalization;
namespace Allevik.Platform.Application;
public sealed record ElektraRow(int Row,string DateText,string Branch,string Number,string Reservation,string Customer,string Address,string TaxOffice,string TaxNumber,string DeliveryStatus,string Currency,string NetText,string TaxText,string TotalText);
public sealed record ElektraInvoiceDate(DateTime Value,bool SourceFallback = false);
public static class ElektraImportRules {
  static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
  public static void ValidateRows(ElektraRow[] rows) {
    // Limits are 1 to 20000 rows, unique Row numbers and at most 16777216 bytes as serialized
    // JSON.
    if(rows==null||rows.Length<1||rows.Length>20000||rows.Any(r=>r==null)||rows.Select(r=>r.Row).Distinct().Count()!=rows.Length||System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(rows).Length>16777216) throw new ArgumentException("Elektra satırları geçersiz veya 16 MB sınırını aşıyor.");
    if(rows.Any(r=>r.Row<=0||new[]{r.DateText,r.Branch,r.Number,r.Reservation,r.Customer,r.Address,r.TaxOffice,r.TaxNumber,r.DeliveryStatus,r.Currency,r.NetText,r.TaxText,r.TotalText}.Any(s=>s==null||s.Length>10000))) throw new ArgumentException("Elektra satır alanlarını kontrol edin.");
  }
  public static ElektraRow[] Rows(string[][] source,bool excel) {
    if(source.Length>20000) throw new ArgumentException("Elektra kaynağı en fazla 20.000 satır olabilir.");
    var rows=new List<ElektraRow>();
    // Excel mode skips the header row and stops at the first row whose first cell is empty or a
    // single space. Text mode skips rows whose cells are all empty, such as the one a trailing
    // newline leaves. Row stores the 1-based source line, and columns past the 13th are ignored.
    for(int i=excel?1:0;i<source.Length;i++){var raw=source[i]??throw new ArgumentException("Elektra satırı geçersiz.");if(excel&&(raw.Length==0||raw[0]is""or" "))break;if(!excel&&raw.All(string.IsNullOrEmpty))continue;if(raw.Length<13)throw new ArgumentException((i+1)+". satırda Elektra'nın 13 sütunu bulunmalıdır.");rows.Add(new ElektraRow(i+1,raw[0],raw[1],raw[2],raw[3],raw[4],raw[5],raw[6],raw[7],raw[8],raw[9],raw[10],raw[11],raw[12]));}
    if(rows.Count==0) throw new ArgumentException("Aktarılacak Elektra satırı bulunamadı.");
    return rows.ToArray();
  }
  public static ElektraRow[] Clipboard(string text) {
    if(text==null||text.Length>16777216) throw new ArgumentException("Elektra pano içeriği en fazla 16 MB olabilir.");
    return Rows(text.Replace("\r\n","\n").Split('\n').Select(l=>l.Split('\t')).ToArray(),false);
  }
  /// <summary>
  /// Turkish format reads "1.234,56" as 1234.56; unparseable or null text gives 0.
  /// </summary>
  public static decimal Number(string? text)=>decimal.TryParse(text,NumberStyles.Number,Turkish,out var value)?value:0;
  /// <summary>
  /// Only whole-number text parses, so "45000,5" or "abc" falls back to now with SourceFallback
  /// set.
  /// </summary>
  public static ElektraInvoiceDate InvoiceDate(ElektraRow row,DateTime now) {try{return new(new DateTime(1899,12,30).AddDays(Convert.ToInt32(row.DateText,Turkish)),false);}catch(Exception error) when(error is FormatException or OverflowException or ArgumentOutOfRangeException){return new(now,true);}}
  /// <summary>
  /// Unlike InvoiceDate, fractional serials are accepted and bad values throw instead of falling
  /// back.
  /// </summary>
  public static DateTime OrderDate(ElektraRow row){try{var value=DateTime.FromOADate(double.Parse(row.DateText,Turkish));return value<new DateTime(1753,1,1)||value.Year>=9999?throw new ArgumentException():value;}catch(Exception error) when(error is ArgumentException or FormatException or OverflowException){throw new ArgumentException(row.Row+". satırın Tarih sütunu geçerli Excel seri tarihi değil; bu sipariş grubu kaydedilmedi.");}}
  /// <summary>
  /// A negative net is kept apart from goods, which are floored at zero: net -50 gives goods 0, tax
  /// 0 and -50 in the third slot. Net 100 at vat 20 gives tax 20 and total 120.
  /// </summary>
  public static SimpleImportedLineAmounts OrderAmounts(ElektraRow row,decimal vat){var net=Number(row.NetText);var goods=Math.Max(0,net);var tax=goods/100*vat;return new(net,net,net-goods,goods,tax,goods+tax,new decimal[6],0,net);}
  /// <summary>
  /// The tax argument removes 2% of net from the row's tax: net 100 and tax text 22 give 20.
  /// </summary>
  public static SimpleImportedInvoiceLine InvoiceLine(ElektraRow row,string unit,decimal vat,bool extraTax,string? extraTaxCode){var net=Number(row.NetText);return new(1,unit,net,vat,new decimal[6],net,Number(row.TaxText)-net/100*2,Number(row.TotalText),"",extraTax?2:0,extraTaxCode,null,0,null);}
  /// <summary>
  /// Only adjacent rows with equal Number share a group, and an empty Number never starts a new
  /// group.
  /// </summary>
  public static ElektraRow[][] Groups(ElektraRow[] rows){var groups=new List<ElektraRow[]>();var current=new List<ElektraRow>();string last="";foreach(var row in rows){if(last!=""&&last!=row.Number){groups.Add(current.ToArray());current.Clear();}last=row.Number;current.Add(row);}if(current.Count>0)groups.Add(current.ToArray());return groups.ToArray();}
}
