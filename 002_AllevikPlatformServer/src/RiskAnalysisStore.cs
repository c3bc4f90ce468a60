/*
 * Reads and writes saved risk analyses and their per-customer lines on the caller's connection and
 * transaction, always filtered by the company code. Every path that touches a customer first calls
 * Card, directly or through Scope, so the customer check runs before data is returned or written.
 * Open reads the header and lines under UPDLOCK,HOLDLOCK and derives a version from both. Save and
 * Delete compare that version with the client's, so a concurrent change becomes a 409, and the
 * locks hold until the caller ends the transaction. Candidates picks the customers to analyse,
 * Calculate computes one customer's live figures, Report builds the approval form and RecordPrint
 * marks it printed.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A saved risk analysis read with its version, the figures and notes of its lines.
/// </summary>
internal sealed record RiskAnalysisSaved(Dictionary<string, object?> Header, string Version, RiskAnalysisLine[] Lines);

/// <summary>
/// A customer the analysis takes in, with its card's risk state and risk limit.
/// </summary>
internal sealed record RiskAnalysisCandidate(int CariId, int RiskDurumu, decimal RiskBakiyesi);

/// <summary>
/// Risk analyses (dbo.RiskAnalizleri, lines in dbo.RiskAnalizDetaylari: table names are not given
/// anywhere in the checkout) on the caller's connection and transaction, within the caller's
/// customer access. A line of a customer out of that access reads as access denied.
/// </summary>
internal sealed class RiskAnalysisStore(SqlConnection connection, SqlTransaction? tx, string company, int timeout, CustomerAccess access)
{
    /// <summary>
    /// A missing key reads as 0 here, as it does in N; S turns it into an empty string.
    /// </summary>
    internal static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    private static decimal N(Dictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0m);
    private static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, tx, sql, timeout, ct, [("@company", company), .. args]);

    /// <summary>
    /// Builds a CustomerGuideReportStore on the same connection, company, timeout, access and
    /// transaction for each call; the returned card supplies code, name, address and risk fields.
    /// </summary>
    internal Task<Dictionary<string, object?>> Card(int customerId, CancellationToken ct) => new CustomerGuideReportStore(connection, company, timeout, access, tx).Card(customerId, ct);
    /// <summary>
    /// The card is discarded; the call only serves to check the line's customer, and a thrown
    /// exception aborts the surrounding Open or Save.
    /// </summary>
    internal Task Scope(RiskAnalysisLine line, CancellationToken ct) => Card(line.CariId, ct);

    /// <summary>
    /// Maps a detail row positionally; HesaplamaZamani is cast directly, so a missing or null value
    /// throws, while the printed flag is true only for a boolean true and a null print time stays
    /// null.
    /// </summary>
    private static RiskAnalysisLine Line(Dictionary<string, object?> r) => new(I(r, "Id"), I(r, "CariId"), S(r, "CariKodu"), S(r, "CariAdi"), I(r, "RiskDurumu"), N(r, "RiskLimiti"),
        N(r, "AcikHesap"), N(r, "CekRiski"), N(r, "SenetRiski"), N(r, "IrsaliyeRiski"), N(r, "ToplamRisk"), N(r, "KalanLimit"), (DateTime)r["HesaplamaZamani"]!, S(r, "SistemNotu"),
        S(r, "YoneticiNotu"), S(r, "KullaniciNotu"), r.GetValueOrDefault("RiskAnalizFormuYazildi") is true, r.GetValueOrDefault("RiskAnalizFormuYazdirmaZamani") as DateTime?, S(r, "RiskAnalizFormuYazdiran"));

    /// <summary>
    /// Lists the company's analyses, newest date first, then by id, with a per-analysis line count.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct) =>
        Rows("SELECT a.Id id,a.Tarih date,a.Aciklama description,a.EkleyenKullaniciAdi createdBy,(SELECT COUNT(*) FROM dbo.RiskAnalizDetaylari d WHERE d.RiskAnalizId=a.Id) lines FROM dbo.RiskAnalizleri a WHERE a.SirketKodu=@company ORDER BY a.Tarih DESC,a.Id DESC", ct);

    internal async Task<RiskAnalysisSaved> Open(int id, CancellationToken ct)
    {
        // The locks keep the header fixed until the caller's transaction ends, so nothing can
        // change it between a version check and the write that follows; a missing or other-company
        // id reads as access denied.
        var header = (await Rows("SELECT Id,Tarih date,Aciklama description FROM dbo.RiskAnalizleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Lines are ordered by Id so the same data always yields the same version.
        var lines = (await Rows("SELECT * FROM dbo.RiskAnalizDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE RiskAnalizId=@id ORDER BY Id", ct, ("@id", id))).Select(Line).ToArray();
        // One line of an out-of-access customer makes the whole analysis unreadable.
        foreach (var line in lines) await Scope(line, ct);
        // The version is derived from header and lines together, so a change to either one makes
        // Save and Delete reject a stale draft.
        return new(header, AccountingVoucherStore.Version(new { header, lines }), lines);
    }

    /// <summary>
    /// Customers in scope with a movement From..To or an order dated OrderFrom or later.
    /// </summary>
    internal async Task<List<RiskAnalysisCandidate>> Candidates(RiskAnalysisRequest f, DateTime now, CancellationToken ct)
    {
        // A raw command is used because CardScope adds its own parameters to q while building the
        // access condition.
        await using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@from", (object?)f.From?.Date ?? DBNull.Value);
        // @end is exclusive: a To of the 31st at 15:00 becomes midnight of the 1st, so every
        // movement of the 31st counts; without To, @end is now, so future-dated movements are left
        // out.
        q.Parameters.AddWithValue("@end", (object?)f.To?.Date.AddDays(1) ?? now); q.Parameters.AddWithValue("@orders", f.OrderFrom.Date);
        // TOP(5001) fetches one row more than the limit, so an overflow is detected without
        // counting every match; ordering by code and id keeps the order stable.
        q.CommandText = "SELECT TOP(5001) CAR.CariId,COALESCE(CAR.RiskDurumu,0) RiskDurumu,COALESCE(CAR.RiskBakiyesi,0) RiskBakiyesi FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND (" + CustomerOpenAccountsStore.CardScope(q, access) + ")" +
            " AND (EXISTS(SELECT 1 FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=CAR.CariId AND (@from IS NULL OR h.Tarih>=@from) AND h.Tarih<@end)" +
            " OR EXISTS(SELECT 1 FROM dbo.Siparisler s WHERE s.SirketKodu=@company AND s.CariId=CAR.CariId AND s.Tarih>=@orders)) ORDER BY CAR.Kodu,CAR.CariId";
        var rows = await SqlRowReader.Read(q, ct);
        // Exactly 5,000 customers are allowed; 5,001 is a 409 asking for a narrower range.
        if (rows.Count > 5000) throw new CardRuleException("Risk analizi 5.000 cari sınırını aşıyor; tarih aralığını daraltın.", 409);
        return rows.Select(r => new RiskAnalysisCandidate(I(r, "CariId"), I(r, "RiskDurumu"), N(r, "RiskBakiyesi"))).ToList();
    }

    /// <summary>
    /// The live figures of one customer; with taxGroup the open dispatches count with their VAT.
    /// </summary>
    internal async Task<RiskAnalysisLine> Calculate(int customerId, int state, decimal limit, bool taxGroup, DateTime now, CancellationToken ct)
    {
        var card = await Card(customerId, ct);
        // Single throws unless Exposure returns exactly one row.
        var risk = (await CustomerFinancialReader.Exposure(connection, tx, company, customerId, !taxGroup, timeout, ct, true)).Single();
        decimal dispatches = N(risk, "Dispatches");
        // With taxGroup, the dispatch figure is replaced by the GenelToplam sum of unlinked Turu
        // 18, Durumu 0 material slips, locked by HOLDLOCK until the transaction ends.
        if (taxGroup) dispatches = N((await Rows("SELECT COALESCE(SUM(GenelToplam),0) total FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND Turu=18 AND (FaturaId IS NULL OR FaturaId<=0)", ct, ("@id", customerId))).Single(), "total");
        var total = CustomerRiskRules.Total(N(risk, "OpenAccount"), N(risk, "Cheques"), N(risk, "Notes"), dispatches);
        // Id 0 marks a line not yet saved; Save inserts such lines.
        return new(0, customerId, S(card, "Kodu"), S(card, "Adi"), state, limit, N(risk, "OpenAccount"), N(risk, "Cheques"), N(risk, "Notes"), dispatches, total, RiskAnalysisRules.Remaining(limit, total), now);
    }

    /// <summary>
    /// These names are both SQL column names and RiskAnalysisLine property names, so renaming
    /// either side breaks Save and Report; Id and the print columns are left out, so Save never
    /// overwrites print marks.
    /// </summary>
    private static readonly string[] Fields = ["CariId", "CariKodu", "CariAdi", "RiskDurumu", "RiskLimiti", "AcikHesap", "CekRiski", "SenetRiski", "IrsaliyeRiski", "ToplamRisk", "KalanLimit", "HesaplamaZamani", "SistemNotu", "YoneticiNotu", "KullaniciNotu"];
    /// <summary>
    /// A field without a matching property fails here with a NullReferenceException.
    /// </summary>
    private static object? Value(RiskAnalysisLine l, string k) => typeof(RiskAnalysisLine).GetProperty(k)!.GetValue(l);

    /// <summary>
    /// Saves the draft: a new analysis (Id 0) is added; a saved one must still have the draft's
    /// version. Its lines are updated by id, new lines added and lines left out removed.
    /// </summary>
    internal async Task<int> Save(RiskAnalysisDraft draft, DateTime date, string description, int user, string userName, CancellationToken ct)
    {
        // 1753 is the lowest year SQL Server's datetime type accepts; an empty draft is rejected
        // too.
        if (date.Year < 1753 || description.Length > 250 || draft.Lines.Length == 0) throw new ArgumentException("Analiz tarihi, açıklaması veya satırları geçersiz.");
        var id = draft.Id;
        if (id == 0)
            id = I((await Rows("INSERT dbo.RiskAnalizleri(SirketKodu,Tarih,Aciklama,EkleyenKullaniciId,EkleyenKullaniciAdi,EklemeZamani) OUTPUT INSERTED.Id VALUES(@company,@date,@text,@user,@name,@now)", ct,
                ("@date", date), ("@text", description), ("@user", user), ("@name", userName), ("@now", DateTime.Now))).Single(), "Id");
        else
        {
            // Reloading through Open both locks the saved rows and checks access again for every
            // saved line.
            var saved = await Open(id, ct);
            if (saved.Version != draft.Version) throw new CardRuleException("Analiz başka bir kullanıcı tarafından değiştirildi. Yeniden açın.", 409);
            await Rows("UPDATE dbo.RiskAnalizleri SET Tarih=@date,Aciklama=@text,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdi=@name,DuzeltmeZamani=@now WHERE Id=@id AND SirketKodu=@company", ct,
                ("@date", date), ("@text", description), ("@user", user), ("@name", userName), ("@now", DateTime.Now), ("@id", id));
            foreach (var gone in saved.Lines.Where(s => !draft.Lines.Any(l => l.Id == s.Id)))
                await Rows("DELETE FROM dbo.RiskAnalizDetaylari WHERE Id=@line AND RiskAnalizId=@id", ct, ("@line", gone.Id), ("@id", id));
        }
        foreach (var line in draft.Lines)
        {
            // Each draft line's customer is checked before the line is written, including new
            // ones.
            await Scope(line, ct);
            var values = Fields.Select(f => ("@" + f, Value(line, f))).Append(("@id", id)).Append(("@line", line.Id)).ToArray();
            // For a new analysis every line is inserted even if it carries a nonzero Id; the
            // UPDATE also matches RiskAnalizId, so a line id from another analysis changes
            // nothing.
            var sql = line.Id == 0 || draft.Id == 0
                ? "INSERT dbo.RiskAnalizDetaylari(RiskAnalizId," + string.Join(',', Fields) + ") VALUES(@id," + string.Join(',', Fields.Select(f => "@" + f)) + ")"
                : "UPDATE dbo.RiskAnalizDetaylari SET " + string.Join(',', Fields.Select(f => f + "=@" + f)) + " WHERE Id=@line AND RiskAnalizId=@id";
            await Rows(sql, ct, values);
        }
        // The log entry carries the analysis id, plus whether the analysis was new.
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, userName, 46, 1, id, "Risk analizi kaydı", draft.Id == 0, ct);
        return id;
    }

    internal async Task Delete(int id, string version, int user, string userName, CancellationToken ct)
    {
        // Open locks the rows and checks every line's customer before anything is deleted.
        if ((await Open(id, ct)).Version != version) throw new CardRuleException("Analiz başka bir kullanıcı tarafından değiştirildi. Yeniden açın.", 409);
        // Lines are deleted before the header in one batch; Open has already confirmed the id
        // belongs to this company.
        await Rows("DELETE FROM dbo.RiskAnalizDetaylari WHERE RiskAnalizId=@id; DELETE FROM dbo.RiskAnalizleri WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id));
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, userName, 46, 1, id, "Risk analizi silme", false, ct, delete: true);
    }

    /// <summary>
    /// Every saved line of one customer, newest analysis first.
    /// </summary>
    internal async Task<object> History(int customerId, CancellationToken ct)
    {
        // The card is read only so an out-of-access customer is denied before any history is
        // returned.
        await Card(customerId, ct);
        var rows = await Rows("SELECT a.Id AnalizId,a.Tarih,a.Aciklama,d.* FROM dbo.RiskAnalizDetaylari d JOIN dbo.RiskAnalizleri a ON a.Id=d.RiskAnalizId WHERE a.SirketKodu=@company AND d.CariId=@id ORDER BY a.Tarih DESC,a.Id DESC", ct, ("@id", customerId));
        return new { items = rows };
    }

    /// <summary>
    /// The risk approval form: one heading row with the customer and its risk figures (the saved
    /// line's, else live ones) and the customer's invoices of the request (with open dispatches
    /// when asked).
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(int customerId, RiskReportRequest r, RiskAnalysisLine? line, DateTime today, CancellationToken ct)
    {
        var card = await Card(customerId, ct);
        // Without a saved line, live figures are computed without the VAT option, using the card's
        // risk state and RiskBakiyesi as the limit.
        line ??= await Calculate(customerId, I(card, "RiskDurumu"), N(card, "RiskBakiyesi"), false, DateTime.Now, ct);
        var heading = new Dictionary<string, object?> { ["Tarih"] = today, ["Adres"] = S(card, "Adres"), ["Il"] = S(card, "Il"), ["VergiDaire"] = S(card, "VergiDaire"), ["VergiNo"] = S(card, "VergiNo") };
        // The heading holds the date and address fields, then every Fields value of the saved or
        // live line.
        foreach (var f in Fields) heading[f] = Value(line, f);
        await using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@id", customerId);
        // Unlike Candidates, From and To keep their time of day; with a midnight To, @end covers
        // the whole day.
        q.Parameters.AddWithValue("@from", (object?)r.From ?? DBNull.Value); q.Parameters.AddWithValue("@end", (object?)r.To?.AddDays(1) ?? DBNull.Value);
        q.Parameters.AddWithValue("@noFrom", (object?)r.NoFrom ?? DBNull.Value); q.Parameters.AddWithValue("@noTo", (object?)r.NoTo ?? DBNull.Value);
        var types = r.Types is { Length: > 0 } ? r.Types : [3, 7, 8, 9];
        // Select is lazy: the @typeN parameters are added only when string.Join enumerates it
        // while the command text is built, which happens once and before execution.
        var typeNames = types.Select((t, i) => { q.Parameters.AddWithValue("@type" + i, t); return "@type" + i; });
        // The same where text filters both the invoice and the dispatch tables through alias h;
        // "normal" counts a null GizliBelge as visible, and any other visibility value adds no
        // filter.
        var where = " WHERE h.SirketKodu=@company AND h.CariId=@id AND (@from IS NULL OR h.Tarih>=@from) AND (@end IS NULL OR h.Tarih<@end) AND (@noFrom IS NULL OR h.No>=@noFrom) AND (@noTo IS NULL OR h.No<=@noTo)"
            + (r.Visibility switch { "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)", "hidden" => " AND h.GizliBelge=1", _ => "" })
            + CustomerFinancialReader.DepartmentScope(q, r.Departments);
        // The type list applies only to invoices; dispatches are unlinked Turu 18, Durumu 0 slips,
        // and ORDER BY sorts the combined result.
        q.CommandText = "SELECT N'Fatura' Kaynak,h.Tarih,h.No,h.Turu,COALESCE(h.GenelToplam,0) Tutar FROM dbo.Belgeler h" + where + " AND h.Turu IN(" + string.Join(',', typeNames) + ")"
            + (r.OpenOnly ? " AND EXISTS(SELECT 1 FROM dbo.CariHareketleri m WHERE m.SirketKodu=@company AND m.HareketModul=3 AND m.HareketBelgeId=h.BelgeId AND COALESCE(m.AcikTutar,0)<>0)" : "")
            + (r.IncludeDispatch ? " UNION ALL SELECT N'İrsaliye',h.Tarih,h.No,h.Turu,COALESCE(h.GenelToplam,0) FROM dbo.MalzemeFisleri h" + where + " AND h.Durumu=0 AND h.Turu=18 AND (h.FaturaId IS NULL OR h.FaturaId<=0)" : "")
            + " ORDER BY Tarih,No";
        var documents = await SqlRowReader.Read(q, ct);
        ReportDataColumn[] columns = [new("Kaynak", "string"), new("Tarih", "dateTime"), new("No", "string"), new("Turu", "int"), new("Tutar", "decimal")];
        // Each heading column's type comes from its value's runtime type, and a null value is
        // typed as string.
        return new("RiskOnayFormu", "TabloKapanmayanlar", "XtraReportRiskOnayFormu", [new("RiskOnay", heading.Select(p => new ReportDataColumn(p.Key, CustomerGuideReportStore.SqlType(p.Value?.GetType() ?? typeof(string)))).ToArray(), [heading]),
            new("TabloKapanmayanlar", columns, documents)]);
    }

    /// <summary>
    /// Marks the form printed on the analysis' line of the customer (every line of it when detail
    /// is 0); without a saved analysis only the business log records the print.
    /// </summary>
    internal async Task RecordPrint(int customerId, int analysisId, int detailId, int user, string userName, string displayName, CancellationToken ct)
    {
        // With detailId 0, every line of the customer in that analysis is marked; the EXISTS test
        // means an analysis of another company updates nothing.
        if (analysisId > 0)
            await Rows("UPDATE dbo.RiskAnalizDetaylari SET RiskAnalizFormuYazildi=1,RiskAnalizFormuYazdirmaZamani=@now,RiskAnalizFormuYazdiran=@name WHERE RiskAnalizId=@id AND CariId=@customer AND (@detail=0 OR Id=@detail) AND EXISTS(SELECT 1 FROM dbo.RiskAnalizleri a WHERE a.Id=@id AND a.SirketKodu=@company)", ct,
                ("@now", DateTime.Now), ("@name", displayName), ("@id", analysisId), ("@customer", customerId), ("@detail", detailId));
        // Without a saved analysis, the log entry is keyed by the customer id instead.
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, userName, 46, 1, analysisId > 0 ? analysisId : customerId, "Risk onay formu yazdırma", false, ct);
    }
}
