/*
 * Reads material quantities inside the caller's SQL transaction: open production-order
 * reservations, reserved open sales-order quantities, and the document numbers of recent receipts
 * that still make up the stock balance. Each query appends the access predicate built by
 * MovementScope and holds its locks until the transaction ends.
 */
using System.Data; using Microsoft.Data.SqlClient; using Allevik.Platform.Application; using Allevik.Platform.Contracts;
namespace Allevik.Platform.Server;
sealed partial class ProductTreeStore{
    /// <summary>
    /// Each line counts AnaMiktari, or else Miktar times BrmCarpani with 0 read as 1, so Miktar 4
    /// with BrmCarpani 0 gives 4. Only Durumu 0 orders from the last 30 days count. The warehouse
    /// is SarfAmbar unless it is 0, else the header's AmbarId. An empty department skips that
    /// filter, and no rows yields 0.
    /// </summary>
    async Task<decimal> ProductionReserved(SqlTransaction t,int material,int warehouse,string department,CancellationToken ct){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT ISNULL(SUM(COALESCE(d.AnaMiktari,d.Miktar*COALESCE(NULLIF(d.BrmCarpani,0),1))),0) n FROM dbo.UretimIsEmriDetaylari d WITH(HOLDLOCK) JOIN dbo.UretimIsEmirleri h WITH(HOLDLOCK) ON h.IsEmriId=d.IsEmriId WHERE h.SirketKodu=@c AND h.Durumu=0 AND h.Tarih>=@from AND d.MalzemeId=@m AND COALESCE(NULLIF(d.SarfAmbar,0),h.AmbarId)=@w AND (@department='' OR h.BolumKodu=@department) AND "+scope;q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@from",DateTime.Now.AddDays(-30));q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@department",department);var r=await MaterialService.Read(q,ct);return N(r.Single(),"n");}
    /// <summary>
    /// Each reserved line adds AnaMiktari minus the realized amount capped at AnaMiktari, so 10
    /// ordered with 3 realized adds 7, and with 12 realized adds 0.
    /// </summary>
    async Task<decimal> ProductionSalesReservations(SqlTransaction t,int material,string warehouse,CancellationToken ct){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT ISNULL(SUM(h.AnaMiktari-CASE WHEN h.GerceklesenAnaMiktar>h.AnaMiktari THEN h.AnaMiktari ELSE h.GerceklesenAnaMiktar END),0) n FROM dbo.SiparisDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.AmbarKodu=@w AND h.RezerveEdilsin=1 AND "+scope;q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);var r=await MaterialService.Read(q,ct);return N(r.Single(),"n");}
    /// <summary>
    /// Fetching one row past 250000 detects overflow and throws a 409. The balance is the sum of
    /// AnaMiktari signed by GirisCikisKodu. Rows with code 1 are then taken newest first until the
    /// balance is covered: a balance of 15 with receipts 10, 8, 5 returns the first two numbers.
    /// The result ends with a newline unless it is empty.
    /// </summary>
    async Task<string> ProductionReferences(SqlTransaction t,int material,string warehouse,string department,CancellationToken ct){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,context.Access);q.CommandText="SELECT TOP(250001) h.ID,h.Tarih,h.No,h.AnaMiktari,h.GirisCikisKodu FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.Tarih<=@end AND h.AmbarKodu=@w AND (@d='' OR h.BolumKodu=@d) AND "+scope+" ORDER BY h.Tarih DESC,h.ID DESC";q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@end",DateTime.Now.Date.AddDays(1).AddSeconds(-1));q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@d",department);var r=await MaterialService.Read(q,ct);if(r.Count>250000) throw new CardRuleException("FIFO belge referansları hareket sınırını aşıyor.",409,null);var remaining=r.Sum(x=>N(x,"AnaMiktari")*I(x,"GirisCikisKodu"));var notes=new List<string>();foreach(var row in r.Where(x=>I(x,"GirisCikisKodu")==1)){if(remaining<=0)break;notes.Add(S(row,"No"));remaining-=N(row,"AnaMiktari");}return string.Join("\n",notes)+(notes.Count>0?"\n":"");}
}
