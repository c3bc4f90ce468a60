/*
 * Prints the five cooperative member reports. Print validates the filter, takes the mode's program
 * code, data member name and columns from Modes, and checks configuration, company access and the
 * read right on that program. It then runs one SQL query on a company connection and wraps the
 * rows in a report snapshot. The member list and the debit/credit list can be narrowed by groups
 * through an XML list parameter, and they take their balances from an OUTER APPLY over the
 * member's movements. The statement also reads the opening balance before From and lets Statement
 * compute each row's running balance, while the receipt and the card must find exactly one row.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The cooperative member (sicil) prints of module 39: statement (1), member list (2), debit/credit
/// list (3), collection receipt (4) and member card (5).
/// </summary>
internal sealed class CooperativeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>
    /// Keyed by report type, each entry gives the permission program that Print checks, the table
    /// name the report binds to, and the column schema of the returned table. Validate rejects any
    /// type not listed here, so a new report needs an entry here and a branch in Print's SQL
    /// switch.
    /// </summary>
    private static readonly Dictionary<int, (string Program, string Member, ReportDataColumn[] Columns)> Modes = new()
    {
        [1] = ("39-002", "SicilHareket", [new("Tarih", "dateTime"), new("BelgeNo", "string"), new("Aciklama", "string"), new("Borc", "decimal"), new("Alacak", "decimal"), new("Bakiye", "decimal")]),
        [2] = ("39-006", "SicilBilgisi", [new("SicilNo", "string"), new("AdiSoyadi", "string"), new("Grup", "string"), new("Telefon", "string"), new("Bakiye", "decimal")]),
        [3] = ("39-007", "SicilBorcalacak", [new("SicilNo", "string"), new("AdiSoyadi", "string"), new("Borc", "decimal"), new("Alacak", "decimal"), new("Bakiye", "decimal")]),
        [4] = ("39-002", "SicilKartHareketleri", [new("Tarih", "dateTime"), new("MakbuzNo", "string"), new("SicilNo", "string"), new("AdiSoyadi", "string"), new("Aciklama", "string"), new("Tutar", "decimal")]),
        [5] = ("39-001", "SicilKartlari", [new("SicilNo", "string"), new("AdiSoyadi", "string"), new("TcKimlikNo", "string"), new("Adres", "string"), new("Telefon", "string")])
    };

    /// <summary>
    /// Statement, receipt and card print one record (DocumentId); the lists take none and may be
    /// narrowed to member groups (at most 500, non-blank).
    /// </summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // Types 1, 4 and 5 need a positive DocumentId and no group list, and types 2 and 3 need
        // DocumentId 0. For example, type 4 with DocumentId 0 throws, and so does type 2 with
        // DocumentId 7.
        var single = input.Type is 1 or 4 or 5;
        // Every filter this module does not use (customer, cash, material, project, department)
        // must be empty, and both dates must be present because Print dereferences From and To
        // without checking. An empty group array passes here but is not the same as null: null
        // sets @all, while an empty array matches no group.
        if (input.Module != 39 || !Modes.ContainsKey(input.Type) || (single ? input.DocumentId <= 0 || input.SicilGroups is not null : input.DocumentId != 0) ||
            input.SicilGroups?.Length > 500 || input.SicilGroups?.Any(string.IsNullOrWhiteSpace) == true || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.From is null || input.To is null)
            throw new ArgumentException("Sicil raporu filtreleri geçersiz.");
    }

    /// <summary>Each movement's balance: the opening plus every debit less every credit up to it.</summary>
    internal static List<Dictionary<string, object?>> Statement(decimal opening, IEnumerable<Dictionary<string, object?>> movements)
    {
        // The closure changes balance while Select runs, and ToList evaluates it once in order, so
        // the rows must already be sorted by date. Example: opening 100, then rows (Borc 50,
        // Alacak 0) and (0, 30) give 150 and then 120. A missing Borc or Alacak counts as zero,
        // and each row is copied, so the input dictionaries keep their own Bakiye.
        var balance = opening;
        return movements.Select(m =>
        {
            balance += Convert.ToDecimal(m.GetValueOrDefault("Borc") ?? 0m) - Convert.ToDecimal(m.GetValueOrDefault("Alacak") ?? 0m);
            return new Dictionary<string, object?>(m) { ["Bakiye"] = balance };
        }).ToList();
    }

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        // Validation runs before any permission or database work, so a bad filter throws
        // ArgumentException rather than an access denial.
        Validate(input);
        var (program, member, columns) = Modes[input.Type];
        // An unconfigured database or forced demo mode never reaches real data, and the caller
        // sees an access denial.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        // The menu must be loaded before AktifKullanici and SirketNo are read, and a missing
        // active user is refused.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // The read right is checked on the mode's own program, so the statement and the receipt
        // share 39-002 while the two lists use 39-006 and 39-007.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        (string, object?)[] args = [("@company", menu.SirketNo), ("@id", input.DocumentId), ("@groups", SqlXmlList.Serialize(input.SicilGroups ?? [])), ("@all", input.SicilGroups is null),
            ("@from", input.From!.Value.ToDateTime(TimeOnly.MinValue)), ("@until", input.To!.Value.AddDays(1).ToDateTime(TimeOnly.MinValue))];
        // @until is midnight of the day after To and the queries use h.Tarih<@until, so the whole
        // To day is included. The member list fills the placeholder with nothing and gets the
        // balance up to To, while the debit/credit list adds Tarih>=@from and totals only the
        // period.
        const string Totals = "OUTER APPLY(SELECT SUM(ISNULL(h.Borc,0)) Borc,SUM(ISNULL(h.Alacak,0)) Alacak FROM dbo.SicilKartHareketleri h WHERE h.SicilId=s.Id AND h.Tarih<@until{0}) t";
        // @all is 1 only when no group list was sent, and then the group condition is skipped.
        var groups = $"(@all=1 OR s.Grup IN(SELECT value FROM {SqlXmlList.Rows("@groups")}))";
        var sql = input.Type switch
        {
            1 => "SELECT h.Tarih,h.BelgeNo,h.Aciklama,ISNULL(h.Borc,0) Borc,ISNULL(h.Alacak,0) Alacak FROM dbo.SicilKartHareketleri h JOIN dbo.SicilKartlari s ON s.Id=h.SicilId WHERE s.Id=@id AND s.SirketKodu=@company AND h.Tarih>=@from AND h.Tarih<@until ORDER BY h.Tarih,h.Id",
            2 => $"SELECT s.SicilNo,s.AdiSoyadi,s.Grup,s.Telefon,ISNULL(t.Borc,0)-ISNULL(t.Alacak,0) Bakiye FROM dbo.SicilKartlari s {string.Format(Totals, "")} WHERE s.SirketKodu=@company AND {groups} ORDER BY s.SicilNo",
            3 => $"SELECT s.SicilNo,s.AdiSoyadi,ISNULL(t.Borc,0) Borc,ISNULL(t.Alacak,0) Alacak,ISNULL(t.Borc,0)-ISNULL(t.Alacak,0) Bakiye FROM dbo.SicilKartlari s {string.Format(Totals, " AND h.Tarih>=@from")} WHERE s.SirketKodu=@company AND {groups} ORDER BY s.SicilNo",
            4 => "SELECT h.Tarih,h.BelgeNo MakbuzNo,s.SicilNo,s.AdiSoyadi,h.Aciklama,ISNULL(h.Alacak,0) Tutar FROM dbo.SicilKartHareketleri h JOIN dbo.SicilKartlari s ON s.Id=h.SicilId WHERE h.Id=@id AND s.SirketKodu=@company",
            _ => "SELECT s.SicilNo,s.AdiSoyadi,s.TcKimlikNo,s.Adres,s.Telefon FROM dbo.SicilKartlari s WHERE s.Id=@id AND s.SirketKodu=@company"
        };
        // The @groups materialization text is put in front of every mode's query, because all
        // modes share the same args array.
        var rows = await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@groups") + sql, settings.CommandTimeoutSeconds, ct, args);
        // A single record that is missing or of another company is refused.
        if (input.Type is 4 or 5 && rows.Count != 1) throw new ErpAccessDeniedException();
        // For the statement, the opening balance (Devir) sums debit less credit before From. The
        // LEFT JOIN with GROUP BY s.Id still returns one row for a member of the company that has
        // no earlier movements.
        if (input.Type == 1)
        {
            var card = await SqlRowReader.Read(c, null, "SELECT SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) Devir FROM dbo.SicilKartlari s LEFT JOIN dbo.SicilKartHareketleri h ON h.SicilId=s.Id AND h.Tarih<@from WHERE s.Id=@id AND s.SirketKodu=@company GROUP BY s.Id",
                settings.CommandTimeoutSeconds, ct, args);
            // A count of one shows that the member exists in this company, which an empty
            // statement alone would not show.
            if (card.Count != 1) throw new ErpAccessDeniedException();
            rows = Statement(Convert.ToDecimal(card[0]["Devir"] ?? 0m), rows);
        }
        // The report name comes from the type, so type 3 gives XtraReportCooperative3Web. The
        // single table uses the mode's member name.
        return new("NewDataSet", member, "XtraReportCooperative" + input.Type + "Web", [new ReportDataTable(member, columns, rows)]);
    }
}
