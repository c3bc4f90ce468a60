/*
 * Builds the summary shown for a quick transaction on one customer. All of its reads run inside a
 * single RepeatableRead transaction, which is committed at the end. The customer is checked
 * against the caller's access and must not be an archived type (90). Unless amounts are hidden,
 * grouped totals are then summed from invoices, dispatch slips and account movements, and the open
 * balance is computed. Finally the first cash box with currency 1 is looked up.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class CustomerQuickTransactionStore(SqlConnection connection,string company,int timeout)
{
 internal async Task<object> Load(int id,CustomerAccess access,bool hidden,bool hideAmounts,CancellationToken ct)
 {
  using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
   // A missing customer is reported as access denied, the same error as a customer the caller may
   // not see.
   var customer=(await SqlRowReader.Read(connection,tx,"SELECT CariId,Kodu,Adi,Turu,YetkiKodu,BolumKodu FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();string S(string key)=>Convert.ToString(customer[key])??"";
   // For a restricted caller, an empty authority code or department on the card passes. A
   // non-empty value must appear in the caller's lists, and the card type must not be one of the
   // caller's hidden types.
   if(!access.Unrestricted&&((S("YetkiKodu")!=""&&!access.Codes.Contains(S("YetkiKodu")))||(S("BolumKodu")!=""&&!access.Departments.Contains(S("BolumKodu")))||access.HiddenTypes.Contains(Convert.ToInt16(customer["Turu"]??0))))throw new ErpAccessDeniedException();
   if(Convert.ToInt16(customer["Turu"]??0)==90)throw new CardRuleException("Arşivdeki cari hesap yeni işlemde kullanılamaz.",409,null);using var q=new SqlCommand(){Connection=connection,Transaction=tx,CommandTimeout=timeout};q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",company);var scope=CustomerFinancialReader.DepartmentScope(q,access.Unrestricted?null:access.Departments);if(!hidden)scope+=" AND (h.GizliBelge IS NULL OR h.GizliBelge=0)";var totals=new Dictionary<string,decimal>();
   // Every call reuses the same command and its parameters and replaces only CommandText. Each
   // type code is mapped to a key, and codes that share a key add up. For example, 71 and 72 both
   // add to "bank-in".
   async Task Totals(string table,string condition,string amount,Dictionary<int,string> types){q.CommandText=$"SELECT h.Turu,COALESCE(SUM(COALESCE(h.[{amount}],0)),0) FROM dbo.[{table}] h WHERE h.CariId=@id AND h.SirketKodu=@company {scope} AND ({condition}) GROUP BY h.Turu";using var reader=await q.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))if(types.TryGetValue(Convert.ToInt32(reader.GetValue(0)),out var kind))totals[kind]=totals.GetValueOrDefault(kind)+Convert.ToDecimal(reader.GetValue(1));}
   // When amounts are hidden, no totals query runs: totals stays empty and balance stays null.
   decimal? balance=null;if(!hideAmounts){await Totals("Belgeler","h.Durumu=0 AND h.Turu IN(1,4,8,9)","Net",new(){[8]="sales",[1]="purchases",[9]="service-sales",[4]="service-purchases"});
   // Only dispatch slips with no linked invoice (FaturaId NULL or <= 0) are counted.
   await Totals("MalzemeFisleri","h.Durumu=0 AND h.Turu IN(11,18) AND (h.FaturaId IS NULL OR h.FaturaId<=0)","Net",new(){[18]="dispatch-sales",[11]="dispatch-purchases"});
    // Balance is Borc minus Alacak over the scoped movements. Magnitudes below 0.005 become 0; for
    // example, -0.004 reports as 0.
    await Totals("CariHareketleri","h.GirisCikisKodu<>0 AND h.Turu IN(1,10,2,11,71,72,73,74,61,62)","Tutar",new(){[1]="cash-in",[10]="cash-out",[2]="card-in",[11]="card-out",[71]="bank-in",[72]="bank-in",[73]="bank-out",[74]="bank-out",[61]="cheque-in",[62]="cheque-out"});q.CommandText="SELECT COALESCE(SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)),0) FROM dbo.CariHareketleri h WHERE h.CariId=@id AND h.SirketKodu=@company "+scope;var value=await q.ExecuteScalarAsync(ct);balance=Convert.ToDecimal(value);if(Math.Abs(balance.Value)<.005m)balance=0;}
   // The cash box query picks the lowest ID among boxes with DovizTuru 1, and finding none gives
   // CashBoxId 0. CardBalanceVisible is always false.
   q.CommandText="SELECT TOP(1) ID FROM dbo.KasaKartlari WHERE SirketKodu=@company AND DovizTuru=1 ORDER BY ID";var cash=await q.ExecuteScalarAsync(ct);await tx.CommitAsync(ct);return new{Customer=new{Id=id,Code=S("Kodu"),Name=S("Adi")},Totals=totals,Balance=balance,CashBoxId=cash is null or DBNull?0:Convert.ToInt32(cash),AmountsHidden=hideAmounts,CardBalanceVisible=false};
 }
}
