/*
 * Loads the customer cards and their account movements for a portfolio report, using the
 * connection and transaction the caller supplies. Read runs two queries in a fixed order. The
 * first selects the cards allowed by the caller's access scope and the report filter. The IDs of
 * those cards then limit the second query, which reads movements. The cards are returned as raw
 * row dictionaries, and the movements as typed records grouped by customer ID.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class CustomerPortfolioReportStore(SqlConnection c,SqlTransaction tx,string company,int timeout)
{
SqlConnection cn=c;SqlTransaction? tr=tx;string co=company;int to=timeout;
/// <summary>
/// SQL CASE expression that turns h.Turu into the TurAdi label column. Codes it does not list, and
/// several codes it does list, yield an empty string.
/// </summary>
const string MovementTypes="CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END";
internal async Task<(List<Dictionary<string,object?>> Cards,ILookup<int,CustomerPortfolioMovement> Movements)> Read(CustomerMenuReportFilter f,CustomerAccess access,DateTime? end,bool actual,CancellationToken ct)
{
 using var q=new SqlCommand();q.Parameters.AddWithValue("@company",co);
 // In "valor" mode, only active cards are kept, and cards marked as potential customers are
 // dropped; a NULL PotansiyelMusteri counts as not potential.
 var w=CustomerMenuReportScope.Cards(q,access,f,"c");if(f.Mode=="valor")w+=" AND c.Aktif=1 AND (c.PotansiyelMusteri=0 OR c.PotansiyelMusteri IS NULL)";
 // Currency 1 also matches cards whose DovizTuru is NULL, so selecting it includes cards with no
 // currency set.
 if(f.Currencies is {Length:>0}){q.Parameters.AddWithValue("@currencies",SqlXmlList.Serialize(f.Currencies));w+=" AND (c.DovizTuru IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@currencies")+")"+(f.Currencies.Contains(1)?" OR c.DovizTuru IS NULL":"")+")";}
 // TOP(10001) reads one row past the limit so that the next line can tell a full result from a
 // truncated one. The country-name column is added only in "balances" mode. Rows are ordered by
 // Kodu, then CariId.
 var cards=await SqlRowReader.Read(cn,tr,$"SELECT TOP(10001) c.*,p.Kodu TemsilciKodu,p.Adi TemsilciAdi,d.[MerkezBankasıKodu] DovizAdi,\r\n{(f.Mode=="balances"?"(SELECT MAX(u.UlkeAdi) FROM dbo.Ulkeler u WHERE u.IkiliKod=c.Ulke) RaporUlkeAdi,":"")}\r\n(SELECT MAX(g.Adi) FROM dbo.CariGruplari g WHERE g.SirketKodu=c.SirketKodu AND g.GrupKodu=c.GrupKodu) CariGrupAdi\r\nFROM dbo.Cariler c LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu\r\nLEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=c.DovizTuru WHERE {w} ORDER BY c.Kodu,c.CariId",to,ct,CustomerMenuReportScope.Parameters(q));
 if(cards.Count>10000)throw new CardRuleException("Rapor 10.000 cari sınırını aşıyor; kısmi rapor üretilmedi.",409,null);
 // A request for one customer must resolve to exactly one visible card. Zero matches and several
 // matches are both treated as access denied.
 if(f.CustomerId>0&&cards.Count!=1)throw new ErpAccessDeniedException();
 // A restricted caller who names any department outside their own access is refused, rather than
 // having that department filtered out.
 if(f.Departments is {Length:>0}&&!access.Unrestricted&&f.Departments.Any(d=>!access.Departments.Contains(d)))throw new ErpAccessDeniedException();
 // The parameters are rebuilt from nothing for the movement query. The card IDs read above become
 // the @cards list, so movements can only belong to cards that passed the scope checks.
 q.Parameters.Clear();q.Parameters.AddWithValue("@company",co);q.Parameters.AddWithValue("@cards",SqlXmlList.Serialize(cards.Select(r=>r["CariId"])));
 // The department scope uses the requested departments if any are given. Otherwise a restricted
 // caller gets their own departments, and an unrestricted caller gets null, which means no
 // department limit.
 var scope=CustomerFinancialReader.DepartmentScope(q,f.Departments is {Length:>0}?f.Departments:access.Unrestricted?null:access.Departments);
 // With "hidden" and actual false, only rows flagged 1 are kept. With actual true, NULL flags are
 // kept as well. Any value other than "normal" or "hidden" adds no filter. The end date is
 // inclusive.
 var visible=f.Visibility switch{"normal"=>" AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)","hidden"when !actual=>" AND h.GizliBelge=1","hidden"=>" AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)",_=>""};string movingDate="";if(end is{}e){q.Parameters.AddWithValue("@end",e);movingDate=" AND h.Tarih<=@end";}string moving="";
 if(f.MovementProjects is {Length:>0}){q.Parameters.AddWithValue("@projects",SqlXmlList.Serialize(f.MovementProjects));moving=" AND h.ProjeId IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@projects")+")";}
 // Uses the same one-extra-row limit check. Rows with a NULL Tarih are excluded, and the cast in
 // the return statement relies on that. Ordering by CariId, Tarih and ID keeps each customer's
 // group in date order.
 var rows=await SqlRowReader.Read(cn,tr,$"SELECT TOP(250001) h.ID,h.CariId,h.Tarih,h.Vade,h.Borc,h.Alacak,h.DovizTuru,h.DovizTutar,h.No,h.Aciklama,h.Turu,\r\np.Kodu TemsilciKodu,p.Adi TemsilciAdi,h.Tutar,h.DovizKuru,h.PlasiyerId,h.BolumKodu,h.KayitTarihi,h.AcikTutar,\r\nj.Kodu ProjeKodu,j.Adi ProjeAdi,COALESCE(d.[MerkezBankasıKodu],N'TRY') DovizAdi,{MovementTypes} TurAdi\r\nFROM dbo.CariHareketleri h LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.ProjeKodlari j ON j.Id=h.ProjeId AND j.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru\r\nWHERE h.SirketKodu=@company AND h.CariId IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@cards")}) AND h.Tarih IS NOT NULL {scope} {visible} {movingDate} {moving}\r\nORDER BY h.CariId,h.Tarih,h.ID",to,ct,CustomerMenuReportScope.Parameters(q));
 if(rows.Count>250000)throw new CardRuleException("Rapor 250.000 kaynak hareket sınırını aşıyor; kısmi rapor üretilmedi.",409,null);
 // Each movement row is turned into a record, reading numbers through N and text through T.
 // ToLookup groups the records by customer and keeps the query's row order within each group.
 return(cards,rows.Select(r=>new CustomerPortfolioMovement((int)N(r,"ID"),(int)N(r,"CariId"),(DateTime)r["Tarih"]!,r["Vade"] as DateTime?,N(r,"Borc"),N(r,"Alacak"),(int)N(r,"DovizTuru"),N(r,"DovizTutar"),T(r,"No"),T(r,"Aciklama"),(int)N(r,"Turu"),T(r,"TemsilciKodu"),T(r,"TemsilciAdi"),N(r,"Tutar"),N(r,"DovizKuru"),(int)N(r,"PlasiyerId"),T(r,"BolumKodu"),T(r,"ProjeKodu"),T(r,"ProjeAdi"),r["KayitTarihi"] as DateTime?,N(r,"AcikTutar"),T(r,"DovizAdi"),T(r,"TurAdi"))).ToLookup(m=>m.CustomerId));
}
/// <summary>
/// Shared number reader used for every numeric column of a movement row.
/// </summary>
internal static decimal N(Dictionary<string,object?> r,string k)=>CustomerGuideReportRules.Number(r,k);
internal static string T(Dictionary<string,object?> r,string k)=>CustomerGuideReportRules.Text(r,k);
}
