/*
 * Collects one company's CRM tracking data for a date range in a single serializable transaction.
 * Customers are read first and narrowed by the caller's access. Their ids and codes then filter
 * every later query. Optional sources that are missing from the database become warning text
 * instead of errors. The filled CrmTrackingData is returned with those warnings only after the
 * commit.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using static Allevik.Platform.Server.CrmReportDataReader;
using CrmTrackingSource = Allevik.Platform.Application.CrmTrackingSource;

namespace Allevik.Platform.Server;
/// <summary>
/// Holds an open connection and the access scope for one read, and starts its own transaction on
/// that connection.
/// </summary>
internal sealed class CrmTrackingStore(SqlConnection connection,string company,int timeout,CustomerAccess access)
{
    SqlConnection view=connection;string company=company;int timeout=timeout;CustomerAccess access=access;
    internal async Task<(CrmTrackingData Data,List<string> Warnings)> Read(DateTime from,DateTime to,int salesperson,CancellationToken ct)
    {
        // Serializable isolation keeps every table in this read consistent with the others. Any
        // exception skips the commit, and the finally block disposes the transaction either way.
        var tx=(SqlTransaction)await view.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var reader=new CrmReportDataReader(view,tx,company,timeout,access);var warnings=new List<string>();
        // Customers that CrmCustomerScope rejects are dropped here, so they are absent from the id
        // and code lists that limit all later queries.
        var customers=(await reader.Rows("SELECT * FROM dbo.Cariler WHERE SirketKodu=@company",ct,("@company",company))).Where(r=>CrmCustomerScope.Allows(r,access)).ToArray();
        // A salesperson of 0 skips this check. A positive id that is not in this company's
        // Plasiyer rows is refused with ErpAccessDeniedException before anything else is read.
        var people=await reader.Rows("SELECT * FROM dbo.Plasiyer WHERE SirketKodu=@company",ct,("@company",company));if(salesperson>0&&!people.Any(p=>Convert.ToInt32(p["PlasiyerId"])==salesperson))throw new ErpAccessDeniedException();
        // The id and code lists come from the already-mapped customers, so data.Cariler must be
        // set before they are serialized.
        var data=new CrmTrackingData{Cariler=customers.Select(Map<CrmTrackingSource.Cari>).ToList(),Plasiyer=people.Select(Map<CrmTrackingSource.Plasiyer>).ToList()};var ids=SqlXmlList.Serialize(data.Cariler.Select(c=>c.CariId));var codes=SqlXmlList.Serialize(data.Cariler.Select(c=>c.Kodu));var id=CustomerPredicate("a.CariId","@customers");var code=CustomerCodePredicate("a.CARIKOD");var priv=MobilePredicate(false);var dated="a.Tarih>=@from AND a.Tarih<=@to";
        // Q sends the same parameter set with every query. A SqlException is turned into a warning
        // and an empty list only when a label is given and every error is 207 (invalid column) or
        // 208 (invalid object). Other errors, and unlabeled queries, propagate.
        async Task<List<T>> Q<T>(string sql,string? optional=null){try{return(await reader.Rows(sql,ct,("@customers",ids),("@codes",codes),("@company",company),("@from",from),("@to",to))).Select(Map<T>).ToList();}catch(SqlException e)when(optional!=null&&e.Errors.Cast<SqlError>().All(error=>error.Number is 208 or 207)){warnings.Add(optional+" kaynağı okunamadı (SQL "+e.Number+"). Bu bölüm eksik.");return [];}}
        // Orders, offers and merch visits also keep rows whose CariId is NULL or 0. A meeting is
        // kept if it falls in the range or has an action in the range. Actions and opportunities
        // fall back to the meeting's customer through COALESCE.
        data.ST_TABLO_ZIYARET=await Q<CrmTrackingSource.ST_TABLO_ZIYARET>("SELECT a.* FROM dbo.ST_TABLO_ZIYARET a WHERE a.ZIYARETZAMAN>=@from AND a.ZIYARETZAMAN<=@to AND "+priv,"Ziyaret");data.Siparisler=await Q<CrmTrackingSource.Siparisler>($"SELECT a.* FROM dbo.Siparisler a WHERE a.SirketKodu=@company AND {dated} AND ({id} OR a.CariId IS NULL OR a.CariId=0)","Sipariş");data.Teklifler=await Q<CrmTrackingSource.Teklifler>($"SELECT a.* FROM dbo.Teklifler a WHERE a.SirketKodu=@company AND {dated} AND ({id} OR a.CariId IS NULL OR a.CariId=0)","Teklif");data.CrmGorusmeAksiyon=await Q<CrmTrackingSource.CrmGorusmeAksiyon>("SELECT a.* FROM dbo.CrmGorusmeAksiyon a LEFT JOIN dbo.CrmMusteriGorusme g ON g.Id=a.CrmGorusmeId WHERE "+dated+" AND "+CustomerPredicate("COALESCE(a.CariId,g.CariId)","@customers"),"CRM Aksiyon");data.CrmMusteriGorusme=await Q<CrmTrackingSource.CrmMusteriGorusme>($"SELECT a.* FROM dbo.CrmMusteriGorusme a WHERE {id} AND (({dated}) OR EXISTS(SELECT 1 FROM dbo.CrmGorusmeAksiyon ac WHERE ac.CrmGorusmeId=a.Id AND ac.Tarih>=@from AND ac.Tarih<=@to))","CRM Görüşme");data.CrmFirsatlar=await Q<CrmTrackingSource.CrmFirsatlar>("SELECT a.* FROM dbo.CrmFirsatlar a LEFT JOIN dbo.CrmMusteriGorusme g ON g.Id=a.PotansiyelMusteriId WHERE "+CustomerPredicate("COALESCE(a.CariHesapId,g.CariId)","@customers"),"CRM Fırsat");
        data.MerchZiyaret=await Q<CrmTrackingSource.MerchZiyaret>("SELECT a.* FROM dbo.MerchZiyaret a WHERE a.SirketKodu=@company AND a.BaslangicTarihi>=@from AND a.BaslangicTarihi<=@to AND ("+id+" OR a.CariId IS NULL OR a.CariId=0)","Merch Ziyaret");data.CariSube=await Q<CrmTrackingSource.CariSube>("SELECT a.* FROM dbo.CariSube a WHERE a.SirketKodu=@company AND "+id,"Cari Sevk Şubeleri");data.ST_TABLO_RUT=await Q<CrmTrackingSource.ST_TABLO_RUT>("SELECT a.* FROM dbo.ST_TABLO_RUT a WHERE a.FIRMNR=@company AND "+code,"Rut Sevk Şubeleri");
        // COL_LENGTH returns NULL when the column is absent, so branch codes are read only if it
        // exists. Otherwise a warning is added, because this unlabeled query would not be caught
        // by Q.
        var has=await reader.Rows("SELECT COL_LENGTH(N'dbo.ST_TABLO_ZIYARET',N'CariSubeKodu') length",ct);if(has[0]["length"]!=null)data.VisitBranchCodes=await Q<CrmTrackingRules.ZiyaretSevkDto>("SELECT a.ID,a.CariSubeKodu FROM dbo.ST_TABLO_ZIYARET a WHERE a.ZIYARETZAMAN>=@from AND a.ZIYARETZAMAN<=@to AND "+code);else warnings.Add("ST_TABLO_ZIYARET.CariSubeKodu alanı yok; doğrudan ziyaret sevk şubesi eşlemesi okunamadı. Sipariş/rut ve cari konumu öncelikleri korunur. CRM-TrackingBranchColumn.sql kurulum scripti ayrıca uygulanmalıdır.");
        await tx.CommitAsync(ct);return(data,warnings);}finally{tx.Dispose();}
    }
}
