/*
 * Builds the document-control list for the active user and company. The user's flags are read from
 * the system database first, and the screen may be disabled or suppressed when amount fields are
 * hidden. Customer scope and sales/purchase permissions then shape a SQL filter over the last
 * fifteen days. Headers and lines are read in one repeatable-read batch. Each header is passed to
 * DocumentControlRules.Reason, and only documents with a non-empty reason are returned, with edit
 * rights attached.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// ERP belge kontrol menüsü salt okunur kontroldür.
sealed class DocumentControlService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    internal async Task<object> Read(CancellationToken ct)
    {
        // Without database settings, or in forced demo mode, an empty unsuccessful result is
        // returned before any database access.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) return new { success = false, data = Array.Empty<object>() };
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT BelgeKontrolAcilsin,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // Anything but exactly one user row is treated as no access.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // The screen flag must be literally true; null or false returns an empty unsuccessful
        // result.
        if (rows[0].GetValueOrDefault("BelgeKontrolAcilsin") is not true) return new { success = false, data = Array.Empty<object>() };
        // Tutarsal alanları görme yetkisi yoksa bu ekran belge kontrol sonuçlarını gösteremez.
        if (!user.Admin && rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
            return new { success = true, data = Array.Empty<object>(), warning = "Tutarsal alanları görme yetkiniz bulunmadığı için belge kontrol sonuçları gösterilmedi." };

        var access = await identities.CustomerScopeAsync(user, menu.SirketNo, ct);
        var sales = await identities.CustomerPermission(user, "Oku", ct, "2-2-1");
        var purchases = await identities.CustomerPermission(user, "Oku", ct, "3-2-1");
        // Edit permission is only asked for when read permission was granted.
        var editSales = sales && await identities.CustomerPermission(user, "Duzenle", ct, "2-2-1");
        var editPurchases = purchases && await identities.CustomerPermission(user, "Duzenle", ct, "3-2-1");
        // latest 15 days means the rolling period starts 15 calendar days before today;
        // v69.Faz6.A.10.Z-B – SQL takvimiyle değil Türkiye saatiyle hesaplanır
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")).Date;
        // The start day is included because the filter uses >=.
        var from = today.AddDays(-15);
        using var company = menu.SirketBaglantisiOlustur();
        await company.OpenAsync(ct);
        // RepeatableRead keeps the rows copied into the temp table stable while the same batch
        // reads their lines.
        using var transaction = company.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
        using var command = new SqlCommand { Connection = company, Transaction = transaction, CommandTimeout = 90 };
        command.Parameters.AddWithValue("@company", menu.SirketNo);
        command.Parameters.AddWithValue("@from", from);
        command.Parameters.AddWithValue("@sales", sales);
        command.Parameters.AddWithValue("@purchases", purchases);
        // Types 3, 7, 8 and 9 count as sales and every other type below 10 as purchases. The
        // EXISTS clause drops documents whose department is not defined for the company.
        var filter = "b.SirketKodu=@company AND b.Tarih>=@from AND b.Turu<10 AND ((@sales=1 AND b.Turu IN(3,7,8,9)) OR (@purchases=1 AND b.Turu NOT IN(3,7,8,9))) AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu)";
        if (!access.Unrestricted)
        {
            string Filter(IReadOnlyList<string> list, string prefix)
            {
                // More than 500 scope entries is refused, which keeps the number of generated
                // parameters bounded.
                if (list.Count > 500) throw new ErpAccessDeniedException();
                return string.Join(',', list.Select((v, i) => { var name = "@" + prefix + i; command.Parameters.AddWithValue(name, v); return name; }));
            }
            var departments = Filter(access.Departments, "dep");
            var codes = Filter(access.Codes, "code");
            // An empty department list turns into 1=0, so a restricted user without departments
            // sees nothing.
            filter += " AND " + (departments.Length > 0 ? $"b.BolumKodu IN ({departments})" : "1=0");
            // Both the document and the account pass when their YetkiKodu is null or empty;
            // otherwise it must be one of the allowed codes.
            foreach (var column in new[] { "b.YetkiKodu", "c.YetkiKodu" }) filter += $" AND ({column} IS NULL OR {column}=N''" + (codes.Length > 0 ? $" OR {column} IN ({codes})" : "") + ")";
        }
        // SELECT INTO returns no result set, so the reader's first set is the sorted headers and
        // the second is their lines.
        command.CommandText = "SELECT b.*,c.Kodu CariKodu,c.Adi CariAdi INTO #CheckedHeaders FROM dbo.Belgeler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE " + filter + "; SELECT * FROM #CheckedHeaders ORDER BY BelgeId; SELECT d.* FROM dbo.BelgeDetaylari d INNER JOIN #CheckedHeaders b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu WHERE d.Turu<10;";
        List<Dictionary<string, object?>> headers, lines;
        using (var reader = await command.ExecuteReaderAsync(ct))
        {
            Func<SqlDataReader, Task<List<Dictionary<string, object?>>>> read = async reader =>
            {
                var rows = new List<Dictionary<string, object?>>();
                while (await reader.ReadAsync(ct)) { var row = new Dictionary<string, object?>(); for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(row); }
                return rows;
            };
            headers = await read(reader);
            await reader.NextResultAsync(ct);
            lines = await read(reader);
        }
        // The commit runs only after the reader is disposed, since the connection cannot be used
        // while it is open.
        await transaction.CommitAsync(ct);
        // Keys go through N so header and line BelgeId values compare as decimals whatever their
        // SQL type.
        var lookup = lines.ToLookup(l => DocumentControlRules.N(l, "BelgeId"));
        var data = new List<Dictionary<string, object?>>();
        var headerFields = new[] { "Tarih", "No", "Durumu", "Turu", "CariKodu", "CariAdi", "Aciklama", "Brut", "Isk", "Net", "Masraf", "Kdv", "EkKdv", "GenelToplam", "BelgeNo", "Ozelkod", "BolumKodu", "DovizTuru", "DovizKuru", "DovizGenelToplam", "GenelIsk1", "GenelIskTutar1", "GibeGonderildi", "Muhasebelesti", "EklemeZamani", "DuzeltmeZamani" };
        var types = new HashSet<decimal> { 3, 7, 8, 9 };
        foreach (var header in headers)
        {
            // A header without lines gets an empty group from the lookup.
            var reason = DocumentControlRules.Reason(header, lookup[DocumentControlRules.N(header, "BelgeId")]);
            if (reason.Length == 0) continue;
            var info = headerFields.ToDictionary(f => f, f => (object?)header.GetValueOrDefault(f));
            info["id"] = header["BelgeId"];
            // The edit flag follows the same sales/purchase split used in the SQL filter.
            info["canEdit"] = types.Contains(DocumentControlRules.N(header, "Turu")) ? editSales : editPurchases;
            info["KontrolNedeni"] = reason;
            data.Add(info);
        }
        return new { success = true, data, startDate = from, endDateBasis = $"{user.Id}:{menu.AktifSirket.Id}", message = data.Count > 0 ? $"Belge kontrolde {data.Count} adet tamamlanmamış belge bulundu." : "Belge kontrolde tamamlanmamış belge bulunamadı." };
    }
}
