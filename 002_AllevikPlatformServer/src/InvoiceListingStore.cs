/*
 * Builds and runs the SQL for an invoice listing over document headers joined to their active
 * customer cards, either as a short list or as a wide printable report. Configure turns an
 * InvoiceListingFilter and the caller's CustomerAccess into parameters and command text, with any
 * setup statements the XML list parameters need placed first. Read runs that command inside a
 * serializable transaction, caps the result size, zeroes cost figures for non-administrators and
 * shapes the returned table. Options lists the distinct group, usage, sector and salesperson codes
 * visible under the same account scope, keyed by the same names Configure uses for its list
 * parameters.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The constructor values are shared by Read and Options; administrator only decides whether report
/// rows keep their real cost and profit values.
/// </summary>
internal sealed class InvoiceListingStore(SqlConnection connection, string company, int timeout, CustomerAccess access, bool administrator = false)
{
    /// <summary>
    /// Limits rows to active customer cards and then to the card scope derived from access; it
    /// takes the command as an argument, so build it on the command that will execute the text.
    /// </summary>
    internal static string Scope(SqlCommand q, CustomerAccess access) => "CAR.Aktif=1 AND " + CustomerOpenAccountsStore.CardScope(q, access);
    /// <summary>
    /// Validates first, then fills q in one pass, building parameters and WHERE fragments together.
    /// The text is assigned last because listSetup is only complete once every list has been
    /// registered. Restricted access that asks for a department outside its own throws
    /// ErpAccessDeniedException before any query runs.
    /// </summary>
    internal static void Configure(SqlCommand q, InvoiceListingFilter f, CustomerAccess access, string company) {
        InvoiceListingRules.Validate(f); q.Parameters.AddWithValue("@company", company);
        string scope = Scope(q, access), listSetup = "";
        // Registers one XML parameter named after key, appends its setup SQL to listSetup, and
        // returns the row source to select from; each key can be used only once per command
        // because parameter names cannot repeat.
        string listRows<T>(string key, IEnumerable<T> values) {
            string name = "@" + key; q.Parameters.Add(name, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml;
            listSetup += SqlXmlList.Materialize(name);
            return SqlXmlList.Rows(name); }
        // A null or empty array adds no condition, so an unset card filter means every card in
        // scope; a non-empty one adds an IN list on that CAR column.
        void restrict<T>(string field, T[] values, string key) {
            if (values is { Length: > 0 }) scope += $" AND CAR.[{field}] IN(SELECT value FROM {listRows(key, values)})"; }
        restrict("GrupKodu", f.Groups, "groups"); restrict("KullanimTuru", f.Usages, "usages");
        restrict("SektorKodu", f.Sectors, "sectors"); restrict("PlasiyerId", f.Salespeople, "salespeople");
        // Departments differ from the card filters: a missing list becomes empty but is still
        // turned into a row source, and the final IN clause always uses it, so the listing never
        // reaches beyond the departments passed.
        string[] departments = f.Departments ?? [];
        // Unrestricted access skips the check. Otherwise a single foreign code, such as a request
        // for two departments when the user holds only one, rejects the whole call instead of
        // dropping that code.
        if (!access.Unrestricted && departments.Any(d => !access.Departments.Contains(d))) throw new ErpAccessDeniedException();
        string codesXml = listRows("departments", departments);
        // From starts at midnight of its day, and the end bound comes from ReportPrintRules.End
        // and is compared with <=, so both edges are inclusive.
        q.Parameters.Add("@from", SqlDbType.DateTime2).Value = f.From.ToDateTime(TimeOnly.MinValue);
        q.Parameters.Add("@end", SqlDbType.DateTime2).Value = ReportPrintRules.End(f.To);
        // Codes are trimmed so a blank bound becomes the empty string, which the SQL treats as no
        // bound on that side.
        q.Parameters.AddWithValue("@codeFrom", f.CodeFrom.Trim()); q.Parameters.AddWithValue("@codeTo", f.CodeTo.Trim());
        // "hidden" keeps only hidden documents, "normal" keeps the rest including rows whose flag
        // is NULL, and any other value applies no visibility filter.
        string visibilityFilter = f.Visibility switch { "hidden" => " AND b.GizliBelge=1",
            "normal" => " AND (b.GizliBelge=0 OR b.GizliBelge IS NULL)", _ => "" };
        // The program chooses between the wide report columns and the short list; the report
        // columns refer to @typeNames, so that parameter is added only when report is true.
        bool report = InvoiceListingRules.IsReport(f.Program);
        string columns = report ?
            """
            b.[Aciklama] AS [Aciklama],
            b.[BelgeId] AS [BelgeId],
            b.[BelgeNo] AS [BelgeNo],
            b.[Brut] AS [Brut],
            b.[CariId] AS [CariId],
            (SELECT TOP(1) l.[Adi] FROM dbo.[Bolumler] l WHERE l.[BolumKodu]=b.[BolumKodu] AND l.SirketKodu=b.SirketKodu) AS [Bolum],
            (SELECT TOP(1) l.[Adi] FROM dbo.[Plasiyer] l WHERE l.[PlasiyerId]=b.[PlasiyerId] AND l.SirketKodu=b.SirketKodu) AS [PlasiyerAdi],
            CAR.[Kodu] AS [CariKodu],
            CAR.[Adi] AS [CariAdi],
            CAR.[Adi2] AS [CariAdi2],
            b.Durumu AS [DurumKodu],
            b.[Durumu] AS [Durumu],
            b.[EkKdv] AS [EkKdv],
            b.[GenelToplam] AS [GenelToplam],
            b.[Isk] AS [Isk],
            b.[Kdv] AS [Kdv],
            b.[Masraf] AS [Masraf],
            b.[Net] AS [Net],
            b.[No] AS [No],
            b.[Ozelkod] AS [Ozelkod],
            b.[Tarih] AS [Tarih],
            b.[Turu] AS [Turu],
            b.[SirketKodu] AS [SirketKodu],
            b.[BolumKodu] AS [BolumKodu],
            b.[GenelIsk1] AS [GenelIsk1],
            b.[GenelIskTutar1] AS [GenelIskTutar1],
            b.[Vade] AS [Vade],
            COALESCE((SELECT TOP(1) l.[Kodu] FROM dbo.[Personel] l WHERE l.[PersonelId]=b.[PersonelId] AND l.SirketKodu=b.SirketKodu),N'') AS [PersonelKodu],
            COALESCE((SELECT TOP(1) l.[Adi] FROM dbo.[Personel] l WHERE l.[PersonelId]=b.[PersonelId] AND l.SirketKodu=b.SirketKodu),N'') AS [PersonelAdi],
            COALESCE((SELECT TOP(1) l.[HesapKodu] FROM dbo.[BankaHesaplari] l WHERE l.[ID]=b.[BankaId] AND l.SirketKodu=b.SirketKodu),N'') AS [BankaKodu],
            COALESCE((SELECT TOP(1) l.[HesapAdi] FROM dbo.[BankaHesaplari] l WHERE l.[ID]=b.[BankaId] AND l.SirketKodu=b.SirketKodu),N'') AS [BankaAdi],
            (SELECT TOP(1) l.[MerkezBankasıKodu] FROM dbo.[Dovizturleri] l WHERE l.[DovizTuru]=b.[DovizTuru]) AS [DovizTuruYazi],
            b.[DovizKuru] AS [DovizKuru],
            b.[DovizTuru] AS [DovizTuru],
            b.[DovizGenelToplam] AS [DovizGenelToplam],
            b.[Banka] AS [Banka],
            b.[Personel] AS [Personel],
            CASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END AS [DurumuYazi],
            CASE b.Turu WHEN 1 THEN N'Alım Faturası' WHEN 2 THEN N'Müstahsil Alım Faturası' WHEN 3 THEN N'Toptan Satış İade Faturası' WHEN 4 THEN N'Alınan Hizmet Faturası' WHEN 6 THEN N'Alım İade Faturası' WHEN 7 THEN N'Perakende Satış Fişi' WHEN 8 THEN N'Toptan Satış Faturası' WHEN 9 THEN N'Verilen Hizmet Faturası' ELSE N'' END AS [TurAdi],
            (SELECT TOP(1) l.[Adi] FROM dbo.[CariSube] l WHERE l.[CariSubeId]=b.[CariSubeId] AND l.SirketKodu=b.SirketKodu) AS [Sube],
            b.[Efatura] AS [Efatura],
            b.[Earsivfatura] AS [Earsivfatura],
            b.[GibeGonderildi] AS [GibeGonderildi],
            b.[EfaturaDurumKodu] AS [EfaturaDurumKodu],
            b.[EfaturaDurumYazi] AS [EfaturaDurumYazi],
            b.[Muhasebelesti] AS [Muhasebelesti],
            b.[DisTicaret] AS [DisTicaret],
            b.[GizliBelge] AS [GizliBelge],
            CAST(CASE WHEN b.YazdirlimaSayisi>0 THEN 1 ELSE 0 END AS bit) AS [Yazdirildi],
            b.[YazdirlimaSayisi] AS [YazdirlimaSayisi],
            b.[YazdirmaZamani] AS [YazdirmaZamani],
            b.[OdemeNotu] AS [OdemeNotu],
            b.[OdemeIban] AS [OdemeIban],
            b.[TuccarPlasiyerFaturasi] AS [TuccarPlasiyerFaturasi],
            b.[OdemePlanlananTarih] AS [OdemePlanlananTarih],
            b.[OdemePlanlandi] AS [OdemePlanlandi],
            b.[DovizliNavlunTutari] AS [DovizliNavlunTutari],
            b.[DovizliSigortaTutari] AS [DovizliSigortaTutari],
            CAR.[VergiNo] AS [VergiNo],
            CAR.[VergiDaire] AS [VergiDaire],
            CAR.[TckNo] AS [TckNo],
            b.[Maliyet] AS [Maliyet],
            b.[KarZarar] AS [KarZarar],
            b.[IrsaliyeYerineGecer] AS [IrsaliyeYerineGecer],
            b.[TuccarPlasiyerFaturasiCariEtkisiz] AS [TuccarPlasiyerFaturasiCariEtkisiz],
            b.[YuvarlamaTutari] AS [YuvarlamaTutari],
            b.[TasiyiciAdi] AS [TasiyiciAdi],
            b.[TasiyiciPlaka] AS [TasiyiciPlaka],
            b.[SoforAdi] AS [SoforAdi],
            b.[KalemSayisi] AS [KalemSayisi],
            b.[PerakendeCariAdi] AS [PerakendeCariAdi],
            b.[PerakendeCariAdres] AS [PerakendeCariAdres],
            b.[PerakendeCariIl] AS [PerakendeCariIl],
            b.[PerakendeCariIlce] AS [PerakendeCariIlce],
            b.[PerakendeCariVergiDairesi] AS [PerakendeCariVergiDairesi],
            b.[PerakendeCariVknoTck] AS [PerakendeCariVknoTck],
            b.[PerakendeSahisAdi] AS [PerakendeSahisAdi],
            b.[PerakendeSahisSoyadi] AS [PerakendeSahisSoyadi],
            COALESCE((SELECT TOP(1) l.[No] FROM dbo.[YuklemeEmirleri] l WHERE l.[Id]=b.[YuklemeemirId] AND l.SirketKodu=b.SirketKodu),N'') AS [YuklemeEmriNo],
            COALESCE((SELECT TOP(1) l.[Aciklama] FROM dbo.[YuklemeEmirleri] l WHERE l.[Id]=b.[YuklemeemirId] AND l.SirketKodu=b.SirketKodu),N'') AS [YuklemeEmriAdi],
            b.[Arsivlendi] AS [Arsivlendi],
            b.[ArsivlenmeZamani] AS [ArsivlenmeZamani],
            b.[Arsivleyen] AS [Arsivleyen],
            b.[KontrolEden] AS [KontrolEden],
            b.[KontrolEdildi] AS [KontrolEdildi],
            b.[KontrolTarihi] AS [KontrolTarihi],
            b.[EbelgeTamamlandi] AS [EbelgeTamamlandi],
            b.[EBelgeDurumu] AS [EBelgeDurumu],
            b.[YetkiKodu] AS [YetkiKodu],
            CAR.[YetkiKodu] AS [CariYetkiKodu],
            CASE WHEN b.ResmiFaturaFarkli=1 AND b.ResmiFaturaCariId>0 THEN (SELECT TOP(1) l.[Adi] FROM dbo.[Cariler] l WHERE l.[CariId]=b.[ResmiFaturaCariId] AND l.SirketKodu=b.SirketKodu) ELSE CAR.Adi END AS [ResmiCariAdi],
            b.[YazdirmaAlani] AS [YazdirmaAlani],
            b.[SonYazdiranKullanici] AS [SonYazdiranKullanici],
            CASE WHEN (SELECT TOP(1) d.TanimId FROM dbo.BankaDbsKayitlari d WHERE d.BelgeId=b.BelgeId) IS NOT NULL THEN N'Dbs Bağlantısı Var' ELSE N'Dbs Kayıtlı Değil' END AS [DbsBaglantiBilgisi],
            (SELECT TOP(1) l.[Adi] FROM dbo.[MalzemeAmbarlari] l WHERE l.[ID]=b.[AmbarId] AND l.SirketKodu=b.SirketKodu) AS [AmbarAdi],
            (SELECT TOP(1) l.[AmbarKodu] FROM dbo.[MalzemeAmbarlari] l WHERE l.[ID]=b.[AmbarId] AND l.SirketKodu=b.SirketKodu) AS [AmbarKodu],
            @from AS [FiltreBilgisiBaslangicTarihi],
            @end AS [FiltreBilgisiBitisTarihi],
            @typeNames AS [FiltreBilgisiFaturaTurleri]
            """ : "CAR.CariId,CAR.Kodu CariKodu,CAR.Adi CariAdi,b.BelgeId,b.Tarih,b.No,b.Turu,b.Aciklama,b.Brut,b.Isk,b.Net,b.Kdv,b.GenelToplam,b.Vade";
        // In report mode the types list is always registered, even when empty, because the type
        // filter below selects from it.
        string types = "";
        if (report) {
            types = listRows("types", f.Types ?? []);
            // The label parameter echoes the chosen types through InvoicePrintRules.TypeName,
            // joined with commas, or a fixed all-types label when none are chosen.
            q.Parameters.AddWithValue("@typeNames", f.Types is { Length: > 0 }
                ? string.Join(", ", f.Types.Select(InvoicePrintRules.TypeName)) : "Tümü"); }
        // An empty types list makes NOT EXISTS true, so choosing no types means every type; report
        // rows also need their department to exist in Bolumler for the same company.
        string typeFilter = report
            ? $" AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu) AND (NOT EXISTS(SELECT 1 FROM {types}) OR b.Turu IN(SELECT value FROM {types}))" : "";
        // Reports are further limited by the document's authorization code, scoped through access
        // under the invoiceReportCode key.
        if (report) typeFilter += " AND " + ReportSnapshotReader.CodeScope(q, "b.YetkiKodu", access, "invoiceReportCode");
        // The setup statements for the XML lists run first so their row sources exist when the
        // SELECT runs. Only documents with Durumu=0 are read. TOP(50001) fetches one row past the
        // limit Read enforces, so an exact 50000 can be told apart from an overflow. The short
        // list is ordered by customer first, the report by type, date and id only.
        q.CommandText = listSetup + $"""
            SELECT TOP(50001) {columns}
            FROM dbo.Belgeler b JOIN dbo.Cariler CAR ON CAR.CariId=b.CariId AND CAR.SirketKodu=b.SirketKodu
            WHERE b.SirketKodu=@company AND {scope} AND b.Durumu=0 AND b.Tarih>=@from AND b.Tarih<=@end
            AND (@codeFrom=N'' OR CAR.Kodu>=@codeFrom) AND (@codeTo=N'' OR CAR.Kodu<=@codeTo)
            AND b.BolumKodu IN(SELECT value FROM {codesXml}){visibilityFilter}{typeFilter}
            ORDER BY {(report ? "" : "CAR.Kodu,CAR.CariId,")}b.Turu,b.Tarih,b.BelgeId
            """; }

    /// <summary>
    /// Returns the full result or throws; a partial table is never returned.
    /// </summary>
    internal async Task<ReportDataTable> Read(InvoiceListingFilter f, CancellationToken ct)
    {
        // Serializable isolation keeps the rows read stable for the life of the transaction; if
        // anything throws, disposal ends the transaction without a commit.
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        Configure(q, f, access, company); var rows = new List<Dictionary<string, object?>>(); ReportDataColumn[] columns;
        // The reader is closed in its own block before the commit, because the connection cannot
        // commit while a reader is still open on it.
        using (var reader = await q.ExecuteReaderAsync(ct)) {
        // Columns are taken from the result shape, so both column sets go through the same code.
        columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), CustomerGuideReportStore.SqlType(reader.GetFieldType(i)))).ToArray();
        while (await reader.ReadAsync(ct)) {
            // The check runs before the next row is added: 50000 rows pass, while a 50001st row,
            // the extra one the TOP allows, throws with status 409.
            if (rows.Count == 50000) throw new CardRuleException("Rapor 50.000 belge sınırını aşıyor. Filtreleri daraltın; kısmi rapor üretilmedi.", 409, null);
            var row = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            // A non-administrator's report keeps the Maliyet and KarZarar columns, but every value
            // in them is replaced with zero; the short list has no such columns.
            if (!administrator && InvoiceListingRules.IsReport(f.Program)) { row["Maliyet"] = 0m; row["KarZarar"] = 0m; } rows.Add(row); } }
        await tx.CommitAsync(ct);
        // The report is returned as Table1 unchanged; the short list is renamed and passed through
        // InvoiceListingRules.Detail.
        var table = new ReportDataTable("Table1", columns, rows);
        return InvoiceListingRules.IsReport(f.Program) ? table : InvoiceListingRules.Detail(new ReportDataTable("FaturaDokumu", columns, rows)); }
    /// <summary>
    /// Returns a dictionary of four option lists, one query each, run outside any transaction.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) {
        var choices = new Dictionary<string, object>();
        // Each tuple holds the filter key, the CAR column and a SQL expression for the display
        // name; field and name are written into the text rather than passed as parameters.
        foreach (var (key, field, name) in new[] { ("groups", "GrupKodu", "COALESCE((SELECT MAX(g.Adi) FROM dbo.CariGruplari g WHERE g.SirketKodu=CAR.SirketKodu AND g.GrupKodu=CAR.GrupKodu),CAR.GrupKodu)"), ("usages", "KullanimTuru", "CAR.KullanimAdi"), ("sectors", "SektorKodu", "CAR.SektorAdi"), ("salespeople", "PlasiyerId", "(SELECT MAX(p.Adi) FROM dbo.Plasiyer p WHERE p.SirketKodu=CAR.SirketKodu AND p.PlasiyerId=CAR.PlasiyerId)") })
        {
            var q = new SqlCommand { Connection = connection, CommandTimeout = timeout }; using (q)
            { q.Parameters.AddWithValue("@company", company); string accountScope = Scope(q, access);
            // Codes are converted to nvarchar(100) so every field can be read as a string, and
            // NULL codes are excluded, so column 0 is never null.
            q.CommandText = $"SELECT DISTINCT CONVERT(nvarchar(100),CAR.[{field}]) code,{name} name FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND {accountScope} AND CAR.[{field}] IS NOT NULL ORDER BY code";
            var rows = new List<object>(); using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) rows.Add(new { code = r.GetString(0), name = r.IsDBNull(1) ? r.GetString(0) : r.GetString(1) });
            choices[key] = rows; } }
        return choices;
    }
}
