/*
 * Builds one batched SQL statement that returns a page of customer rows together with overall
 * totals, per-currency totals and grouping-tree counts. ReadAsync first loads state and access
 * grants through formMenu. It then reads the dbo column catalog, so optional columns, joins and
 * lookup tables are used only when the schema has them. Row filters are gathered as SQL fragments
 * and joined with AND, and user values are passed as parameters. The batch fills #cards, then
 * #grid, and the reader consumes its four result sets in a fixed order.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// Keeps nothing between calls except the two injected dependencies; each ReadAsync opens and
/// disposes its own connection and command.
/// </summary>
internal sealed class SqlCustomerReader(FormMenu formMenu, ErpDatabaseSettings settings) : ICustomerReader
{
    private readonly FormMenu formMenu = formMenu;
    private readonly ErpDatabaseSettings settings = settings;

    public async Task<CustomerPage> ReadAsync(CustomerListRequest request, CancellationToken ct)
    {
        // The formMenu calls run in this order: load, grants, connection; SirketNo and
        // FiiliGercekBelgeYapisiAsync are read later on the same instance.
        await formMenu.YukleAsync(ct);
        var access = await formMenu.CariYetkileriniYukleAsync(ct);
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Returns one row per column of every dbo table as table name and column name; later
        // schema checks all use this single snapshot.
        await using var schemaCommand = new SqlCommand("SELECT OBJECT_NAME(c.object_id),c.name FROM sys.columns c INNER JOIN sys.tables t ON t.object_id=c.object_id WHERE SCHEMA_NAME(t.schema_id)=N'dbo'", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        var schemaTables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        await using (var schemaReader = await schemaCommand.ExecuteReaderAsync(ct))
            while (await schemaReader.ReadAsync(ct))
            {
                var table = schemaReader.GetString(0);
                // A table gets its column set when its first column is seen; both the map and the
                // sets ignore case, so a lookup of "cariler" still finds Cariler.
                if (!schemaTables.TryGetValue(table, out var tableColumns))
                    schemaTables[table] = tableColumns = new(StringComparer.OrdinalIgnoreCase);
                tableColumns.Add(schemaReader.GetString(1));
            }
        // If the Cariler table is absent, the lookup yields an empty set, so the required-column
        // check below throws instead of failing on null.
        var columns = schemaTables.GetValueOrDefault("Cariler") ?? [];
        foreach (var required in new[] { "CariId", "SirketKodu", "Kodu", "Adi", "Turu", "Aktif" })
            if (!columns.Contains(required)) throw new InvalidOperationException("Şirketin cari şeması beklenen yapıda değil.");
        // The company filter is added first and unconditionally, so the WHERE clause is never
        // empty.
        var filters = new List<string> { "SirketKodu=@company" };
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        AddText(command, "@company", formMenu.SirketNo);
        // A restricted user needs both grant columns; without them the read is denied rather than
        // returning rows without grant filtering.
        if (!access.Unrestricted)
        {
            foreach (var required in new[] { "YetkiKodu", "BolumKodu" })
                if (!columns.Contains(required)) throw new ErpAccessDeniedException();
            filters.Add(GrantExpr(command, "YetkiKodu", access.Codes, "grant"));
            filters.Add(GrantExpr(command, "BolumKodu", access.Departments, "dept"));
            // Each hidden type gets its own numbered parameter; two hidden types add @hidden0 and
            // @hidden1 with Turu<>@hidden0 AND Turu<>@hidden1.
            for (var index = 0; index < access.HiddenTypes.Count; index++)
            {
                var key = $"@hidden{index}";
                command.Parameters.Add(key, System.Data.SqlDbType.SmallInt).Value = access.HiddenTypes[index];
                filters.Add("Turu<>" + key);
            }
        }
        // A NULL flag counts as not set, so rows are excluded only when the column exists and
        // holds a nonzero value.
        if (columns.Contains("PotansiyelMusteri"))
            filters.Add("(PotansiyelMusteri IS NULL OR PotansiyelMusteri=0)");
        // The code bounds may both apply, which limits Kodu to the open range between them.
        if (!string.IsNullOrEmpty(request.BeforeCode))
        {
            AddText(command, "@beforeCode", request.BeforeCode);
            filters.Add("Kodu<@beforeCode");
        }
        if (!string.IsNullOrEmpty(request.AfterCode))
        {
            AddText(command, "@afterCode", request.AfterCode);
            filters.Add("Kodu>@afterCode");
        }
        // Substring match across thirteen fields; Value turns a missing column into N'', where
        // CHARINDEX finds nothing. Unlike the field filters below, the search text is not trimmed.
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            AddText(command, "@search", request.Search);
            filters.Add("(" + string.Join(
                " OR ",
                new[] { "Kodu", "Adi", "KullanimAdi", "SektorAdi", "Il", "Ilce",
                        "Adi2", "TckNo", "VergiNo", "VergiDaire", "CepTel", "Email", "Adres" }
                    .Select(field => "CHARINDEX(@search," + Value(field) + ")>0")) + ")");
        }
        AddWildcard(request.Code, "@code", "Kodu");
        AddWildcard(request.Name, "@name", "Adi");
        AddWildcard(request.City, "@city", Value("Il"));
        // Captures command and filters. Code and name match raw columns, while city goes through
        // Value, so a missing Il column matches nothing.
        void AddWildcard(string? value, string key, string expression)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            AddText(command, key, value.Trim());
            filters.Add($"CHARINDEX({key},{expression})>0");
        }
        // Any other Status adds no filter; "allactive" also keeps rows whose Aktif is NULL.
        if (request.Status == "active") filters.Add("Aktif=1"); else if (request.Status == "passive") filters.Add("Aktif=0"); else if (request.Status == "allactive") filters.Add("(Aktif IS NULL OR Aktif=1)");
        filters.Add(CustomerListSqlFilters.TypeCondition(command, request.Type));
        if (!string.IsNullOrEmpty(request.Usage)) { AddText(command, "@usage", request.Usage); filters.Add(Value("KullanimAdi") + "=@usage"); }
        if (!string.IsNullOrEmpty(request.Sector)) { AddText(command, "@sector", request.Sector); filters.Add(Value("SektorAdi") + "=@sector"); }
        // The WHERE clause runs against dbo.Cariler when #cards is filled; criteria is later
        // applied to #grid, whose columns carry the output aliases.
        var where = string.Join(" AND ", filters);
        var criteria = GridSqlFilters.Build(request.Filters, command, null);
        // "region" groups by the region code columns, and any other TreeMode uses usage and
        // sector.
        var parentName = request.TreeMode == "region" ? "erpBolgeKodu" : "usage";
        var childName = request.TreeMode == "region" ? "erpAltBolgeKodu" : "sector";
        // Only the page and totals are narrowed to the chosen tree node. The tree query keeps the
        // plain criteria so every group still shows. COALESCE to N'' matches how the tree groups
        // NULLs, so an empty-string node selects NULL rows.
        var filteredCriteria = criteria;
        if (request.TreeParent != null)
        {
            command.Parameters.Add("@treeParent", System.Data.SqlDbType.NVarChar, 4000).Value = request.TreeParent;
            filteredCriteria += $" AND COALESCE([{parentName}],N'')=@treeParent";
        }
        if (request.TreeChild != null)
        {
            command.Parameters.Add("@treeChild", System.Data.SqlDbType.NVarChar, 4000).Value = request.TreeChild;
            filteredCriteria += $" AND COALESCE([{childName}],N'')=@treeChild";
        }
        // Page is 1-based: Page 3 with PageSize 50 gives @skip 100 and @take 50.
        command.Parameters.Add("@skip", System.Data.SqlDbType.Int).Value = (request.Page - 1) * request.PageSize;
        command.Parameters.Add("@take", System.Data.SqlDbType.Int).Value = request.PageSize;
        // Maps output alias to source column; every entry goes through Value, so a missing column
        // comes back as an empty string.
        var strings = new Dictionary<string, string> { ["usage"] = "KullanimAdi", ["sector"] = "SektorAdi", ["city"] = "Il", ["district"] = "Ilce", ["alias"] = "Adi2", ["taxId"] = "TckNo", ["taxNumber"] = "VergiNo", ["taxOffice"] = "VergiDaire", ["phone"] = "CepTel", ["email"] = "Email", ["address"] = "Adres" };
        // When true, movement rows with a NULL GizliBelge also count toward the hidden sum.
        var actualDocumentParameter = command.Parameters.Add("@fiili", System.Data.SqlDbType.Bit);
        actualDocumentParameter.Value = await formMenu.FiiliGercekBelgeYapisiAsync(ct);
        // Extra columns not fed by movement sums are computed in #cards from the schema; the
        // movement ones are read from the aggregated subquery when #grid is built.
        var movementColumnDefinitions = CustomerExtraColumns.All
            .Where(column => !CustomerExtraSql.Movement.ContainsKey(column.SourceField)).ToArray();
        var extraColumns = string.Join(',', movementColumnDefinitions
            .Select(column => CustomerExtraSql.Expression(column, schemaTables) + " AS [" + column.Field + "]"));
        // Columns whose generated expression begins with CAST(NULL are reported to the caller as
        // unavailable.
        var unavailableColumns = movementColumnDefinitions
            .Where(column => CustomerExtraSql.Expression(column, schemaTables).StartsWith("CAST(NULL", StringComparison.Ordinal))
            .Select(column => column.Field).ToArray();
        // When the lookup table has SirketKodu, the code column and Adi, it shows the largest
        // non-empty Adi for that code in the company. It falls back to the code itself, keeps an
        // empty code empty, and otherwise returns the expression unchanged.
        string Description(string table, string code, string expression) =>
            !schemaTables.TryGetValue(table, out var tableColumns) ||
            !new[] { "SirketKodu", code, "Adi" }.All(tableColumns.Contains) ? expression :
            $"CASE WHEN {expression}=N'' THEN N'' ELSE COALESCE((SELECT MAX(NULLIF(x.Adi,N'')) FROM dbo.[{table}] x WHERE x.SirketKodu=@company AND x.[{code}]={expression}),{expression}) END";
        string TextColumn(string field) =>
            columns.Contains(field) ? "COALESCE([" + field + "],N'')" : "N''";
        // Local functions are hoisted, which is why the search and city filters above can call
        // Value.
        string Value(string field) => TextColumn(field);
        // Yields 0 when the list table exists but has no row for the customer, and NULL when the
        // table is absent.
        var blocked = schemaTables.ContainsKey("WebCustomerBlacklist")
            ? "COALESCE((SELECT b.Listed FROM dbo.WebCustomerBlacklist b WHERE b.SirketKodu=@company AND b.CariId=Cariler.CariId),CONVERT(bit,0))"
            : "CAST(NULL AS bit)";
        // Comma-joined numbers of documents with a payment-blocked mismatch; empty when there are
        // none, NULL when either table is absent. The value is emitted as the blocked column.
        var locked = schemaTables.ContainsKey("AlisFaturaUyusmazlik") && schemaTables.ContainsKey("Belgeler")
            ? "COALESCE((SELECT STRING_AGG(CONVERT(nvarchar(max),b.No),N', ') FROM dbo.AlisFaturaUyusmazlik u INNER JOIN dbo.Belgeler b ON b.BelgeId=u.BelgeId WHERE u.SirketKodu=@company AND u.OdemeBloklu=1 AND b.CariId=Cariler.CariId),N'')"
            : "CAST(NULL AS nvarchar(max))";
        // Both SELECT ... INTO statements produce no result set, so the reader sees count and
        // sums, currency totals, tree, then the page. The LEFT JOIN gives customers without
        // movements zero sums. currencyBalance uses the fx sum only when currencyId is above 1.
        // The sort column is bracket-quoted with ] doubled, and id breaks ties so paging stays
        // stable.
        command.CommandText = $@"
 SELECT CariId AS id,Kodu AS code,Adi AS name,Turu AS type,Aktif AS active,
 CASE Turu WHEN 1 THEN N'Alıcı' WHEN 2 THEN N'Satıcı' WHEN 0 THEN N'Alıcı+Satıcı' WHEN 3 THEN N'E-Ticaret' WHEN 4 THEN N'Toptancı' WHEN 5 THEN N'Kefil' WHEN 6 THEN N'Müstahsil' WHEN 7 THEN N'Avukat' WHEN 8 THEN N'Diğer' WHEN 10 THEN N'Potansiyel Müşteri' WHEN 90 THEN N'Arşiv' ELSE N'' END AS typeName,
 {string.Join(',', strings.Select(field => Value(field.Value) + " AS [" + field.Key + "]"))},{extraColumns},{locked} AS blocked,{blocked} AS blacklisted,
 COALESCE(DovizTuru,0) AS currencyId,COALESCE((SELECT MAX(d.[MerkezBankasıKodu]) FROM dbo.Dovizturleri d WHERE d.DovizTuru=Cariler.DovizTuru),CONCAT(N'Döviz #',COALESCE(DovizTuru,0))) AS currencyCode INTO #cards FROM dbo.Cariler WHERE {where};
 SELECT c.*,{string.Join(',', CustomerExtraColumns.All.Where(column => CustomerExtraSql.Movement.ContainsKey(column.SourceField)).Select(column => $"COALESCE(m.[{CustomerExtraSql.Movement[column.SourceField]}],0) AS [{column.Field}]"))},COALESCE(m.debit,0) AS debit,COALESCE(m.credit,0) AS credit,
 COALESCE(m.debit,0)-COALESCE(m.credit,0) AS balance,
 CASE WHEN c.currencyId>1 THEN COALESCE(m.fx,0) ELSE COALESCE(m.debit,0)-COALESCE(m.credit,0) END AS currencyBalance
 INTO #grid FROM #cards c LEFT JOIN (
 SELECT h.CariId,SUM(COALESCE(h.Borc,0)) debit,SUM(COALESCE(h.Alacak,0)) credit,
 SUM(CASE WHEN h.Borc>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END-CASE WHEN h.Alacak>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END) fx, SUM(CASE WHEN h.DovizTuru=2 THEN (CASE WHEN h.Alacak>0 THEN -1 ELSE 1 END)*COALESCE(h.DovizTutar,0) ELSE 0 END) usd,
 SUM(CASE WHEN h.DovizTuru=3 THEN (CASE WHEN h.Alacak>0 THEN -1 ELSE 1 END)*COALESCE(h.DovizTutar,0) ELSE 0 END) eur,
 SUM(CASE WHEN h.DovizTuru=5 THEN (CASE WHEN h.Alacak>0 THEN -1 ELSE 1 END)*COALESCE(h.DovizTutar,0) ELSE 0 END) gbp,
 SUM(CASE WHEN h.DovizTuru IS NULL OR h.DovizTuru<2 THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0) ELSE 0 END) local,
 SUM(CASE WHEN h.GizliBelge=1 OR (@fiili=1 AND h.GizliBelge IS NULL) THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0) ELSE 0 END) hidden,
 SUM(CASE WHEN h.GizliBelge=0 OR h.GizliBelge IS NULL THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0) ELSE 0 END) normal
 FROM dbo.CariHareketleri h INNER JOIN #cards scope ON scope.id=h.CariId
 WHERE h.SirketKodu=@company GROUP BY h.CariId) m ON m.CariId=c.id;
 SELECT COUNT(*),COALESCE(SUM(balance),0),COALESCE(SUM(debit),0),COALESCE(SUM(credit),0) FROM #grid WHERE {filteredCriteria};
 SELECT currencyCode,SUM(currencyBalance) FROM #grid WHERE {filteredCriteria} GROUP BY currencyId,currencyCode;
 SELECT tree.*,
 CASE WHEN tree.Mode=N'region' THEN {Description("CariBolgeTanimlari", "BolgeKodu", "tree.Parent")} ELSE tree.Parent END AS ParentName,
 CASE WHEN tree.Mode=N'region' THEN {Description("CariAltBolgeTanimlari", "AltBolgeKodu", "tree.Child")} ELSE tree.Child END AS ChildName
 FROM (
 SELECT N'usage' AS Mode,COALESCE(usage,N'') AS Parent,COALESCE(sector,N'') AS Child,COUNT(*) AS [Count],SUM(balance) AS Balance FROM #grid WHERE {criteria} GROUP BY COALESCE(usage,N''),COALESCE(sector,N'')
 UNION ALL SELECT N'region',COALESCE(erpBolgeKodu,N''),COALESCE(erpAltBolgeKodu,N''),COUNT(*),SUM(balance) FROM #grid WHERE {criteria} GROUP BY COALESCE(erpBolgeKodu,N''),COALESCE(erpAltBolgeKodu,N'')
 ) tree;
 SELECT * FROM #grid WHERE {filteredCriteria} ORDER BY [{request.Sort?.Replace("]", "]]")}] {(request.Descending ? "DESC" : "ASC")},id OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
        await using var reader = await command.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY always returns exactly one row, and the sums are coalesced
        // to 0, so these reads never meet NULL.
        await reader.ReadAsync(ct);
        var total = reader.GetInt32(0);
        var balance = reader.GetDecimal(1);
        var sumDebit = reader.GetDecimal(2);
        var sumCredit = reader.GetDecimal(3);
        await reader.NextResultAsync(ct);
        var currencyTotals = new List<CurrencyTotal>();
        while (await reader.ReadAsync(ct)) currencyTotals.Add(new(reader.GetString(0), reader.GetDecimal(1)));
        await reader.NextResultAsync(ct);
        var tree = new List<CustomerTreeGroup>();
        // Columns by position: mode, parent, child, count, balance, then the parent and child
        // display names.
        while (await reader.ReadAsync(ct))
            tree.Add(new(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3),
                reader.GetDecimal(4), reader.GetString(5), reader.GetString(6)));
        await reader.NextResultAsync(ct);
        var rows = new List<CustomerRow>();
        while (await reader.ReadAsync(ct))
        {
            // Extra holds every extra column, whether computed in #cards or taken from movements,
            // plus blacklisted. A DBNull there becomes null instead of an empty string.
            rows.Add(new(Text("code"), Text("name")) { Id = Convert.ToInt32(reader["id"]), Type = Convert.ToInt16(reader["type"]), Active = reader["active"] is DBNull ? null : Convert.ToBoolean(reader["active"]), Usage = Text("usage"), Sector = Text("sector"), City = Text("city"), District = Text("district"), Alias = Text("alias"), TaxId = Text("taxId"), TaxNumber = Text("taxNumber"), TaxOffice = Text("taxOffice"), Phone = Text("phone"), Email = Text("email"), Address = Text("address"), Balance = Convert.ToDecimal(reader["balance"]), CurrencyBalance = Convert.ToDecimal(reader["currencyBalance"]), CurrencyCode = Text("currencyCode"), Blocked = Text("blocked"), Extra = CustomerExtraColumns.All.Select(column => new KeyValuePair<string, object?>(column.Field, reader[column.Field] is DBNull ? null : reader[column.Field])).Append(new("blacklisted", reader["blacklisted"] is DBNull ? null : reader["blacklisted"])).ToDictionary(pair => pair.Key, pair => pair.Value) });
            string Text(string field)
            {
                // A DBNull becomes an empty string, so text properties are never null.
                return reader[field] is DBNull ? "" : Convert.ToString(reader[field]) ?? "";
            }
        }
        // The totals and tree cover the whole filtered set, not only the rows of this page.
        return new CustomerPage(rows, request.Page, request.PageSize, total, false, new(balance, sumDebit, sumCredit, currencyTotals), unavailableColumns, tree);
    }

    static string GrantExpr(SqlCommand command, string field, IReadOnlyList<string> values, string prefix)
    {
        if (values.Count > 500) throw new ErpAccessDeniedException();
        var parameters = values.Select((value, index) =>
        {
            var key = "@" + prefix + index;
            AddText(command, key, value);
            return key;
        }).ToArray();
        return "([" + field + "] IS NULL OR [" + field + "]=N''" +
            (parameters.Length == 0 ? "" : " OR [" + field + "] IN (" +
                string.Join(',', parameters) + ")") + ")";
    }

    /// <summary>
    /// Text parameters share one type, NVarChar with size 200; every name must be unique within the
    /// command.
    /// </summary>
    static void AddText(SqlCommand command, string name, string value) {
        command.Parameters.Add(name, System.Data.SqlDbType.NVarChar, 200).Value = value;
    }
}
