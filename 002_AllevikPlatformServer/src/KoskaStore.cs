using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// ERP side of the Koska transfer: the sales and return invoice lines in the user's scope, the
/// company-wide transfer lock and the audit of each send.
/// </summary>
internal sealed class KoskaStore(SqlConnection db, BankContext bank, int timeout, bool allowHidden)
{
    private string Resource => "Allevik.Koska:" + bank.Company;

    /// <summary>
    /// Invoice lines of types 3, 6, 7 and 8 with their header, customer, material and warehouse.
    /// A null start, end or category leaves that filter out.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Rows(DateTime? start, DateTime? end, string? category, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(db, null, """
            SELECT d.*,b.No BelgeNo,b.Tarih BelgeTarihi,b.YetkiKodu,b.BolumKodu,c.Kodu CariKodu,c.Adi CariAdi,m.Kodu MalzemeKodu,
            m.Brm1,m.Brm2,m.Brm3,m.Brm2Carpan,m.Brm3Carpan,a.BozukUrunAmbari
            FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu
            JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
            LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
            LEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=d.AmbarKodu AND a.SirketKodu=d.SirketKodu
            WHERE d.SirketKodu=@company AND d.Turu IN(3,6,7,8) AND (@hidden=1 OR ISNULL(b.GizliBelge,0)=0)
            AND (@start IS NULL OR b.Tarih>=@start) AND (@end IS NULL OR b.Tarih<@end) AND (@category IS NULL OR m.Kategorikodu=@category)
            ORDER BY b.Tarih,d.ID
            """, timeout, ct, ("@company", bank.Company), ("@hidden", allowHidden), ("@start", start?.Date), ("@end", end?.Date.AddDays(1)), ("@category", category));
        return rows.Where(r => OrderImportService.Allowed(r, bank.Access)).ToList();
    }

    /// <summary>
    /// Session-owned app lock with zero timeout, so a second transfer of the same company fails at
    /// once. It stays held until Unlock runs on this connection.
    /// </summary>
    internal async Task Lock(CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(db, null, "DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0;SELECT @result Result", timeout, ct, ("@resource", Resource));
        if (Convert.ToInt32(rows[0]["Result"]) < 0) throw new CardRuleException("Koska aktarımı başka bir oturumda sürüyor.", 409);
    }

    internal Task Unlock() => SqlRowReader.Read(db, null, "EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner='Session'", timeout, CancellationToken.None, ("@resource", Resource));

    /// <summary>One log entry per step of a send (START, SUCCESS, REJECTED, UNKNOWN, ABORTED), in its own transaction.</summary>
    internal async Task Audit(string attempt, string status, CancellationToken ct)
    {
        using var tx = db.BeginTransaction();
        await ErpBusinessLog.Write(db, tx, timeout, bank.Company, bank.UserId, bank.UserName, 0, 0, 0, "Web App · Koska " + status, false, ct, details: attempt);
        await tx.CommitAsync(ct);
    }
}
