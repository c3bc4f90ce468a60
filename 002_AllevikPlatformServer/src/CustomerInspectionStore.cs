/*
 * Builds the customer inspection view for one customer, reading everything inside one serializable
 * transaction on an already open company connection. `Customer` checks that the caller may see the
 * customer and returns its id, code and name. `Read` then either returns that alone or, when money
 * may be shown, adds risk figures, the running account, monthly turnover for the current year,
 * checks, notes and a merged activity list of orders, mobile visits and collections. The activity
 * rows are then renumbered and their descriptions extended. Sections that cannot be read add
 * entries to a warnings list instead of failing the call.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Globalization;

namespace Allevik.Platform.Server;

/// <summary>
/// Holds one connection, company code and command timeout, which every query it runs shares; `Read`
/// starts a transaction on the connection, so the connection must already be open.
/// </summary>
internal sealed class CustomerInspectionStore
{
    public CustomerInspectionStore(SqlConnection connection, string company, int timeout)
    {
        _connection = connection;
        _company = company;
        _timeout = timeout;
    }

    /// <summary>
    /// Runs inside the caller's transaction so the access check and the later reads see the same
    /// data.
    /// </summary>
    internal async Task<Dictionary<string, object>> Customer(int id, CustomerAccess access, SqlTransaction tx, CancellationToken ct)
    {
        using SqlCommand q = new()
        {
            Connection = _connection,
            Transaction = tx,
            CommandTimeout = _timeout
        };
        q.Parameters.AddWithValue("@company", _company);
        q.Parameters.AddWithValue("@id", id);
        // `MaterialService.Scope` is given the command, the access object and the alias `CAR`; the
        // text it returns is placed in parentheses after the company and id filters.
        string w = MaterialService.Scope(q, access, "CAR");
        if (!access.Unrestricted)
        {
            // Each hidden type becomes its own parameter and `AND CAR.Turu<>@typeN` clause, for
            // example two hidden types give `@type0` and `@type1`. Unrestricted access skips all
            // of them.
            for (int i = 0; i < access.HiddenTypes.Count; i++)
            {
                q.Parameters.AddWithValue("@type" + i, access.HiddenTypes[i]);
                w += " AND CAR.Turu<>@type" + i;
            }
        }

        q.CommandText = "SELECT CAR.CariId id,CAR.Kodu code,CAR.Adi name " +
            "FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND " +
            "CAR.CariId=@id AND (" + w + ")";
        using SqlDataReader r = await q.ExecuteReaderAsync(ct);
        // A missing row is reported as access denied, so a customer that does not exist and one
        // outside the caller's scope look the same to the caller.
        bool ok = await r.ReadAsync(ct);
        if (!ok)
        {
            throw new ErpAccessDeniedException();
        }

        // Null code or name come back as empty strings, never null.
        return new Dictionary<string, object>
        {
            ["id"] = r.GetInt32(0),
            ["code"] = r.IsDBNull(1) ? "" : r.GetString(1),
            ["name"] = r.IsDBNull(2) ? "" : r.GetString(2)
        };
    }

    /// <summary>
    /// Every query below runs in this serializable transaction. It is committed on both return
    /// paths; if an exception leaves it uncommitted, disposing it rolls it back.
    /// </summary>
    internal async Task<object> Read(int id, CustomerAccess access, bool money, DateTime today, CancellationToken ct)
    {
        using SqlTransaction tx = (SqlTransaction)await _connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        Dictionary<string, object> customer = await Customer(id, access, tx, ct);
        // Without money permission only the customer, `hasMoney = false` and the date are
        // returned, and no financial query runs.
        if (!money)
        {
            await tx.CommitAsync(ct);
            return new
            {
                customer,
                hasMoney = false,
                today
            };
        }

        Dictionary<string, decimal> risk = await CustomerRiskReader.Read(
            _connection, tx, _company, id, _timeout, ct);
        // Binds `@company`, `@id` and `@today` to every query, including queries that do not use
        // all of them.
        async Task<List<Dictionary<string, object?>>> Rows(string sql)
        {
            return await SqlRowReader.Read(_connection, tx, sql, _timeout, ct,
                ("@company", _company), ("@id", id), ("@today", today));
        }

        // A missing or null date falls back to `today`.
        DateTime When(Dictionary<string, object?> r, string k)
        {
            return r.GetValueOrDefault(k) == null ? today : Convert.ToDateTime(r[k]);
        }

        List<Dictionary<string, object?>> rows = await Rows(
            "SELECT ID id,Tarih date,No number,Turu type,Aciklama description," +
            "Vade due,Borc debit,Alacak credit FROM dbo.CariHareketleri " +
            "WHERE SirketKodu=@company AND CariId=@id ORDER BY ID");
        // Each movement's text is the name of its type code, a space, then its description; a
        // missing debit or credit counts as zero.
        CustomerInspectionAccount account = CustomerInspectionRules.Calculate(
            rows.Select(r => new CustomerInspectionMovement(
                Convert.ToInt32(r["id"]), When(r, "date"),
                Txt(r, "number"),
                CustomerInspectionRules.MovementName(Convert.ToInt32(r["type"])) +
                    " " + Txt(r, "description"), When(r, "due"),
                Amount(r, "debit"), Amount(r, "credit"))), today);
        // The date window runs from January 1 of the year holding `@today` (inclusive) to January
        // 1 of the next year (exclusive). Rows of type 3 are subtracted and all other rows are
        // added.
        List<Dictionary<string, object?>> monthly = await Rows(
            "SELECT MONTH(ST.Tarih) month,SUM(CASE WHEN ST.Turu<>3 THEN ST.Net ELSE -ST.Net END) amount\r\n" +
            "FROM dbo.BelgeDetaylari ST JOIN dbo.Belgeler B ON ST.BelgeId=B.BelgeId AND ST.SirketKodu=B.SirketKodu\r\n" +
            "JOIN dbo.Cariler C ON C.CariId=B.CariId AND C.SirketKodu=B.SirketKodu\r\n" +
            "JOIN dbo.Malzemeler M ON M.MalzemeId=ST.MalzemeId AND M.SirketKodu=ST.SirketKodu\r\n" +
            "WHERE B.SirketKodu=@company AND C.CariId=@id AND B.Durumu=0 AND B.Turu IN(8,3,7)\r\n" +
            "AND ST.Tarih>=DATEADD(year,DATEDIFF(year,0,@today),0) AND ST.Tarih<DATEADD(year,DATEDIFF(year,0,@today)+1,0)\r\n" +
            "GROUP BY MONTH(ST.Tarih) ORDER BY MONTH(ST.Tarih)");
        // Always yields twelve entries. Months with no row get 0, so rows for months 2 and 5 alone
        // leave the other ten at zero.
        var turnover = Enumerable.Range(1, 12)
            .Select(month => new { month, amount = monthly.Where(r => Convert.ToInt32(r["month"]) == month)
                .Sum(r => Amount(r, "amount")) }).ToArray();
        List<Dictionary<string, object?>> checks = await Rows(
            "SELECT Id id,Vade due,SeriNo serial,Banka bank,Tutar amount,BorcluAdi debtor,Durumu status " +
            "FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5) ORDER BY Vade,Id");
        List<Dictionary<string, object?>> notes = await Rows(
            "SELECT Id id,Vade due,SeriNo serial,Tutar amount,BorcluAdi debtor,Durumu status " +
            "FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7) ORDER BY Vade,Id");
        // Replaces each numeric status in place with the text from `InstrumentStatus`, for checks
        // and notes alike.
        foreach (Dictionary<string, object?> row in checks.Concat(notes))
        {
            row["status"] = CustomerInspectionRules.InstrumentStatus(Convert.ToInt32(row["status"]));
        }

        // Orders are label 1, and their start and end fall back from `EklemeZamani` to `Tarih`.
        // The count is taken before any mobile rows are appended.
        List<Dictionary<string, object?>> events = await Rows(
            "SELECT SiparisId id,COALESCE(EklemeZamani,Tarih) start,COALESCE(EklemeZamani,Tarih) [end],N'Sipariş Alındı.No:'+COALESCE(CONVERT(nvarchar(max),No),N'') subject,1 label,\r\n" +
            "(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,\r\n" +
            "N'Açıklaması : '+COALESCE(CONVERT(nvarchar(max),Aciklama),N'') description,GenelToplam amount,Net net,MobilSistemeGelisTarihi sentAt\r\n" +
            "FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@id AND Durumu=0");
        int orderCount = events.Count;
        int visitCount = 0;
        int collectionCount = 0;
        List<string> warnings = [];
        // Mobile visits and collections are read in turn; each is skipped with a warning when its
        // table is absent.
        foreach (string kind in new[] { "visit", "collection" })
        {
            string table = kind == "visit" ? "ST_TABLO_ZIYARET" : "ST_TABLO_TAHSILATFIS";
            List<Dictionary<string, object?>> present = await Rows(
                "SELECT OBJECT_ID(N'dbo." + table + "',N'U') id");
            // `OBJECT_ID` with type `U` returns null when no user table of that name exists.
            if (present[0]["id"] == null)
            {
                warnings.Add((kind == "visit" ? "Mobil ziyaret" : "Mobil tahsilat") + " tablosu bulunamadı; bu bölüm okunamadı.");
                continue;
            }

            // Counts customers in other companies that share this customer's code.
            List<Dictionary<string, object?>> ownership = await Rows(
                "SELECT COUNT(*) n FROM dbo.Cariler other WHERE other.SirketKodu<>@company AND " +
                "other.Kodu IN(SELECT Kodu FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id)");
            // Visit rows are matched by customer code only, so a code shared with another company
            // skips the visit section with a warning. Collections are not skipped here; their
            // query adds a company predicate instead.
            if (kind == "visit" && Convert.ToInt32(ownership[0]["n"]) > 0)
            {
                warnings.Add("Mobil " + (kind == "visit" ? "ziyaret" : "tahsilat") + " kayıtlarında şirket alanı yok ve cari kodu şirketler arasında ortak; şirket kapsamı belirlenemediği için bölüm okunamadı.");
                continue;
            }

            // Visits are label 2 and only matched by customer code. Collections are label 3, are
            // limited by the company predicate and `DURUMU=1`, and carry an amount and a transfer
            // time.
            string sql = kind == "visit"
                ? "SELECT ZIYARETZAMAN start,ZIYARETZAMAN [end],N'Ziyaret : '+COALESCE(CONVERT(nvarchar(max),SIPARISALMAMANEDEN),N'') subject,2 label,\r\n" +
                  "(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,\r\n" +
                  "COALESCE(CONVERT(nvarchar(max),SIPARISALMAMANEDEN),N'')+N' Açıklaması :'+COALESCE(CONVERT(nvarchar(max),ACIKLAMA),N'') description\r\n" +
                  "FROM dbo.ST_TABLO_ZIYARET WHERE CARIKOD IN(SELECT Kodu FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id)"
                : "SELECT MOBILKAYITZAMAN start,MOBILKAYITZAMAN [end],N'Tahsilat Yapıldı.No:'+COALESCE(CONVERT(nvarchar(max),FISNO),N'') subject,3 label,\r\n" +
                  "(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,\r\n" +
                  "N'Açıklaması : '+COALESCE(CONVERT(nvarchar(max),ACIKLAMA),N'') description,TOPLAM amount,AKTARIMZAMAN sentAt\r\n" +
                  "FROM dbo.ST_TABLO_TAHSILATFIS f WHERE " + MobileCollectionCompany.Predicate("f", "@company", "dbo.") +
                  " AND DURUMU=1 AND CARIKOD IN(SELECT Kodu FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id)";
            // Receives the section label and the shared warnings list along with the query.
            List<Dictionary<string, object?>> activity = await CustomerActivityReader.ReadOptional(
                _connection, tx, _company, id, _timeout,
                kind == "visit" ? "Mobil ziyaret" : "Mobil tahsilat", sql, warnings, ct);
            if (kind == "visit")
            {
                visitCount = activity.Count;
            }
            else
            {
                collectionCount = activity.Count;
            }

            events.AddRange(activity);
        }

        // Gets the same events and warnings lists before renumbering, so any rows it adds also
        // receive ids and the extended descriptions below.
        await CustomerActivityReader.Append(
            _connection, tx, _company, id, _timeout, events, warnings, ct);
        CultureInfo culture = CultureInfo.GetCultureInfo("tr-TR");
        // Ids are reassigned as 1..n in list order, replacing the order ids read above.
        for (int i = 0; i < events.Count; i++)
        {
            Dictionary<string, object?> row = events[i];
            row["id"] = i + 1;
            string text = Txt(row, "description");
            object? amount = row.GetValueOrDefault("amount");
            if (amount != null)
            {
                // Order rows (label 1) show a VAT-inclusive amount and others show a total. The
                // `N2` format in `tr-TR` turns 1234.5 into `1.234,50`.
                text += (Convert.ToInt32(row["label"]) == 1 ? " Kdv Dahil Tutarı: " : " Toplam: ") +
                    Convert.ToDecimal(amount).ToString("N2", culture);
            }

            object? sent = row.GetValueOrDefault("sentAt");
            if (sent != null)
            {
                text += " Gönderim Zamanı: " + Convert.ToDateTime(sent).ToString("g", culture);
            }

            object? net = row.GetValueOrDefault("net");
            if (net != null)
            {
                text += " Net Tutarı: " + Convert.ToDecimal(net).ToString("N2", culture);
            }

            row["description"] = text;
        }

        await tx.CommitAsync(ct);
        // `annualTotal` is the sum of the twelve monthly amounts.
        return new
        {
            customer,
            hasMoney = true,
            today,
            risk,
            account,
            turnover,
            annualTotal = turnover.Sum(r => r.amount),
            checks,
            notes,
            events,
            counts = new { orders = orderCount, visits = visitCount, collections = collectionCount },
            warnings
        };
    }

    /// <summary>
    /// A missing key or null value counts as zero.
    /// </summary>
    internal static decimal Amount(Dictionary<string, object?> r, string k)
    {
        object? v = r.GetValueOrDefault(k);
        return v == null ? 0m : Convert.ToDecimal(v);
    }

    /// <summary>
    /// A missing key or null value becomes an empty string.
    /// </summary>
    internal static string Txt(Dictionary<string, object?> r, string k)
    {
        return Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    }

    /// <summary>
    /// Shared by every command and by the transaction opened in `Read`.
    /// </summary>
    private SqlConnection _connection;

    private string _company;

    /// <summary>
    /// Command timeout in seconds, applied to every command.
    /// </summary>
    private int _timeout;
}
