/*
 * Reads, edits, recalculates and deletes one company's income-statement rows in the
 * MuhasebeGelirTablosuKayitlari table, always scoped by the context's company. Mutate opens a
 * serializable transaction, re-reads the rows under update locks through Read and compares their
 * Version with the caller's before changing anything. Every insert or update goes through Write,
 * which stamps the company, checks the values against the live table schema and logs the change.
 * The calculate action pulls posted voucher lines through Movements, rejecting the whole run if
 * any line's section is not visible to the user, and stores the computed balances.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
// Financial results must observe the accounting-record visibility rules.
internal sealed class AccountingIncomeStore(SqlConnection connection, AccountingVoucherContext context,int timeout)
{
/// <summary>
/// The SELECT list in Read is built from this array, so a column is only read if it is listed here,
/// and it is read in this order.
/// </summary>
internal static readonly ReportDataColumn[] Columns=[new("Id","int"),new("SirketKodu","string"),new("Kod","string"),new("Adi","string"),new("HesapKodu","string"),new("Aciklama","string"),new("Grup","string"),new("BA","int"),new("Sira","int"),new("Borc","decimal"),new("Alacak","decimal"),new("Bakiye","decimal"),new("Hesapla","boolean"),new("HesaplanmaZamani","dateTime"),new("GrupHesabi","boolean")];
const string Table="MuhasebeGelirTablosuKayitlari";
// Audited SQL: one parameterized company scope; text fragments contain only fixed catalog names.
internal async Task<List<Dictionary<string,object?>>> Read(SqlTransaction? tx,CancellationToken ct)=>await SqlRowReader.Read(connection,tx,
$"SELECT {string.Join(',',Columns.Select(c=>"["+c.Name+"]"))} FROM dbo.{Table} {(tx is null?string.Empty:"WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company ORDER BY Sira,Id",timeout,ct,("@company",context.Company));
internal static string Version(object rows)=>AccountingVoucherStore.Version(rows);
/// <summary>
/// Id goes through Convert.ToInt32, so a null Id throws. The other fields use "as" casts and become
/// null when the stored type differs.
/// </summary>
internal static AccountingIncomeRow Model(Dictionary<string,object?> r)=>new(Convert.ToInt32(r["Id"]),r["Kod"] as string,r["Adi"] as string,r["Grup"] as string,r["HesapKodu"] as string,r["Aciklama"] as string,r["BA"] as int?,r["Sira"] as int?,r["Hesapla"] as bool?,r["GrupHesabi"] as bool?,r["Borc"] as decimal?,r["Alacak"] as decimal?,r["Bakiye"] as decimal?,r["HesaplanmaZamani"] as DateTime?,"");
/// <summary>
/// Decimals are turned into invariant-culture strings so that their scale is kept, for example
/// 1234.50m becomes "1234.50". Other values pass through unchanged.
/// </summary>
internal static IEnumerable<Dictionary<string,object?>> Exact(IEnumerable<Dictionary<string,object?>> rows)=>rows.Select(r=>r.ToDictionary(p=>p.Key,p=>p.Value is decimal d?d.ToString(System.Globalization.CultureInfo.InvariantCulture):p.Value));
/// <summary>
/// Returns the saved row's id. An id of 0 is passed to the business log as the insert flag.
/// </summary>
async Task<int> Write(SqlTransaction tx,int id,Dictionary<string,object?> values,string action,CancellationToken ct)
{
values["SirketKodu"]=context.Company;
// The schema is read inside the same transaction, so validation sees the table as it is at write
// time.
SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table,timeout,ct),values);
var saved=await SqlRecordWriter.Write(connection,tx,Table,"Id",id,values,timeout,ct);
await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,13,5,saved,"Gelir Tablosu · "+action,id==0,ct);
return saved;
}
/// <summary>
/// Any action other than the four handled ones throws, and so does a scope mismatch. Every path
/// either commits the whole change set or rolls it back.
/// </summary>
internal async Task<object?> Mutate(AccountingIncomeCommand input,string action,CancellationToken ct)
{
if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();
await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
try
{
// Passing the transaction makes Read add UPDLOCK and HOLDLOCK, so no one else can change the rows
// between the version check and the writes.
var previous=await Read(tx,ct);
if(Version(previous)!=input.Version)throw new CardRuleException("Gelir tablosu değişti. Listeyi yenileyin; işlem kaydedilmedi.",409,null);
if(action=="batch")
{
// Several new rows with Id 0 are allowed, but repeated positive ids are not. For ids [3,3,0] the
// distinct positive count is 1 against 2 positive items, so the list is rejected.
if(input.Items is null||input.Items.Length==0||input.Items.Select(r=>r.Id).Where(id=>id>0).Distinct().Count()!=input.Items.Count(r=>r.Id>0))throw new ArgumentException("Kayıt listesi geçersiz.");
foreach(var r in input.Items)
{
// An update must target a row that already belongs to this company. Negative ids are refused.
if(r.Id<0||(r.Id>0&&!previous.Any(p=>Convert.ToInt32(p["Id"])==r.Id)))throw new ErpAccessDeniedException();
await Write(tx,r.Id,new(){["Kod"]=r.Kod,["Adi"]=r.Adi,["Grup"]=r.Grup,["HesapKodu"]=r.HesapKodu,["Aciklama"]=r.Aciklama,["BA"]=r.BA,["Sira"]=r.Sira,["Hesapla"]=r.Hesapla,["GrupHesabi"]=r.GrupHesabi},"Kaydet",ct);
}
}
else if(action=="standards")
foreach(var r in AccountingIncomeStandards.Rows())await Write(tx,0,new(){["Kod"]=r.Kod,["Adi"]=r.Adi,["Grup"]=r.Grup,["HesapKodu"]=r.HesapKodu,["Aciklama"]=r.Aciklama,["BA"]=r.BA,["Sira"]=r.Sira,["Hesapla"]=r.Hesapla,["GrupHesabi"]=r.GrupHesabi},"Standart Oluştur",ct);
else if(action=="delete")
{
if(input.Id<=0||!previous.Any(p=>Convert.ToInt32(p["Id"])==input.Id))throw new ErpAccessDeniedException();
await using var command=new SqlCommand("DELETE dbo.MuhasebeGelirTablosuKayitlari WHERE Id=@id AND SirketKodu=@company",connection,tx){CommandTimeout=timeout};
command.Parameters.AddWithValue("@id",input.Id);command.Parameters.AddWithValue("@company",context.Company);
// Exactly one deleted row is expected. Anything else aborts the transaction.
if(await command.ExecuteNonQueryAsync(ct)!=1)throw new InvalidOperationException();
await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,13,5,input.Id,"Gelir Tablosu · Sil",false,ct,true);
}
else if(action=="calculate")
{
if(input.From is not DateOnly f||input.To is not DateOnly t)throw new ArgumentException("Tarih aralığı seçin.");
var movements=await Movements(tx,f,t,ct);
// The schema is read once and reused by computed for each rounded field.
var schema=await SqlRecordSchema.Read(connection,tx,Table,timeout,ct);
AccountingIncomeRow[] rows;
decimal? computed(string field,decimal? value)=>value is null?null:SqlRecordSchema.ComputedDecimal(schema,field,value.Value);
// Computed columns are part of the stored result contract; rounding after the report formula prevents drift from screen/PDF.
try{rows=AccountingIncomeRules.Calculate(previous.Select(Model),movements,f,t,DateTime.Now,r=>r with{Borc=computed("Borc",r.Borc),Alacak=computed("Alacak",r.Alacak),Bakiye=computed("Bakiye",r.Bakiye)});}
catch(ArgumentException)when(!input.ShowErrors){throw new ArgumentException("Gelir tablosu hesaplanamadı. Hiçbir sonuç kaydedilmedi. Formül ayrıntısı için Hata Göster seçeneğini açın.");}
// Only rows that have Hesapla set or carry a HesapKodu are stored. Other computed rows are
// discarded.
foreach(var r in rows.Where(r=>r.Hesapla==true||!string.IsNullOrEmpty(r.HesapKodu)))
{
var values=new Dictionary<string,object?>{["Bakiye"]=r.Bakiye,["HesaplanmaZamani"]=r.HesaplanmaZamani};
// Borc and Alacak are overwritten only for Hesapla rows. The other rows get only Bakiye and the
// calculation time.
if(r.Hesapla==true)
{values["Borc"]=r.Borc;values["Alacak"]=r.Alacak;}
await Write(tx,r.Id,values,"Hesapla",ct);
}
}
else throw new ArgumentException("İşlem tanımsız.");
// A closed transaction has a null Connection and is not rolled back again. The rollback uses
// CancellationToken.None so that a cancelled request cannot abort it.
await tx.CommitAsync(ct);return new Ok<bool>(true);
}catch{if(tx.Connection is not null)await tx.RollbackAsync(CancellationToken.None);throw;}
}
/// <summary>
/// The query groups by section and hidden flags, so each distinct combination is checked once. A
/// single inaccessible combination rejects the request.
/// </summary>
internal async Task DemandStoredAmounts(SqlTransaction tx,CancellationToken ct)
{
// Report preview/export is a distinct stored-value surface. Headers hidden by policy reject such rows rather than silently omitting them from a transition preview.
var headers=await SqlRowReader.Read(connection,tx,
"SELECT d.BolumKodu,d.GizliBelge,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden\n"+
"FROM dbo.MuhasebeFisDetaylari d LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu\n"+
"WHERE d.SirketKodu=@company AND d.Turu<90\n"+
"GROUP BY d.BolumKodu,d.GizliBelge,f.BolumKodu,f.GizliBelge",timeout,ct,("@company",context.Company));
// A revoked section must reject stored result generation instead of serializing partially retained preview rows.
if(headers.Any(r=>!context.Visible(r)||!context.Department(r["HeaderDepartment"])||(!context.CanHidden&&r["HeaderHidden"] is bool and true)))throw new ErpAccessDeniedException();
}
async Task<AccountingIncomeMovement[]> Movements(SqlTransaction tx,DateOnly from,DateOnly to,CancellationToken ct)
{
// A year before 1753 is rejected. DateOnly.MaxValue is also refused because adding one day to it
// would overflow. The upper bound is the exclusive midnight after To, so the whole To day counts.
if(from.Year<1753||from>to||to==DateOnly.MaxValue)throw new ArgumentException("Tarih aralığı geçersiz.");
// Posted transaction detail is unavoidable for Gelir Tablosu. Keep it single-connection and parameterized; do not reconstruct SQL from field names.
var rows=await SqlRowReader.Read(connection,tx,
"SELECT p.Kod,d.Tarih,d.Turu,d.Borc,d.Alacak,d.BolumKodu,d.GizliBelge,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden\n"+
"FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu\n"+
"LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu\n"+
"WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end AND d.Turu<90",
timeout,ct,("@company",context.Company),("@from",from.ToDateTime(TimeOnly.MinValue)),("@end",to.ToDateTime(TimeOnly.MinValue).AddDays(1)));
// Vouchers with inaccessible line or header sections must not contribute totals.
if(rows.Any(r=>!context.Visible(r)||!context.Department(r["HeaderDepartment"])||(!context.CanHidden&&r["HeaderHidden"] is bool and true)))throw new ErpAccessDeniedException();
// Kod and Tarih are assumed non-null after the inner join. Turu, Borc and Alacak may be null.
return rows.Select(r=>new AccountingIncomeMovement(Convert.ToString(r["Kod"])!,(DateTime)r["Tarih"]!,r["Turu"]==null?null:Convert.ToInt32(r["Turu"]),r["Borc"] as decimal?,r["Alacak"] as decimal?)).ToArray();
}
}
