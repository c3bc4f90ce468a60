/*
 * Builds the SQL WHERE fragment for customer card menu reports, binding each filter value as a
 * parameter on the given command while appending its condition. Cards starts from the
 * MaterialService.Scope fragment plus a company match, then narrows by hidden types, code range,
 * status, ids, tax number and list selections; Parameters reads back the bound names and values
 * from the same command.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;

namespace Allevik.Platform.Server;

internal static class CustomerMenuReportScope
{
    internal static string Cards(SqlCommand q, CustomerAccess access, CustomerMenuReportFilter f, string alias = "c")
    {
        var scope = $"{MaterialService.Scope(q, access, alias)} AND {alias}.SirketKodu=@company";
        // Unrestricted access skips hidden-type exclusions; otherwise each hidden type gets its
        // own numbered parameter, so two types yield @hiddenType0 and @hiddenType1.
        if (!access.Unrestricted)
            foreach (var (type, i) in access.HiddenTypes.Select((t, i) => (t, i)))
            {
                var parameter = "@hiddenType" + i;
                q.Parameters.AddWithValue(parameter, type);
                scope += $" AND {alias}.Turu<>{parameter}";
            }
        // An empty string means no bound; both ends of the code range are inclusive.
        if (f.CodeFrom != "") { Add("@codeFrom", f.CodeFrom, $"{alias}.Kodu>=@codeFrom"); }
        if (f.CodeTo != "") { Add("@codeTo", f.CodeTo, $"{alias}.Kodu<=@codeTo"); }
        // Any status other than "all" filters: "active" gives Aktif=1 and any other value gives
        // Aktif=0, written as a literal.
        if (f.Status != "all") scope += $" AND {alias}.Aktif=" + (f.Status == "active" ? "1" : "0");
        // Zero or negative ids add no filter.
        if (f.CustomerId > 0) Add("@customerId", f.CustomerId, $"{alias}.CariId=@customerId");
        if (f.ProjectId > 0) Add("@cardProject", f.ProjectId, $"{alias}.ProjeId=@cardProject");
        // Batch mode matches only the column chosen by Selection ("tax" picks VergiNo, anything
        // else TckNo); other modes accept a match in either column.
        if (f.TaxId != "")
            Add("@taxId", f.TaxId, f.Mode == "batch"
                ? (f.Selection == "tax" ? $"{alias}.VergiNo=@taxId" : $"{alias}.TckNo=@taxId")
                : $"({alias}.VergiNo=@taxId OR {alias}.TckNo=@taxId)");
        Set("GrupKodu", f.Groups);
        Set("AltGrupKodu", f.Subgroups);
        Set("Ozelkod1", f.Special1);
        Set("Ozelkod2", f.Special2);
        Set("Ozelkod3", f.Special3);
        Set("Ozelkod4", f.Special4);
        Set("Ozelkod5", f.Special5);
        Set("PlasiyerId", f.Salespeople);
        Set("KullanimTuru", f.Usages);
        Set("SektorKodu", f.Sectors);
        Set("RutGunu", f.RouteDays);
        Set("CariId", f.CustomerIds);
        return scope;

        // Dize/sayı filtresi için parametreyi bağlar ve koşulu ekler.
        void Add(string name, object value, string condition)
        {
            q.Parameters.AddWithValue(name, value);
            scope += " AND " + condition;
        }
        // Açık seçimlerde SQL tarafında IN(...) ile süzer; seçim yoksa filtre eklenmez.
        void Set<T>(string column, IEnumerable<T>? values)
        {
            var items = values?.ToArray();
            if (items == null || items.Length == 0) return;
            var p = "@filter" + column;
            q.Parameters.Add(p, SqlDbType.Xml).Value = SqlXmlList.Serialize(items);
            // Int lists are converted from the XML values so the IN comparison is numeric.
            var value = typeof(T) == typeof(int) ? "CONVERT(int,value)" : "value";
            scope += $" AND {alias}.[{column}] IN(SELECT {value} FROM {SqlXmlList.Rows(p)})";
        }
    }

    /// <summary>
    /// Pairs each parameter bound to the command with its value, in collection order.
    /// </summary>
    internal static (string Name, object? Value)[] Parameters(SqlCommand q)
        => q.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.Value)).ToArray();
}
