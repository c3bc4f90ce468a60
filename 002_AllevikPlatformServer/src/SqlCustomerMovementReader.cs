/*
 * Serves the customer movement grid and the preview of a single movement, both over
 * dbo.CariHareketleri. Each entry point calls Open, which checks the permission, loads the user's
 * customer access and opens the company connection. Open also returns a command that already holds
 * @company and the access-scope parameters, so the scope text it returns works only on that same
 * command. Read copies the scoped movements, with their running balance, into a temp table and
 * then counts, totals and pages them in one batch. Preview runs the same select for one card and
 * keeps a single id.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// GET /api/cariler/movements: one customer's movements (or every visible customer's), a date
/// range, the grid filters, sort and page.
/// </summary>
internal sealed record MovementRequest(int CustomerId = 0, bool AllCustomers = false, DateOnly? From = null, DateOnly? To = null,
    int Page = 1, int PageSize = 50, string Sort = "Tarih", bool Descending = false, string? Search = null, string? Filters = null);

/// <summary>
/// Customer movements (dbo.CariHareketleri) of the cards the user may see, with the running
/// balance of each card (movements before From included) and the period totals.
/// </summary>
internal sealed class SqlCustomerMovementReader(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Maps each filterable or sortable screen column to "number" or "text" for GridSqlFilters; a
    /// column whose format is "balance" maps to "number". Read also requires the sort field to be a
    /// key here, because that field goes into ORDER BY as text. TuruSozel is left out because it is
    /// filled in C# after reading and is not a SQL column.
    /// </summary>
    static readonly Dictionary<string, string> Fields = CustomerMovementScreen.Definition.Columns.Where(c => c.Filterable || c.Sortable)
        .Where(c => c.Field != "TuruSozel").ToDictionary(c => c.Field, c => c.Format is "number" or "balance" ? "number" : "text");

    /// <summary>
    /// Bakiye sums Borc minus Alacak per CariId, ordered by Tarih and then ID, so movements on the
    /// same date follow ID order: debit 100, credit 30 and debit 50 give 100, 70 and 120. Foreign
    /// amounts go to the side where Borc or Alacak is positive. The text ends with a space and no
    /// WHERE, so callers append their own.
    /// </summary>
    const string Movements =
        "SELECT h.ID id,h.CariId,c.Kodu CariKodu,c.Adi CariAdi,h.Tarih,h.Vade,h.No,h.BelgeNo,h.Turu,h.Aciklama,COALESCE(h.Borc,0) Borc,COALESCE(h.Alacak,0) Alacak," +
        "SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) OVER(PARTITION BY h.CariId ORDER BY h.Tarih,h.ID ROWS UNBOUNDED PRECEDING) Bakiye," +
        "d.[MerkezBankasıKodu] DovizTuruYazi,CASE WHEN h.Borc>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END DovizBorc,CASE WHEN h.Alacak>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END DovizAlacak,h.HareketModul,h.HareketBelgeId " +
        "FROM dbo.CariHareketleri h JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru ";

    async Task<(SqlConnection Connection, SqlCommand Command, string Scope)> Open(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if (!await identities.CanReadCustomerMovementsAsync(menu.AktifKullanici!, ct)) throw new ErpAccessDeniedException();
        var access = await menu.CariYetkileriniYukleAsync(ct);
        var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@company", SqlDbType.NVarChar, 50).Value = menu.SirketNo;
        // The scope ties the movement to the company, the card (alias c) and the movement's own
        // department (alias h); for an unrestricted user both scope parts are 1=1.
        return (connection, command, "h.SirketKodu=@company AND " + SqlAccessScope.Customer(command, access, "c") + " AND " + SqlAccessScope.Department(command, access, "h"));
    }

    internal async Task<object> Read(MovementRequest request, CancellationToken ct)
    {
        // The page must be 1 to 100000 and the page size 1 to 500. A null From or To makes the
        // lifted comparison false, so an open-ended range passes.
        if (request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 500 || request.Search?.Length > 100 || !Fields.ContainsKey(request.Sort)
            || request.From > request.To)
            throw new ArgumentException("Cari hareket sorgusu geçersiz.");
        // With AllCustomers set, CustomerId is ignored through the @all=1 test.
        if (!request.AllCustomers && request.CustomerId <= 0) throw new ArgumentException("Bir cari seçin.");
        var (connection, command, scope) = await Open(ct);
        await using (connection)
        using (command)
        {
            command.Parameters.Add("@all", SqlDbType.Bit).Value = request.AllCustomers;
            command.Parameters.Add("@customer", SqlDbType.Int).Value = request.CustomerId;
            // A missing date becomes DBNull, and the IS NULL tests in the filter then leave that
            // end of the range open.
            command.Parameters.Add("@from", SqlDbType.Date).Value = (object?)request.From?.ToDateTime(TimeOnly.MinValue) ?? DBNull.Value;
            command.Parameters.Add("@to", SqlDbType.Date).Value = (object?)request.To?.ToDateTime(TimeOnly.MinValue) ?? DBNull.Value;
            command.Parameters.Add("@search", SqlDbType.NVarChar, 100).Value = request.Search?.Trim() ?? "";
            // Page 3 with a page size of 50 skips 100 rows.
            command.Parameters.Add("@skip", SqlDbType.Int).Value = (request.Page - 1) * request.PageSize;
            command.Parameters.Add("@take", SqlDbType.Int).Value = request.PageSize;
            // The period and the grid filters apply after the running balance is taken over every
            // movement of the card.
            var where = "(@from IS NULL OR Tarih>=@from) AND (@to IS NULL OR Tarih<DATEADD(day,1,@to)) AND " +
                "(@search=N'' OR CHARINDEX(@search,COALESCE(No,N'')+N' '+COALESCE(BelgeNo,N'')+N' '+COALESCE(Aciklama,N'')+N' '+COALESCE(CariKodu,N''))>0) AND " +
                GridSqlFilters.Build(request.Filters, command, Fields);
            // The period end is matched as Tarih < To + 1 day, so every movement on the To date is
            // included. The totals and the page share the same filter, so debit and credit cover
            // all filtered rows, not only the current page. The id tiebreak keeps paging stable
            // when sort values are equal.
            command.CommandText = "SELECT m.* INTO #movements FROM (" + Movements + "WHERE " + scope + " AND (@all=1 OR h.CariId=@customer)) m;" +
                $"SELECT COUNT(*) total,COALESCE(SUM(Borc),0) debit,COALESCE(SUM(Alacak),0) credit FROM #movements WHERE {where};" +
                $"SELECT * FROM #movements WHERE {where} ORDER BY [{request.Sort}] {(request.Descending ? "DESC" : "ASC")},id OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            await using var reader = await command.ExecuteReaderAsync(ct);
            // An aggregate without GROUP BY always returns one row, and COALESCE turns empty sums
            // into 0, so no row check is needed here.
            await reader.ReadAsync(ct);
            int total = reader.GetInt32(0);
            decimal debit = reader.GetDecimal(1), credit = reader.GetDecimal(2);
            await reader.NextResultAsync(ct);
            var items = new List<Dictionary<string, object?>>();
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                // A null Turu is named as type 0.
                row["TuruSozel"] = CustomerAgingDetailRules.TypeName(Convert.ToInt32(row["Turu"] ?? 0));
                items.Add(row);
            }
            // The balance is the filtered period's debit minus credit; each row's Bakiye also
            // includes earlier movements.
            return new { items, total, totals = new { debit, credit, balance = debit - credit }, demo = false };
        }
    }

    /// <summary>
    /// One movement of the card, as its preview shows it; a movement of another card or outside
    /// the user's scope is refused.
    /// </summary>
    internal async Task<object> Preview(int customerId, int movementId, CancellationToken ct)
    {
        if (customerId <= 0 || movementId <= 0) throw new ArgumentException("Cari hareketi seçin.");
        var (connection, command, scope) = await Open(ct);
        await using (connection)
        using (command)
        {
            command.Parameters.Add("@customer", SqlDbType.Int).Value = customerId;
            command.Parameters.Add("@id", SqlDbType.Int).Value = movementId;
            // The id is filtered outside the subquery, so the window function still sees every
            // movement of the card and Bakiye matches the grid.
            command.CommandText = "SELECT m.* FROM (" + Movements + "WHERE " + scope + " AND h.CariId=@customer) m WHERE m.id=@id";
            await using var reader = await command.ExecuteReaderAsync(ct);
            // A missing movement, a movement of another card and a movement outside the scope are
            // all answered the same way.
            if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            row["TuruSozel"] = CustomerAgingDetailRules.TypeName(Convert.ToInt32(row["Turu"] ?? 0));
            return row;
        }
    }
}
