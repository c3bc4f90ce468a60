/*
 * Builds a read-only snapshot of open order lines for bottleneck analysis. Read opens a
 * serializable transaction and fills two session temp tables with the in-scope order headers and
 * lines. Every later query joins against those tables, so all lookups in the snapshot see the same
 * set of orders. The tables are then dropped and the transaction committed. AccessFilter and
 * DecimalOrNull are helpers that Read uses for building SQL text and converting values.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class OrderBottleneckStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int userId, bool ownOnly, bool hideUnapproved)
{
    /// <summary>
    /// Constructor values are kept as they are and passed on to the OrderAnalysisStore that
    /// supplies the scope SQL fragments.
    /// </summary>
    private readonly SqlConnection _connection = connection;
    private readonly string _company = company;
    private readonly int _timeout = timeout;
    private readonly CustomerAccess _access = access;
    private readonly int _userId = userId;
    private readonly bool _ownOnly = ownOnly;
    private readonly bool _hideUnapproved = hideUnapproved;

    internal async Task<OrderBottleneckRules.Snapshot> Read(CancellationToken ct)
    {
        // Serializable isolation keeps the rows read by the many queries below consistent with one
        // another. When an exception is thrown, the transaction is disposed without a commit.
        using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var scope = new OrderAnalysisStore(_connection, _company, _timeout, _access, _userId, _ownOnly, _hideUnapproved);
        // With unrestricted access the filter becomes the no-op "1=1". Otherwise a material must
        // pass both the code list and the department list, and a NULL or empty value passes either
        // one.
        var itemSql = _access.Unrestricted
            ? "1=1"
            : AccessFilter("m.YetkiKodu", _access.Codes) + " AND " + AccessFilter("m.BolumKodu", _access.Departments);
        // SELECT INTO with WHERE 1=0 creates empty tables with the source columns. In SQL Server,
        // a SELECT INTO containing a UNION does not carry over the IDENTITY property, so the later
        // INSERT ... SELECT b.* can copy id values without IDENTITY_INSERT.
        using (var cmd = new SqlCommand("""
            SELECT b.* INTO #BottleneckOrders FROM dbo.Siparisler b WHERE 1=0
            UNION ALL SELECT b.* FROM dbo.Siparisler b WHERE 1=0;
            SELECT d.* INTO #BottleneckLines FROM dbo.SiparisDetaylari d WHERE 1=0
            UNION ALL SELECT d.* FROM dbo.SiparisDetaylari d WHERE 1=0;
            """, _connection, tx))
        {
            cmd.CommandTimeout = _timeout;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // Every query runs on the same connection and transaction and binds @company, so the temp
        // tables stay visible to all of them.
        Task<List<Dictionary<string, object?>>> Load(string sql) => SqlRowReader.Read(_connection, tx, sql,
            _timeout, ct, ("@company", _company));
        // Each row dictionary is round-tripped through JSON into T. The SQL column aliases must
        // therefore match T's property names exactly, as System.Text.Json matches case-sensitively
        // by default.
        async Task<List<T>> Typed<T>(string sql) => (await Load(sql)).Select(row => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(row))!).ToList();
        // Orders with Turu 1 or 2 in scope are copied first, then their lines. A line is kept only
        // if it has a material, a nonzero GirisCikisKodu and no line cancellation, and its
        // material passes the access filter. Its order must also not be merged and must have
        // Gerceklesme 0 or 2, plus a type-specific status check.
        await Load($"""
            INSERT INTO #BottleneckOrders SELECT b.* FROM dbo.Siparisler b
            LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
            WHERE b.SirketKodu=@company AND b.Turu IN(1,2) AND {scope.OrderScope()};
            INSERT INTO #BottleneckLines SELECT d.* FROM dbo.SiparisDetaylari d
            JOIN #BottleneckOrders b ON b.SiparisId=d.SiparisId
            WHERE d.SirketKodu=@company AND d.MalzemeId>0 AND d.GirisCikisKodu<>0 AND ISNULL(d.KalemSevkIptal,0)=0
             AND ISNULL(b.Birlestirilmis,0)=0 AND ISNULL(b.GerceklesmeDurumu,0) IN(0,2)
             AND EXISTS(SELECT 1 FROM dbo.Malzemeler m WHERE m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu AND {itemSql})
             AND ((b.Turu=2 AND b.Durumu=0 AND ISNULL(b.ProformaInvoice,0)=0 AND ISNULL(b.TeklifDurumunda,0)=0 AND ISNULL(b.GizliBelge,0)=0)
               OR (b.Turu=1 AND ISNULL(b.Durumu,0)=0)) AND {scope.ControlDepartments("d")};
            """);
        var count = await Load("SELECT COUNT_BIG(*) n FROM #BottleneckLines");
        // The guard applies before any result is built. Over 100000 lines it throws with status
        // 409 and returns nothing, rather than a partial snapshot.
        if (Convert.ToInt64(count[0]["n"]) > 100000) throw new CardRuleException("Darboğaz hesabı 100.000 kalemi aşıyor; kısmi sonuç üretilmedi.", 409);
        var result = new OrderBottleneckRules.Snapshot();
        // Only Turu 2 orders that kept at least one line become headers.
        result.Basliklar = await Typed<OrderBottleneckRules.Baslik>("""
            SELECT b.SiparisId,b.No,b.BelgeNo,ISNULL(b.CariId,0) CariId,ISNULL(b.PlasiyerId,0) PlasiyerId,ISNULL(b.GerceklesmeDurumu,0) Gerceklesme,
             b.TerminTarihi Termin,b.IstenilenTeslimTarihi Istenilen,b.Vade,b.SevkPlanlayan,b.SonSiparisSevkEngeli SevkEngeli
            FROM #BottleneckOrders b WHERE b.Turu=2 AND EXISTS(SELECT 1 FROM #BottleneckLines d WHERE d.SiparisId=b.SiparisId)
            """);
        var lines = await Load("SELECT d.ID,d.SiparisId,d.MalzemeId,d.AnaMiktari,d.GerceklesenAnaMiktar,d.Net,d.GenelTutar,d.Brm,d.TalepTerminTarihi FROM #BottleneckLines d JOIN #BottleneckOrders b ON b.SiparisId=d.SiparisId WHERE b.Turu=2");
        // Ana treats NULL or negative quantities as 0. Remaining and UnitNet receive the raw
        // nullable values. Baglantilar starts empty for each line.
        result.Kalemler = lines.Select(d => new OrderBottleneckRules.Kalem { DetayId = Convert.ToInt32(d["ID"]), SiparisId = Convert.ToInt32(d["SiparisId"]), MalzemeId = Convert.ToInt32(d["MalzemeId"]), Ana = Math.Max(0, DecimalOrNull(d, "AnaMiktari") ?? 0), Bekleyen = OrderBottleneckRules.Remaining(DecimalOrNull(d, "AnaMiktari"), DecimalOrNull(d, "GerceklesenAnaMiktar")), BirimNet = OrderBottleneckRules.UnitNet(DecimalOrNull(d, "AnaMiktari"), DecimalOrNull(d, "Net"), DecimalOrNull(d, "GenelTutar")), Birim = Convert.ToString(d["Brm"]), TalepTermin = d["TalepTerminTarihi"] as DateTime?, Baglantilar = [] }).ToList();
        // ToDictionary throws on a repeated key, so a MalzemeId listed twice for the company makes
        // Read fail.
        result.Malzemeler = (await Typed<OrderBottleneckRules.MalBilgi>("SELECT m.MalzemeId,m.Kodu,m.Adi,m.Turu FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND EXISTS(SELECT 1 FROM #BottleneckLines d WHERE d.MalzemeId=m.MalzemeId)")).ToDictionary(x => x.MalzemeId);
        result.Cariler = (await Typed<OrderBottleneckRules.CariBilgi>("SELECT c.CariId,c.Kodu,c.Adi FROM dbo.Cariler c WHERE c.SirketKodu=@company AND EXISTS(SELECT 1 FROM #BottleneckOrders b WHERE b.CariId=c.CariId)")).ToDictionary(x => x.CariId);
        // A NULL name is stored as an empty string.
        result.Plasiyerler = (await Load("SELECT p.PlasiyerId,p.Adi FROM dbo.Plasiyer p WHERE p.SirketKodu=@company AND EXISTS(SELECT 1 FROM #BottleneckOrders b WHERE b.PlasiyerId=p.PlasiyerId)")).ToDictionary(x => Convert.ToInt32(x["PlasiyerId"]), x => Convert.ToString(x["Adi"]) ?? "");
        result.Uyarilar = await Typed<OrderBottleneckRules.UyariBilgi>("SELECT u.SiparisId,ISNULL(u.SiparisDetayId,0) DetayId,u.UyariBaslik Baslik,u.UyariDetay Detay FROM dbo.SiparisUyarilari u WHERE ISNULL(u.UyariOnaylandi,0)=0 AND EXISTS(SELECT 1 FROM #BottleneckOrders b WHERE b.SiparisId=u.SiparisId)");
        // Each document row's quantity is multiplied by its GirisCikisKodu and summed per
        // material. The sum covers only materials that appear in the lines and departments allowed
        // by ControlDepartments.
        result.Stok = (await Load("SELECT d.MalzemeId,SUM(ISNULL(d.AnaMiktari,0)*ISNULL(d.GirisCikisKodu,0)) Bakiye FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND " + scope.ControlDepartments("d") + " AND EXISTS(SELECT 1 FROM #BottleneckLines l WHERE l.MalzemeId=d.MalzemeId) GROUP BY d.MalzemeId")).ToDictionary(x => Convert.ToInt32(x["MalzemeId"]), x => Convert.ToDecimal(x["Bakiye"]));
        // For Turu 1 lines, the remaining quantity is the ordered amount clamped to at least 0,
        // minus the delivered amount clamped to 0..ordered. For example, 10 ordered and 12
        // delivered gives 10-10=0, and 10 ordered with -3 delivered gives 10-0=10. Termin is the
        // first non-NULL of four dates. Gecikti is 1 only when that date is before today, so a
        // NULL date gives 0.
        result.SatinAlmalar = await Typed<OrderBottleneckRules.PoSatir>("""
            SELECT b.SiparisId,COALESCE(NULLIF(LTRIM(RTRIM(b.No)),N''),NULLIF(LTRIM(RTRIM(b.BelgeNo)),N''),CONVERT(nvarchar(30),b.SiparisId)) No,
             d.MalzemeId,ISNULL(b.CariId,0) CariId,ISNULL(b.PlasiyerId,0) PlasiyerId,b.EkleyenKullaniciAdiSoyadi Ekleyen,
             COALESCE(d.TalepTerminTarihi,b.TerminTarihi,b.IstenilenTeslimTarihi,b.Vade) Termin,
             CONVERT(bit,CASE WHEN CONVERT(date,COALESCE(d.TalepTerminTarihi,b.TerminTarihi,b.IstenilenTeslimTarihi,b.Vade))<CONVERT(date,GETDATE()) THEN 1 ELSE 0 END) Gecikti,
             CASE WHEN ISNULL(d.AnaMiktari,0)>0 THEN d.AnaMiktari ELSE 0 END - CASE WHEN ISNULL(d.GerceklesenAnaMiktar,0)<0 THEN 0 WHEN ISNULL(d.GerceklesenAnaMiktar,0)>ISNULL(d.AnaMiktari,0) THEN CASE WHEN ISNULL(d.AnaMiktari,0)>0 THEN d.AnaMiktari ELSE 0 END ELSE ISNULL(d.GerceklesenAnaMiktar,0) END Kalan
            FROM #BottleneckLines d JOIN #BottleneckOrders b ON b.SiparisId=d.SiparisId WHERE b.Turu=1
            """);
        // Lines with nothing left to receive, allowing a 0.0001 tolerance, are dropped.
        result.SatinAlmalar.RemoveAll(x => x.Kalan <= 0.0001m);
        // Work orders are picked if they are tied to a Turu 2 line by detail id, or to its order
        // with no detail id. Unlinked open work orders for any material in the lines are also
        // picked. Miktar prefers AnaMiktari over Miktar, and a negative value becomes 0. Acik is
        // true only when the order is neither closed nor produced.
        result.IsEmirleri = await Typed<OrderBottleneckRules.WoSatir>("""
            SELECT w.IsEmriId,COALESCE(NULLIF(LTRIM(RTRIM(w.No)),N''),NULLIF(LTRIM(RTRIM(w.BelgeNo)),N''),CONVERT(nvarchar(30),w.IsEmriId)) No,
             ISNULL(w.MalzemeId,0) MalzemeId,ISNULL(w.SiparisId,0) SiparisId,ISNULL(w.SiparisDetayId,0) SiparisDetayId,
             CASE WHEN COALESCE(w.AnaMiktari,w.Miktar,0)<0 THEN 0 ELSE COALESCE(w.AnaMiktari,w.Miktar,0) END Miktar,
             w.PlanlananBitisTarihi [Plan],COALESCE(NULLIF(LTRIM(RTRIM(w.UretimMuduru)),N''),LTRIM(RTRIM(w.UretimYapan1)),N'') Sorumlu,
             CONVERT(bit,CASE WHEN ISNULL(w.Kapatildi,0)=0 AND ISNULL(w.Uretildi,0)=0 THEN 1 ELSE 0 END) Acik,ISNULL(w.Uretildi,CONVERT(bit,0)) Uretildi,ISNULL(w.Kapatildi,CONVERT(bit,0)) Kapatildi
            FROM dbo.UretimIsEmirleri w WHERE w.SirketKodu=@company AND ISNULL(w.Durumu,0)<>1 AND
             (EXISTS(SELECT 1 FROM #BottleneckLines d JOIN #BottleneckOrders b ON b.SiparisId=d.SiparisId WHERE b.Turu=2 AND (d.ID=w.SiparisDetayId OR (d.SiparisId=w.SiparisId AND ISNULL(w.SiparisDetayId,0)=0)))
              OR (ISNULL(w.SiparisId,0)=0 AND ISNULL(w.SiparisDetayId,0)=0 AND ISNULL(w.Kapatildi,0)=0 AND ISNULL(w.Uretildi,0)=0 AND EXISTS(SELECT 1 FROM #BottleneckLines d WHERE d.MalzemeId=w.MalzemeId)))
            """);
        // A NULL Aktif counts as active.
        result.Receteler = (await Load("SELECT DISTINCT r.MalzemeId FROM dbo.UretimReceteleri r WHERE r.SirketKodu=@company AND ISNULL(r.Aktif,1)=1 AND r.MalzemeId IS NOT NULL AND EXISTS(SELECT 1 FROM #BottleneckLines d WHERE d.MalzemeId=r.MalzemeId)")).Select(x => Convert.ToInt32(x["MalzemeId"])).ToHashSet();
        // The SiparisId column of BelgeDetaylari holds an order line id here, which is why it is
        // matched to l.ID and exposed as SiparisDetayId.
        result.Hareketler = await Typed<OrderBottleneckRules.BelgeSatir>(
            "SELECT d.ID Id,d.BelgeId,d.Turu,d.SiparisId SiparisDetayId,ISNULL(d.AnaMiktari,0) Ana,d.Tarih,d.No\r\n" +
            "FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND d.BelgeId IS NOT NULL AND d.Turu IN(18,7,8,9) AND " + scope.ControlDepartments("d") +
            "\r\n AND EXISTS(SELECT 1 FROM #BottleneckLines l JOIN #BottleneckOrders b ON b.SiparisId=l.SiparisId WHERE l.ID=d.SiparisId AND b.Turu=2)");
        // Headers are loaded only for Turu 18 detail rows linked to a line. Faturalanmaz is set
        // when either flag equals 1.
        result.Fisler = (await Typed<OrderBottleneckRules.FisBas>("""
            SELECT f.Id,f.No,f.Tarih,ISNULL(f.FaturaId,0) FaturaId,ISNULL(f.Durumu,0) Durumu,
             CONVERT(bit,CASE WHEN f.FaturalanmayacakSevkAmacli=1 OR f.EmanetSevki=1 THEN 1 ELSE 0 END) Faturalanmaz
            FROM dbo.MalzemeFisleri f WHERE f.SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d JOIN #BottleneckLines l ON l.ID=d.SiparisId WHERE d.SirketKodu=@company AND d.Turu=18 AND d.BelgeId=f.Id)
            """)).ToDictionary(x => x.Id);
        // The same link is used for Turu 7, 8 and 9 detail rows. The results are keyed by BelgeId.
        result.Faturalar = (await Typed<OrderBottleneckRules.FatBas>("""
            SELECT f.BelgeId,f.No,f.Tarih,ISNULL(f.Durumu,0) Durumu FROM dbo.Belgeler f WHERE f.SirketKodu=@company
             AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d JOIN #BottleneckLines l ON l.ID=d.SiparisId WHERE d.SirketKodu=@company AND d.Turu IN(7,8,9) AND d.BelgeId=f.BelgeId)
            """)).ToDictionary(x => x.BelgeId);
        // The temp tables are dropped before the commit, so a pooled connection can run Read again
        // without a name clash.
        await Load("DROP TABLE #BottleneckLines; DROP TABLE #BottleneckOrders;");
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// For example, field m.YetkiKodu with values A and B'C gives (m.YetkiKodu IS NULL OR
    /// m.YetkiKodu=N'' OR m.YetkiKodu IN(N'A',N'B''C')). Quotes are doubled inside each literal.
    /// With no values, only the NULL and empty checks remain.
    /// </summary>
    internal static string AccessFilter(string field, IEnumerable<string> values)
    {
        var list = string.Join(',', values.Select(v => "N'" + v.Replace("'", "''") + "'"));
        return "(" + field + " IS NULL OR " + field + "=N''" + (list.Length > 0 ? " OR " + field + " IN(" + list + ")" : "") + ")";
    }

    /// <summary>
    /// A key that is absent from the row throws KeyNotFoundException. A null entry yields null
    /// instead of a converted decimal.
    /// </summary>
    internal static decimal? DecimalOrNull(Dictionary<string, object?> row, string key) => row[key] == null ? null : Convert.ToDecimal(row[key]);
}
