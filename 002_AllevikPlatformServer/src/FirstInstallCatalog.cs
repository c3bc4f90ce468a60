using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// One standard report design of the first install: its file under Configuration/first-install and
/// where it is written (ReportsLayout Modul/Tur/Adi).
/// </summary>
internal sealed record FirstInstallDesign(string File, int Module, int Kind, string Name)
{
    internal string MissingLabel => $"{Name} ({File})";
}

internal sealed record FirstInstallData(JsonElement[] Currencies, JsonElement[] Numbers,
    FirstInstallDesign[] Designs, FirstInstallDesign[] MissingDesigns);

/// <summary>
/// The standard rows a new company gets (currencies, number templates, report designs), read from
/// Configuration/first-install/catalog.json. Designs whose file is not shipped are kept apart as
/// MissingDesigns, so a setup can report them instead of failing.
/// </summary>
internal sealed class FirstInstallCatalog
{
    internal static string Root => Path.Combine(AppContext.BaseDirectory, "Configuration", "first-install");
    readonly Lazy<FirstInstallData> data = new(Load);
    internal FirstInstallData Data => data.Value;

    static FirstInstallData Load()
    {
        var path = Path.Combine(Root, "catalog.json");
        if (!File.Exists(path)) return new([], [], [], []);
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        JsonElement[] Rows(string name) => root.TryGetProperty(name, out var rows)
            ? rows.EnumerateArray().Select(r => r.Clone()).ToArray() : [];
        var designs = root.TryGetProperty("designs", out var list)
            ? list.Deserialize<FirstInstallDesign[]>(new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [] : [];
        return new(Rows("currencies"), Rows("numbers"),
            designs.Where(d => File.Exists(Path.Combine(Root, d.File))).ToArray(),
            designs.Where(d => !File.Exists(Path.Combine(Root, d.File))).ToArray());
    }

    /// <summary>A bracket-quoted SQL identifier.</summary>
    internal static string Q(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>A catalog row as column values: strings, numbers, booleans and nulls.</summary>
    internal static Dictionary<string, object?> Values(JsonElement row) =>
        row.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
        {
            JsonValueKind.String => p.Value.GetString(),
            JsonValueKind.Number => p.Value.TryGetInt32(out var i) ? (object)i : p.Value.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => (object?)null
        });

    internal static Stream Open(string file) => File.OpenRead(Path.Combine(Root, file));

    /// <summary>
    /// Holds an exclusive application lock for the rest of the transaction, so two installs or
    /// company setups never run side by side.
    /// </summary>
    internal static async Task Lock(SqlConnection c, SqlTransaction tx, int timeoutSeconds, CancellationToken ct)
    {
        await using var q = new SqlCommand("DECLARE @r int; EXEC @r=sp_getapplock @Resource=N'Allevik.FirstInstall',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=@timeout; SELECT @r", c, tx) { CommandTimeout = timeoutSeconds + 5 };
        q.Parameters.AddWithValue("@timeout", timeoutSeconds * 1000);
        if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) < 0)
            throw new Application.CardRuleException("Kurulum başka bir işlem tarafından yürütülüyor; biraz sonra tekrar deneyin.", 409);
    }
}
