/*
 * Answers the Lantek form's pickers with at most 100 rows of open customer requests, materials,
 * payment types or projects, always filtered to the context company. target selects the query. An
 * empty search matches everything; otherwise a row matches when the search text appears anywhere
 * in its joined text fields. Scope fragments add their parameters to the same command before its
 * text is set.
 */
namespace Allevik.Platform.Server;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

internal static class LantekNewLookupStore
{
    internal static async Task<List<Dictionary<string, object>>> Read(SqlConnection c,
        IntegrationImportContext context, string target, string search, bool activeOnly, int timeout,
        System.Threading.CancellationToken ct)
    {
        await using var q = new SqlCommand { Connection = c, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", context.Company);
        q.Parameters.AddWithValue("@search", search ?? "");
        string sql;
        switch (target)
        {
            case "requests":
                // MaterialService.Scope adds its parameters to q and returns a condition on alias
                // c. Requests with no matching customer pass through the "c.CariId IS NULL" branch
                // and skip it.
                var customerScope = MaterialService.Scope(q, context.Access, "c");
                if (context.Access.HiddenTypes.Count > 0)
                {
                    // Each hidden type gets its own parameter, @hidden0, @hidden1 and so on.
                    // Select is lazy, so the parameters are added when string.Join enumerates the
                    // names.
                    var names = context.Access.HiddenTypes.Select((value, index) =>
                    {
                        var name = "@hidden" + index;
                        q.Parameters.AddWithValue(name, value);
                        return name;
                    });
                    customerScope += " AND ISNULL(c.Turu,0) NOT IN(" + string.Join(',', names) + ")";
                }
                sql = "SELECT TOP(100) t.Id id,t.No code,COALESCE(c.Adi,NULLIF(t.SerbestCariAdi,''),t.No) name,t.Aciklama description,t.Tarih date,t.IsteyenCariId customerId FROM dbo.Talepler t LEFT JOIN dbo.Cariler c ON c.CariId=t.IsteyenCariId AND ISNULL(t.IsteyenCariId,0)>0 WHERE t.SirketKodu=@company AND t.Turu=5 AND ISNULL(t.Kapandi,0)=0 AND (c.CariId IS NULL OR (c.SirketKodu=@company AND " + customerScope + ")) AND (@search='' OR CHARINDEX(@search,ISNULL(t.No,'')+' '+ISNULL(CONVERT(nvarchar(max),t.Aciklama),N'')+' '+ISNULL(c.Adi,'')+' '+ISNULL(t.SerbestCariAdi,''))>0) ORDER BY t.No,t.Id";
                break;
            case "materials":
                // With activeOnly false, inactive materials are included but sorted after active
                // ones.
                var active = activeOnly ? " AND m.Aktif=1" : "";
                sql = $"SELECT TOP(100) m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Columns("m")} FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu=4 {active} AND {MaterialService.Scope(q, context.Access, "m")} AND (@search='' OR CHARINDEX(@search,ISNULL(m.Kodu,'')+' '+ISNULL(m.Adi,''))>0) ORDER BY m.Aktif DESC,m.Adi,m.MalzemeId";
                break;
            case "payments":
                sql = "SELECT TOP(100) ID id,OdemeKodu code,Aciklama name,Gun days FROM dbo.OdemeTipleri WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,ISNULL(OdemeKodu,'')+' '+ISNULL(Aciklama,''))>0) ORDER BY OdemeKodu,ID";
                break;
            case "projects":
                // The user's departments are passed as one XML parameter. Unrestricted access
                // skips the filter; otherwise projects with an empty department code are visible
                // to everyone.
                q.Parameters.Add("@deps", SqlDbType.Xml).Value = SqlXmlList.Serialize(context.Access.Departments).Xml;
                var projectScope = context.Access.Unrestricted
                    ? "1=1"
                    : "(ISNULL(p.BolumKodu,'')='' OR p.BolumKodu IN(SELECT xmlValues.value FROM " + SqlXmlList.Rows("@deps") + "))";
                sql = SqlXmlList.Materialize("@deps") + "SELECT TOP(100) p.Id id,p.Kodu code,p.Adi name FROM dbo.ProjeKodlari p WHERE p.SirketKodu=@company AND " + projectScope + " AND (@search='' OR CHARINDEX(@search,ISNULL(p.Kodu,'')+' '+ISNULL(p.Adi,''))>0) ORDER BY p.Kodu,p.Id";
                break;
            // Any target other than the four handled here is rejected before a query runs.
            default:
                throw new ArgumentException("Lantek seçim türü geçersiz.");
        }
        // The text is set only now because building the scope fragments above added parameters to
        // q.
        q.CommandText = sql;
        await using var reader = await q.ExecuteReaderAsync(ct);
        return await SqlInvoiceReader.Rows(reader, ct);
    }
}
