/*
 * Reads and saves one user's bank integration flags (automatic customer matching and
 * counter-transfer matching), probing the schema first so databases lacking the table or column
 * still read with defaults. Save checks the session scope and optimistic version inside a
 * serializable transaction, upserts the user row, appends an audit row, then re-reads within that
 * transaction so the returned version reflects the write.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Available is true only when the settings table, the counter column and the audit table all
/// exist; Save refuses otherwise.
/// </summary>
internal sealed record BankLiveSettings(bool AutoCustomer, bool CounterMatch, string Version, bool Available);

internal sealed record BankLiveSettingsSave(string Scope, string Version, bool AutoCustomer, bool CounterMatch);

internal static class BankLiveSettingsStore
{
    internal static async Task<BankLiveSettings> Read(SqlConnection c, BankContext context, int timeout, CancellationToken ct, SqlTransaction? t = null)
    {
        var readiness = await SqlRowReader.Read(c, t, """
        SELECT CASE WHEN OBJECT_ID(N'dbo.KullaniciBankaEntegrasyonAyar',N'U') IS NOT NULL AND COL_LENGTH('dbo.KullaniciBankaEntegrasyonAyar','HesaplarArasiHavaleEftEsleme') IS NOT NULL AND OBJECT_ID(N'dbo.WebBankIntegrationSettingsAudit',N'U') IS NOT NULL THEN 1 ELSE 0 END Ready,CASE WHEN OBJECT_ID(N'dbo.KullaniciBankaEntegrasyonAyar',N'U') IS NOT NULL THEN 1 ELSE 0 END SettingsExist,CASE WHEN COL_LENGTH('dbo.KullaniciBankaEntegrasyonAyar','HesaplarArasiHavaleEftEsleme') IS NOT NULL THEN 1 ELSE 0 END HasCounter
        """, timeout, ct);
        var readyRow = readiness.Single();
        // Without the settings table, defaults are returned: auto off, counter on, empty version,
        // unavailable.
        if (Convert.ToInt32(readyRow["SettingsExist"]) == 0)
            return new(false, true, "", false);
        var counterExists = Convert.ToInt32(readyRow["HasCounter"]) == 1;
        // A missing counter column is replaced by constant 1, so it reads as on. Inside a
        // transaction, UPDLOCK,HOLDLOCK keeps the row or key range locked until commit, so
        // concurrent saves cannot both pass the version check.
        var rows = await SqlRowReader.Read(c, t, $"""
        SELECT CariOtomatikEsle,{(counterExists ? "HesaplarArasiHavaleEftEsleme" : "CAST(1 AS bit) HesaplarArasiHavaleEftEsleme")},GuncellemeTarihi FROM dbo.KullaniciBankaEntegrasyonAyar {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE KullaniciId=@user
        """, timeout, ct, ("@user", context.UserId));
        // No row for the user gives an empty dictionary: auto reads false, and counter reads true
        // because null is not false.
        var row = rows.SingleOrDefault() ?? [];
        return new(row.GetValueOrDefault("CariOtomatikEsle") is true, row.GetValueOrDefault("HesaplarArasiHavaleEftEsleme") is not false, CashCardStore.Version(row), Convert.ToInt32(readyRow["Ready"]) == 1);
    }

    internal static async Task<BankLiveSettings> Save(SqlConnection c, BankContext context, BankLiveSettingsSave input, int timeout, CancellationToken ct)
    {
        // Scope must equal "user:company:companyId", for example "7:ACME:3", or the save fails
        // with 409.
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.", 409);
        using var t = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var current = await Read(c, context, timeout, ct, t);
        if (!current.Available) throw new CardRuleException("Banka entegrasyonu kullanıcı ayarları kurulmamış. Sistem yöneticinizle görüşün.", 503);
        // Optimistic concurrency: the client's version must match the locked current one.
        if (current.Version != input.Version) throw new CardRuleException("Kullanıcı ayarları başka oturumda değişti. Ekranı yenileyin.", 409);
        // Update-then-insert upsert for the user row; every save also adds an audit row.
        using var q = new SqlCommand("UPDATE dbo.KullaniciBankaEntegrasyonAyar SET CariOtomatikEsle=@auto,HesaplarArasiHavaleEftEsleme=@counter,GuncellemeTarihi=GETDATE() WHERE KullaniciId=@user; IF @@ROWCOUNT=0 INSERT dbo.KullaniciBankaEntegrasyonAyar(KullaniciId,CariOtomatikEsle,HesaplarArasiHavaleEftEsleme,GuncellemeTarihi) VALUES(@user,@auto,@counter,GETDATE()); INSERT dbo.WebBankIntegrationSettingsAudit(KullaniciId,SirketId,Kaynak,KullaniciAdiSoyadi,Tarih,CariOtomatikEsle,HesaplarArasiHavaleEftEsleme) VALUES(@user,@company,N'Web App',@name,SYSUTCDATETIME(),@auto,@counter)", c, t) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@auto", input.AutoCustomer); q.Parameters.AddWithValue("@counter", input.CounterMatch); q.Parameters.AddWithValue("@user", context.UserId); q.Parameters.AddWithValue("@company", context.CompanyId); q.Parameters.AddWithValue("@name", context.UserName + " · Web App");
        await q.ExecuteNonQueryAsync(ct); var result = await Read(c, context, timeout, ct, t); await t.CommitAsync(ct); return result;
    }
}
