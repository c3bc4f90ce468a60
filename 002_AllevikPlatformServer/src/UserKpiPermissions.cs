using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A home page KPI widget: its tag, label and a note.</summary>
internal sealed record UserKpiField(string Tag, string Label, string? Extra);

/// <summary>
/// The home page KPI widgets a user may see. A user's choice is kept as a JSON array of
/// {"Tag","Aktif","Sira"} objects (WidgetAyar).
/// </summary>
internal static class UserKpiPermissions
{
    /// <summary>The widget catalogue: only the report shortcuts widget ships with this checkout.</summary>
    internal static readonly IReadOnlyList<UserKpiField> Fields = [new("DashboardRaporKisayollari", "Rapor Kısayolları", null)];

    /// <summary>The saved JSON; blank or unreadable JSON reads as nothing saved.</summary>
    internal static JsonNode? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); } catch (JsonException) { return null; }
    }

    internal static JsonNode? Find(JsonNode? json, string tag) =>
        (json as JsonArray)?.FirstOrDefault(n => n is JsonObject o && o["Tag"] is JsonValue v && v.TryGetValue<string>(out var t) && t == tag);

    /// <summary>Guess: the user row's own column per widget, named by its tag, and the tag + "Sira" for its order.</summary>
    internal static (bool, int) Fallback(UserKpiField field, Dictionary<string, object?> row) =>
        (row.GetValueOrDefault(field.Tag) is true, Convert.ToInt32(row.GetValueOrDefault(field.Tag + "Sira") ?? 0));

    /// <summary>The node's value of that name, or the fallback when it is missing or of another type.</summary>
    internal static T Value<T>(JsonObject? node, string name, T fallback) =>
        node?[name] is JsonValue v && v.TryGetValue<T>(out var value) ? value : fallback;
}

/// <summary>
/// The KPI settings of a user. Guess: they are kept in dbo.KullaniciKpiAyarlari (KullaniciId,
/// WidgetAyar, AnaSayfaKpiGizle); the home page column count in dbo.Kullanicilar.
/// </summary>
internal sealed class UserKpiPermissionStore(UserManagementStore store)
{
    internal async Task<Dictionary<string, object?>> State(SqlConnection c, SqlTransaction t, int id, CancellationToken ct) => new()
    {
        ["user"] = (await store.Read(c, t, "SELECT * FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Kullanıcı bulunamadı.", 404),
        ["settings"] = await store.Read(c, t, "SELECT * FROM dbo.KullaniciKpiAyarlari WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@id", ct, ("@id", id))
    };

    /// <summary>The saved settings row, or an empty one when none is saved.</summary>
    internal static Dictionary<string, object?> Settings(Dictionary<string, object?> state) =>
        ((List<Dictionary<string, object?>>)state["settings"]!).FirstOrDefault() ?? [];

    /// <summary>
    /// Saves the widgets of the catalogue (each once) and the assistant flag; the column count only
    /// where the user row has its column.
    /// </summary>
    internal async Task Save(SqlConnection c, SqlTransaction t, int id, UserKpiSave input, Dictionary<string, object?> settings, Dictionary<string, object?> row, CancellationToken ct)
    {
        if (input.Widgets == null || input.Widgets.Any(w => UserKpiPermissions.Fields.All(f => f.Tag != w.Key)) || input.Widgets.DistinctBy(w => w.Key).Count() != input.Widgets.Length)
            throw new CardRuleException("KPI listesi değişmiş veya geçersiz. Formu yenileyin.", 409);
        var json = new JsonArray([.. input.Widgets.Select(w => (JsonNode)new JsonObject { ["Tag"] = w.Key, ["Aktif"] = w.Active, ["Sira"] = w.Order })]).ToJsonString();
        await store.Execute(c, t, settings.Count > 0
            ? "UPDATE dbo.KullaniciKpiAyarlari SET WidgetAyar=@json,AnaSayfaKpiGizle=@hide WHERE KullaniciId=@id"
            : "INSERT dbo.KullaniciKpiAyarlari(KullaniciId,WidgetAyar,AnaSayfaKpiGizle) VALUES(@id,@json,@hide)", ct, ("@id", id), ("@json", json), ("@hide", input.HideAssistant));
        if (row.ContainsKey("Yeni2025AnaMenuSutunSayisi"))
            await store.Execute(c, t, "UPDATE dbo.Kullanicilar SET Yeni2025AnaMenuSutunSayisi=@columns WHERE ID=@id", ct, ("@id", id), ("@columns", input.Columns));
    }
}
