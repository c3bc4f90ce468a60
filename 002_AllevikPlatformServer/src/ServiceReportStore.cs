/*
 * Builds and runs one SQL query for a system report and returns its rows as a report table. Read
 * checks the request, binds every parameter on one command, composes a shared FROM and WHERE, and
 * picks one of three SELECTs: a per-salesperson summary, order headers, or order lines. The result
 * columns are taken from the reader, so they follow whichever SELECT ran.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs a system report (ServiceReportRules) over its document table for the user's customers:
/// the salesperson summary totals each salesperson's documents of the range (returns subtract);
/// the received order report lists the orders, or their lines when Detailed.
/// </summary>
internal sealed class ServiceReportStore(SqlConnection connection, int timeout, BankContext context, bool hidden)
{
    internal async Task<ReportDataTable> Read(ServiceReportDefinition report, ServiceReportRequest request, CancellationToken ct)
    {
        ServiceReportRules.Validate(request);
        using var q = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        // The customer predicate on alias c is built against this same command and is spliced into
        // the WHERE below.
        var scope = SqlAccessScope.Customer(q, context.Access, "c");
        q.Parameters.AddWithValue("@company", context.Company);
        q.Parameters.AddWithValue("@from", request.From.ToDateTime(TimeOnly.MinValue));
        // The day after To at midnight, used with <, so a To of the 5th keeps documents at any
        // time on the 5th and drops the 6th.
        q.Parameters.AddWithValue("@next", request.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
        q.Parameters.AddWithValue("@hidden", hidden);
        // Return types are added to the document types so that returns are selected at all;
        // @returns alone drives the sign below.
        q.Parameters.AddWithValue("@types", JsonSerializer.Serialize(report.Types.Concat(report.Returns)));
        q.Parameters.AddWithValue("@returns", JsonSerializer.Serialize(report.Returns));
        q.Parameters.AddWithValue("@customers", JsonSerializer.Serialize(request.Customers));
        q.Parameters.AddWithValue("@salespeople", JsonSerializer.Serialize(request.Salespeople));
        // A null search becomes empty, which switches the search filter off.
        q.Parameters.AddWithValue("@search", request.Search ?? "");
        // Empty customer or salesperson lists leave that filter open; the search looks in the
        // customer's code and name.
        var where = $"""
a.SirketKodu=@company AND a.Tarih>=@from AND a.Tarih<@next AND a.Turu IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@types)) AND ISNULL(a.Durumu,0)<>2
  AND (@hidden=1 OR ISNULL(a.GizliBelge,0)=0) AND {scope}
  AND (@customers=N'[]' OR c.Kodu IN(SELECT [value] FROM OPENJSON(@customers)))
  AND (@salespeople=N'[]' OR p.Kodu IN(SELECT [value] FROM OPENJSON(@salespeople)))
  AND (@search=N'' OR CHARINDEX(@search,ISNULL(c.Kodu,N'')+N' '+ISNULL(c.Adi,N''))>0)
""";
        var from = $"FROM dbo.{report.Table} a JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=a.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=a.PlasiyerId AND p.SirketKodu=a.SirketKodu";
        var sign = "CASE WHEN a.Turu IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@returns)) THEN -1 ELSE 1 END";
        // Code 2-3-14 is the salesperson summary, and documents with no salesperson fall into one
        // group with a blank code and name. With a sale of net 100 and a return of net 30 for one
        // salesperson, Net is 70 and BelgeSayisi is 2, since COUNT is not signed.
        q.CommandText = report.Code == "2-3-14"
            ? $"SELECT ISNULL(p.Kodu,N'') PlasiyerKodu,ISNULL(p.Adi,N'') PlasiyerAdi,COUNT(*) BelgeSayisi,SUM({sign}*ISNULL(a.Net,0)) Net,SUM({sign}*ISNULL(a.GenelToplam,0)) GenelToplam {from} WHERE {where} GROUP BY p.Kodu,p.Adi ORDER BY p.Kodu"
            : request.Detailed
                ? $"SELECT a.Tarih,a.No,c.Kodu CariKodu,c.Adi CariAdi,ISNULL(p.Adi,N'') PlasiyerAdi,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,d.Miktar,d.Brm,d.BrmFiyati,d.Net {from} JOIN dbo.SiparisDetaylari d ON d.SiparisId=a.SiparisId AND d.SirketKodu=a.SirketKodu LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE {where} ORDER BY a.Tarih,a.SiparisId,d.ID"
                : $"SELECT a.Tarih,a.No,c.Kodu CariKodu,c.Adi CariAdi,ISNULL(p.Adi,N'') PlasiyerAdi,a.Net,a.GenelToplam,a.Aciklama {from} WHERE {where} ORDER BY a.Tarih,a.SiparisId";
        await using var reader = await q.ExecuteReaderAsync(ct);
        // Column types come from the reader's field types, so each of the three SELECTs yields its
        // own column list.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), CustomerGuideReportStore.SqlType(reader.GetFieldType(i)))).ToArray();
        return new(report.Title, columns, await SqlRowReader.Rows(reader, ct));
    }
}
