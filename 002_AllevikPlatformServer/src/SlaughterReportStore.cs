/*
 * Builds filtered queries over the slaughter animals table for one company. Each query starts from
 * Command, which binds @company, and adds Scope, which joins the customer predicate and, when
 * hideEmpty is set, the ear-tag filter. Options reads the pick lists, and Print reads the report
 * rows with the shared column list.
 */
namespace Allevik.Platform.Server;

using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

/// <summary>
/// Reads the slaughter report choices and rows of one company within the customer scope and, when
/// hideEmpty is set, only animals with an ear tag.
/// </summary>
internal sealed class SlaughterReportStore(SqlConnection connection,string company,CustomerAccess access,bool hideEmpty,int timeout)
{
  SqlCommand Command(){var q=new SqlCommand("",connection){CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);return q;}
  /// <summary>
  /// Pass the command that will run the text, since the customer predicates bind their values on
  /// it. With hideEmpty, a tag that is the empty string is excluded, while a null tag is kept.
  /// </summary>
  string Scope(SqlCommand q)=>"h.SirketKodu=@company AND "+SlaughterScope.CustomerPredicate(q,access)+(hideEmpty?" AND NOT((N''=h.KupeNo) AND h.KupeNo IS NOT NULL)":"");
  /// <summary>
  /// Customers (type 2 takes none) and breeders of the animals in scope.
  /// </summary>
  internal async Task<object> Options(int type,CancellationToken ct)
  {
    SlaughterReportRules.Program(type);
    var customers=new List<Dictionary<string,object?>>();
    // For type 2, customers stays an empty list. Only customers within access that own at least
    // one animal in scope are listed.
    if(type!=2){using var q=Command();q.CommandText="SELECT c.CariId id,c.Kodu code,c.Adi name FROM dbo.Cariler c WHERE c.SirketKodu=@company AND "+SqlAccessScope.Customer(q,access,"c")+" AND EXISTS(SELECT 1 FROM dbo.MezbaaHayvanlar h WHERE h.CariId=c.CariId AND "+Scope(q)+") ORDER BY c.Kodu";customers=await MaterialService.Read(q,ct);}
    using var b=Command();b.CommandText="SELECT DISTINCT h.BesiciAdiSoyadi name FROM dbo.MezbaaHayvanlar h WHERE ISNULL(h.BesiciAdiSoyadi,N'')<>N'' AND "+Scope(b)+" ORDER BY h.BesiciAdiSoyadi";
    // Breeder names go out under the key cars.
    return new{customers,cars=await MaterialService.Read(b,ct)};
  }
  /// <summary>
  /// Animals entered from From through the whole To day; -1 and 0 filters mean all.
  /// </summary>
  internal async Task<ReportDataSnapshot> Print(int type,SlaughterReportFilter filter,CancellationToken ct)
  {
    SlaughterReportRules.Validate(type,filter);
    // @to is the day after To's date, so a To of the 5th at noon still keeps animals entered late
    // on the 5th.
    using var q=Command();q.Parameters.AddWithValue("@from",filter.From.Date);q.Parameters.AddWithValue("@to",filter.To.Date.AddDays(1));q.Parameters.AddWithValue("@breeder",filter.Breeder);q.Parameters.AddWithValue("@customer",filter.CustomerId);q.Parameters.AddWithValue("@general",filter.General);q.Parameters.AddWithValue("@offal",filter.Offal);q.Parameters.AddWithValue("@group",filter.AnimalGroup);
    // An @group of 1 keeps types whose Kucukbas is 1, and any other nonzero value keeps the rest;
    // a type with no Kucukbas counts as 0.
    q.CommandText="SELECT "+string.Join(",",SlaughterReportRules.Columns.Select(c=>"h.["+c.Name+"]"))+" FROM dbo.MezbaaHayvanlar h WHERE "+Scope(q)+" AND h.GirisTarihi>=@from AND h.GirisTarihi<@to AND (@breeder=N'' OR h.BesiciAdiSoyadi=@breeder) AND (@customer=0 OR h.CariId=@customer)"
      +" AND (@general=-1 OR h.KesimSonrasiVeterinerKontrolDurumKodu=@general) AND (@offal=-1 OR h.KesimSonrasiVeterinerKontrolSakatatDurumKodu=@offal)"
      +" AND (@group=0 OR EXISTS(SELECT 1 FROM dbo.MezbaaHayvanTurleri t WHERE t.Id=h.TurId AND ISNULL(t.Kucukbas,0)=CASE WHEN @group=1 THEN 1 ELSE 0 END)) ORDER BY h.GirisTarihi,h.Id";
    var rows=await MaterialService.Read(q,ct);
    return new ReportDataSnapshot("MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor",[new ReportDataTable("MezbaaHayvanlar",SlaughterReportRules.Columns,rows)]);
  }
}
