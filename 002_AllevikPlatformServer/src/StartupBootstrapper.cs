/*
 * Provisions a new company through a caller-supplied connection and transaction. It writes the
 * company row and a default "Merkez" section, then seeds the business database with a warehouse,
 * any missing currencies, number templates, report layouts and web report layouts, each web layout
 * with its own audit row. Catalog defaults are merged with input values and checked against the
 * live table schema before the first write. Nothing here commits or rolls back; the caller's
 * transaction decides the outcome of every row.
 */
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record CompanyDefaultsResult(int CompanyId, string Code, int DesignCount, int WebDesignCount, string[] MissingDesigns);

internal sealed class CompanyDefaultsProvisioner(ErpDatabaseSettings settings, FirstInstallCatalog catalog)
{
    /// <summary>
    /// Timeout has a floor of 35 seconds: a setting of 10 gives 35, and a setting of 60 gives 60.
    /// </summary>
    int Timeout => Math.Max(35, settings.CommandTimeoutSeconds);
    string BusinessConnection
    {
        get
        {
            // Keeps the system connection's server and credentials but switches the catalog to the
            // shared business database when one is configured; otherwise it stays on the system
            // database.
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(settings.SystemConnectionString);
            if (!string.IsNullOrWhiteSpace(settings.SharedBusinessDatabase)) builder.InitialCatalog = settings.SharedBusinessDatabase;
            return builder.ConnectionString;
        }
    }
    internal string BusinessDatabase => new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(BusinessConnection).InitialCatalog;

    internal async Task<CompanyDefaultsResult> Create(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, FirstCompanyDefinition input, ErpIdentity user, CompanyDefinitionCatalog fields, CancellationToken ct, string operation = "FirstInstall")
    {
        var schema = await SqlRecordSchema.Read(c, t, "Sirketler", Timeout, ct);
        var values = new Dictionary<string, object?>();
        // Only non-secret fields whose key matches a column name in the live Sirketler schema get
        // a default, so catalog fields missing from the table are skipped.
        foreach (var f in fields.Fields.Where(x => !x.Secret && schema.Any(s => Convert.ToString(s["name"]) == x.Key)))
        {
            // Only boolean and string defaults are applied; the "year-start" string and every
            // other JSON kind leave the column unset here.
            if (f.Default.ValueKind is JsonValueKind.True or JsonValueKind.False)
                values[f.Key] = f.Default.GetBoolean();
            else if (f.Default.ValueKind == JsonValueKind.String && f.Default.GetString() != "year-start")
                values[f.Key] = f.Default.GetString();
        }
        // Assigned after the defaults, so these values overwrite any catalog default for the same
        // key; a null title or tax value becomes an empty string.
        values["SirketKodu"] = input.Code.Trim();
        values["Yıl"] = input.Year;
        values["Adi"] = input.Name.Trim();
        values["TicariUnvani"] = input.Title?.Trim() ?? "";
        values["DovizTuru"] = 1; values["EntegratorTuru"] = 0; values["SirketTuru"] = 0;
        values["VNo"] = input.TaxNumber?.Trim() ?? ""; values["Vdairesi"] = input.TaxOffice?.Trim() ?? "";
        values["DatabaseAyri"] = false;

        // Both checks run on the merged values before any row is written.
        SqlRecordSchema.Validate(schema, values, true);
        CompanyDefinitionRules.Validate(values, 0);
        // The value returned here becomes CompanyId in the result.
        var company = await SqlRecordWriter.Write(c, t, "Sirketler", "ID", 0, values, Timeout, ct);
        var code = input.Code.Trim();
        await SqlRecordWriter.Write(c, t, "Bolumler", "ID", 0, new Dictionary<string, object?> { ["SirketKodu"] = code, ["BolumKodu"] = "0", ["Adi"] = "Merkez", ["Aciklama"] = "Merkez" }, Timeout, ct);

        var business = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(BusinessConnection).InitialCatalog;
        // The three-part name lets the following inserts reach the business database over the same
        // connection, inside the same transaction.
        var prefix = FirstInstallCatalog.Q(business) + ".dbo.";
        // Builds quoted columns from the row keys and positional parameters in key order, e.g.
        // keys SirketKodu, AmbarKodu give VALUES(@p0,@p1); null values are sent as DBNull.
        async Task Insert(string table, Dictionary<string, object?> row)
        {
            await using var insert = new Microsoft.Data.SqlClient.SqlCommand($"INSERT {prefix}{FirstInstallCatalog.Q(table)}({string.Join(',', row.Keys.Select(FirstInstallCatalog.Q))}) VALUES({string.Join(',', row.Keys.Select((_, i) => $"@p{i}"))})", c, t) { CommandTimeout = Timeout };
            int j = 0; foreach (var value in row.Values) insert.Parameters.AddWithValue($"@p{j++}", value ?? DBNull.Value);
            await insert.ExecuteNonQueryAsync(ct);
        }
        await Insert("MalzemeAmbarlari", new() { ["SirketKodu"] = code, ["AmbarKodu"] = "0", ["Adi"] = "Merkez", ["RehberSira"] = 1 });
        foreach (var row in catalog.Data.Currencies)
        {
            var values2 = FirstInstallCatalog.Values(row);
            // Currencies are not scoped by company. UPDLOCK with HOLDLOCK keeps the checked key
            // locked until the transaction ends, so a concurrent provisioning cannot insert the
            // same DovizTuru between the count and the insert.
            await using var exists = new Microsoft.Data.SqlClient.SqlCommand($"SELECT COUNT(*) FROM {prefix}Dovizturleri WITH(UPDLOCK,HOLDLOCK) WHERE DovizTuru=@code", c, t) { CommandTimeout = Timeout }; exists.Parameters.AddWithValue("@code", values2["DovizTuru"]);
            if (Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) == 0) await Insert("Dovizturleri", values2);
        }
        // Number templates are copied per company, with SirketKodu always replaced by the new
        // code.
        foreach (var row in catalog.Data.Numbers) { var values2 = FirstInstallCatalog.Values(row); values2["SirketKodu"] = code; await Insert("NumaraSablonu", values2); }

        foreach (var design in catalog.Data.Designs)
        {
            // The whole design file is buffered in memory and stored as a byte array.
            await using var stream = FirstInstallCatalog.Open(design.File); using var memory = new MemoryStream(); await stream.CopyToAsync(memory, ct);
            await Insert("ReportsLayout", new() { ["SirketNo"] = code, ["Modul"] = design.Module, ["Tur"] = design.Kind, ["Adi"] = design.Name, ["Report"] = memory.ToArray(), ["KayitTarihi"] = DateTime.Now, ["KopyaSayisi"] = 1 });
        }
        var webDesignCount = 0;
        foreach (var (type, layout) in FirstInstallWebDesigns.Read())
        {
            // OUTPUT INSERTED.Id returns the new layout id, which the audit row then references;
            // both timestamps come from the server clock in UTC.
            await using var insert = new Microsoft.Data.SqlClient.SqlCommand($"INSERT {prefix}WebReportLayout(SirketKodu,Modul,Tur,Adi,KopyaSayisi,LayoutXml,CreatedAt,UpdatedAt,Actor,UserId) OUTPUT INSERTED.Id VALUES(@company,@module,@type,@name,1,@layout,SYSUTCDATETIME(),SYSUTCDATETIME(),@actor,@user)", c, t) { CommandTimeout = Timeout };
            insert.Parameters.AddWithValue("@company", code); insert.Parameters.AddWithValue("@module", type.Module); insert.Parameters.AddWithValue("@type", type.Type); insert.Parameters.AddWithValue("@name", type.Title + " (Web App Standart)"); insert.Parameters.Add("@layout", System.Data.SqlDbType.VarBinary, -1).Value = layout; insert.Parameters.AddWithValue("@actor", WebAppAudit.UserLabel(user.DisplayName)); insert.Parameters.AddWithValue("@user", user.Id);
            var layoutId = Convert.ToInt32(await insert.ExecuteScalarAsync(ct));
            await Insert("WebReportLayoutAudit", new() { ["SirketKodu"] = code, ["UserId"] = user.Id, ["Actor"] = WebAppAudit.UserLabel(user.DisplayName), ["Source"] = "Web App", ["LayoutId"] = layoutId, ["Operation"] = operation, ["CreatedAt"] = DateTime.UtcNow });
            webDesignCount++;
        }
        // DesignCount is the catalog's design count, since each design was inserted above;
        // MissingDesigns carries the catalog's labels for designs it could not supply.
        return new(company, code, catalog.Data.Designs.Length, webDesignCount, catalog.Data.MissingDesigns.Select(x => x.MissingLabel).ToArray());
    }
}
