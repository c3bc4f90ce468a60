/*
 * Builds SMTP settings from bulk-message parameter rows. When UyelikEtkin is set, Read with a menu
 * prefers the newest company-independent row from the system database; otherwise it reads the
 * company database's row. Both paths end in FromRow, which checks the fields and maps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Reads the current ERP bulk-mail settings.</summary>
internal static class ErpMailSettings
{
    internal static async Task<Dictionary<string, object?>?> Shared(ErpDatabaseSettings settings, CancellationToken ct)
    {
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        // Rows with a null SirketKodu are shared; the highest Id wins, and no row yields null so
        // the caller can fall back.
        var rows = await SqlRowReader.Read(c, null, "SELECT TOP(1) * FROM dbo.TopluMesajParametreleri WHERE SirketKodu IS NULL ORDER BY Id DESC", settings.CommandTimeoutSeconds, ct);
        return rows.SingleOrDefault();
    }

    internal static async Task<ReportSmtpSettings> Read(FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct)
    {
        if (menu.UyelikEtkin && await Shared(settings, ct) is { } shared) return FromRow(shared);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Read(c, settings.CommandTimeoutSeconds, ct);
    }

    internal static async Task<ReportSmtpSettings> Read(SqlConnection c, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(c, null, "SELECT TOP(1) MailSunucu,MailPort,MailSsl,MailUseDefaultCredentials,MailKullaniciAdi,MailParola,MailAdresi,MailBccAdresi FROM dbo.TopluMesajParametreleri ORDER BY Id", timeout, ct);
        // This overload takes the lowest-Id row; TOP(1) caps the result at one row, so this fails
        // only when the table is empty.
        if (rows.Count != 1) throw new CardRuleException("ERP e-posta parametreleri tanımlanmamış.");
        return FromRow(rows[0]);
    }

    internal static ReportSmtpSettings FromRow(Dictionary<string, object?> row)
    {
        string S(string key) => Convert.ToString(row.GetValueOrDefault(key))?.Trim() ?? "";
        // A missing port becomes 0 and fails the 1–65535 check below; a string such as "587"
        // converts to 587.
        var port = Convert.ToInt32(row.GetValueOrDefault("MailPort") ?? 0);
        if (string.IsNullOrWhiteSpace(S("MailSunucu")) || port is < 1 or > 65535)
            throw new CardRuleException("ERP e-posta sunucusu veya portu geçersiz.");
        var addresses = ReportMailTransport.Parse(S("MailAdresi"));
        if (addresses.Length != 1) throw new CardRuleException("ERP gönderen e-posta adresi geçersiz.");
        // The Bcc text goes through Parse only when it is not blank; the result is discarded and
        // the trimmed text is kept.
        if (!string.IsNullOrWhiteSpace(S("MailBccAdresi"))) ReportMailTransport.Parse(S("MailBccAdresi"));
        // Ssl and DefaultCredentials are set only when the column holds boolean true, so DBNull
        // reads as false.
        return new ReportSmtpSettings
        {
            Host = S("MailSunucu"), Port = port,
            Ssl = row["MailSsl"] is true,
            DefaultCredentials = row["MailUseDefaultCredentials"] is true,
            User = S("MailKullaniciAdi"), Password = S("MailParola"),
            From = addresses[0], Bcc = S("MailBccAdresi")
        };
    }
}
