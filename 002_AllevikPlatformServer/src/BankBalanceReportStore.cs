/*
 * Builds bank balance reports for one company and limits them to the accounts the customer's
 * access allows. The constructor supplies the connection, company, access and timeout that every
 * query shares. Accounts loads the visible account rows. Totals groups their movements into
 * per-account sums through BankBalanceReports.Total. Status and Dated each open one
 * repeatable-read transaction, run all their reads inside it, add computed columns, and commit
 * before returning. Options reads active accounts without a transaction.
 */
namespace Allevik.Platform.Server;

using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Text.Json;

internal sealed class BankBalanceReportStore(SqlConnection connection, string company, CustomerAccess access, int timeout)
{
    private const string AccountSql = """
SELECT b.ID,b.BankaId,b.Aktif,b.BolumKodu,b.HesapAdi,b.DovizTuru,b.HesapKodu,b.HesapNo,b.HesapTuru,
  b.Iban,b.Il,b.Ilce,b.KrediLimiti,b.Sube,b.SubeKodu,b.TeminatTutari,b.OzelKodu,b.SirketKodu,b.YetkiKodu,
  COALESCE(d.[MerkezBankasıKodu],N'') DovizturuSozel,COALESCE(d.KurDovizTuru,0) FixedRate,
  COALESCE(k.Adi,N'') AnaBanka,COALESCE(b.CanliBakiye,0) CanliBakiye,b.CanliBakiyeTarihi
FROM dbo.BankaHesaplari b
LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=b.DovizTuru
LEFT JOIN dbo.Bankalar k ON k.ID=b.BankaId AND k.SirketKodu=b.SirketKodu
WHERE b.SirketKodu=@company AND (@active=0 OR b.Aktif=1)
  AND (@unrestricted=1 OR @dated=0 AND ISNULL(b.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments))
    OR @dated=1 AND (ISNULL(b.YetkiKodu,N'')=N'' OR b.YetkiKodu IN(SELECT [value] FROM OPENJSON(@codes))))
ORDER BY b.ID
""";
    /// <summary>
    /// Column types for Status rows, including the computed columns it adds. YetkiKodu and
    /// FixedRate are absent because they are removed before rows are returned.
    /// </summary>
    internal static readonly ReportDataColumn[] StatusColumns = [.. new[] { "BankaId", "DovizTuru", "HesapTuru", "ID" }.Select(k=>new ReportDataColumn(k,"int")), new("Aktif","boolean"),
        .. new[] { "BolumKodu", "HesapAdi", "HesapKodu", "HesapNo", "Iban", "Il", "Ilce", "Sube", "SubeKodu", "OzelKodu", "SirketKodu", "DovizturuSozel", "TurAdi", "AnaBanka", "BakiyeKontrol", "Rapor Filtresi" }.Select(k=>new ReportDataColumn(k,"string")),
        .. new[] { "KrediLimiti", "TeminatTutari", "SenetBakiyesi", "CekBakiyesi", "CanliBakiye", "Bakiye", "DovizliBakiye", "YerelBorcToplami", "YerelAlacakToplami", "DovizliBorcToplami", "DovizliAlacakToplami" }.Select(k=>new ReportDataColumn(k,"decimal")),
        new("CanliBakiyeTarihi","dateTime")];

    /// <summary>
    /// A missing key or null value reads as 0, or as an empty string in S.
    /// </summary>
    private static int I(Dictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    private static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0);
    private static string S(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";

    private async Task<List<Dictionary<string, object?>>> Accounts(bool dated, bool active, SqlTransaction? tx, CancellationToken ct)
    {
        // The department and code lists are sent as JSON arrays so OPENJSON can expand them inside
        // IN.
        var rows=await SqlRowReader.Read(connection,tx,AccountSql,timeout,ct,("@company",company),("@active",active),("@dated",dated),("@unrestricted",access.Unrestricted),("@departments",JsonSerializer.Serialize(access.Departments)),("@codes",JsonSerializer.Serialize(access.Codes)));
        if (dated && !access.Unrestricted)
        {
            // Repeats the code check with ordinal comparison, since the SQL IN follows the column
            // collation. A code that differs only in case is dropped here.
            rows.RemoveAll(r=>S(r,"YetkiKodu") is { Length: >0 } code && !access.Codes.Contains(code, StringComparer.Ordinal));
        }
        // YetkiKodu is used only for filtering and is removed from the output.
        foreach (var row in rows) row.Remove("YetkiKodu");
        return rows;
    }

    /// <summary>
    /// Active accounts, ordered by HesapKodu ordinally, projected to id, code and title for
    /// selection lists.
    /// </summary>
    internal async Task<object[]> Options(CancellationToken ct) => [.. (await Accounts(false,true,null,ct)).OrderBy(r=>S(r,"HesapKodu"), StringComparer.Ordinal).Select(r=>new { id=I(r,"ID"), code=S(r,"HesapKodu"), title=S(r,"HesapAdi") })];

    private async Task<Dictionary<int, BankBalanceTotals>> Totals(List<Dictionary<string,object?>> accounts, DateOnly to, bool dated, string visibility, bool canHidden, bool actual, SqlTransaction? tx, CancellationToken ct)
    {
        // Dated mode takes everything before midnight of the next day: to=31.03 gives Tarih<01.04
        // 00:00. Non-dated mode uses the inclusive bound from ReportPrintRules.End.
        var ids=JsonSerializer.Serialize(accounts.Select(r=>I(r,"ID"))); var date=to.AddDays(1).ToDateTime(TimeOnly.MinValue); var until=ReportPrintRules.End(to);
        // Hidden-document rules apply only in non-dated mode. Without canHidden, hidden rows are
        // excluded. The 'hidden' visibility also takes a null GizliBelge when actual is set.
        var rows=await SqlRowReader.Read(connection,tx,"""
SELECT h.BankaId,h.Borc,h.Alacak,h.Komisyon,h.Turu,h.DovizTuru,h.DovizTutar,h.DovizKuru
FROM dbo.BankaHareketleri h
WHERE h.SirketKodu=@company AND h.BankaId IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@ids))
  AND ((@dated=1 AND h.Tarih<@next) OR (@dated=0 AND h.Tarih<=@until))
  AND (@dated=1 OR ((@canHidden=1 OR ISNULL(h.GizliBelge,0)=0)
    AND (@visibility=N'all' OR @visibility=N'normal' AND ISNULL(h.GizliBelge,0)=0
      OR @visibility=N'hidden' AND (h.GizliBelge=1 OR @actual=1 AND h.GizliBelge IS NULL))))
ORDER BY h.ID
""",timeout,ct,("@company",company),("@ids",ids),("@dated",dated),("@next",date),("@until",until),("@canHidden",canHidden),("@visibility",visibility),("@actual",actual));
        // Accounts without movements get no entry, and callers fall back to Total([]).
        return rows.Select(r=>new BankBalanceMovement(I(r,"BankaId"),N(r,"Borc"),N(r,"Alacak"),N(r,"Komisyon"),I(r,"Turu"),I(r,"DovizTuru"),N(r,"DovizTutar"),N(r,"DovizKuru"))).GroupBy(r=>r.AccountId).ToDictionary(g=>g.Key, g=>BankBalanceReports.Total(g));
    }

    internal async Task<List<Dictionary<string, object?>>> Status(ReportPrintFilter filter, bool canHidden, bool actual, CancellationToken ct)
    {
        // Repeatable read keeps the rows already read unchanged by others until commit, so
        // accounts, movements and check sums agree.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        var accounts=await Accounts(false,true,tx,ct);
        // A requested account outside the visible active set is denied before the type filter, so
        // a non-matching type alone gives an empty result instead of an error.
        if(filter.DocumentId>0 && !accounts.Any(r=>I(r,"ID")==filter.DocumentId)) throw new ErpAccessDeniedException();
        // With a type list, accounts whose HesapTuru is null are excluded. A null list keeps every
        // type.
        accounts=accounts.Where(r=>(filter.DocumentId==0 || I(r,"ID")==filter.DocumentId) && (filter.BankAccountTypes==null || r["HesapTuru"] is not null && filter.BankAccountTypes.Contains(I(r,"HesapTuru")))).ToList();
        // Status requires filter.To to be set.
        var totals=await Totals(accounts,filter.To!.Value,false,filter.Visibility,canHidden,actual,tx,ct);
        var checks=await OutstandingChecks(tx,"Cekler",accounts,ct); var docs=await OutstandingChecks(tx,"Senetler",accounts,ct);
        foreach(var r in accounts)
        {
            var id=I(r,"ID"); var total=totals.GetValueOrDefault(id)??BankBalanceReports.Total([]); int type=I(r,"HesapTuru");
            // A null or out-of-range type gives an empty type name.
            r["TurAdi"]=r["HesapTuru"]!=null && type>=0 && type<BankRules.AccountTypes.Length ? BankRules.AccountTypes[type] : "";
            // Zero balances are stored as null instead of 0.
            r["Bakiye"]=total.Local==0?null:total.Local; r["DovizliBakiye"]=total.Foreign==0?null:total.Foreign;
            r["YerelBorcToplami"]=total.Debit; r["YerelAlacakToplami"]=total.Credit; r["DovizliBorcToplami"]=total.ForeignDebit; r["DovizliAlacakToplami"]=total.ForeignCredit;
            // Accounts with no outstanding checks or notes get 0.
            r["CekBakiyesi"]=checks.GetValueOrDefault(id); r["SenetBakiyesi"]=docs.GetValueOrDefault(id);
            r["BakiyeKontrol"]=BankRules.BalanceCheck(total.Foreign,N(r,"CanliBakiye"));
            // FixedRate is removed here, since it is only needed for rate lookup.
            r["Rapor Filtresi"]="Son Tarih : "+filter.To!.Value.ToString("dd.MM.yyyy"); r.Remove("FixedRate");
        }
        await tx.CommitAsync(ct); return accounts;
    }

    internal async Task<List<Dictionary<string,object?>>> Dated(BankBalanceQuery query,CancellationToken ct)
    {
        // Validation runs before the transaction is opened.
        BankBalanceReports.Validate(query);
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        var accounts=await Accounts(true,query.ActiveOnly,tx,ct); var totals=await Totals(accounts,query.To,true,"all",true,false,tx,ct);
        // Rates are taken from five days before To: To=10.06 reads from 05.06 00:00.
        var rows=await SqlRowReader.Read(connection,tx,"SELECT DovizTuru,Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WHERE SirketKodu=@company AND Tarih>=@start ORDER BY ID",timeout,ct,("@company",company),("@start",query.To.ToDateTime(TimeOnly.MinValue).AddDays(-5)));
        var rates=rows.Select(r=>new BankRateQuote(I(r,"DovizTuru"),Convert.ToDateTime(r["Tarih"]),N(r,"AlisKuru"),N(r,"SatisKuru"))).ToArray();
        var result=new List<Dictionary<string,object?>>(); var local=new Dictionary<int,decimal>();
        foreach(var r in accounts.OrderBy(r=>S(r,"HesapKodu"),StringComparer.Ordinal))
        {
            // A null currency counts as kind 1. The rate is computed once per kind and reused for
            // later accounts of that kind.
            int kind=r["DovizTuru"]==null?1:I(r,"DovizTuru"); if(!local.TryGetValue(kind,out var rate)) local[kind]=rate=BankBalanceReports.Rate(query.To,kind,I(r,"FixedRate")==1,query.Rate=="selling",rates);
            var row=BankBalanceReports.DatedRow(I(r,"ID"),S(r,"HesapKodu"),S(r,"HesapAdi"),S(r,"HesapNo"),kind,S(r,"DovizturuSozel"),totals.GetValueOrDefault(I(r,"ID"))??BankBalanceReports.Total([]),rate);
            // With HideZero, rows that BankBalanceReports.IsZero reports as zero are left out.
            if(!query.HideZero || !BankBalanceReports.IsZero(row)) result.Add(row);
        }
        await tx.CommitAsync(ct); return result;
    }

    private async Task<Dictionary<int,decimal>> OutstandingChecks(SqlTransaction tx,string table,List<Dictionary<string,object?>> accounts,CancellationToken ct)
    {
        // Sums Tutar per collecting account for Durumu 2 or 3. It is called with Cekler and
        // Senetler, and accounts with no rows are absent from the result.
        var rows=await SqlRowReader.Read(connection,tx,$"SELECT TahsileCikilanBankaHesapId Id,SUM(COALESCE(Tutar,0)) Amount FROM dbo.[{table}] WHERE SirketKodu=@company AND Durumu IN(2,3) AND TahsileCikilanBankaHesapId IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@ids)) GROUP BY TahsileCikilanBankaHesapId",timeout,ct,("@company",company),("@ids",JsonSerializer.Serialize(accounts.Select(r=>I(r,"ID")))));
        return rows.ToDictionary(r=>I(r,"Id"),r=>N(r,"Amount"));
    }
}
