using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Application;

/// <summary>The rules of the user card: versions, the user name and password, field values and permissions.</summary>
public static class UserManagementRules
{
    /// <summary>A form read at another version of the record is refused with 409.</summary>
    public static void Version(string? client, string current)
    {
        if (client != current) throw new CardRuleException("Kayıt başka bir oturumda değişti. Formu yeniden açın.", 409);
    }

    /// <summary>The trimmed user name; it is required.</summary>
    public static string UserName(JsonElement value)
    {
        var name = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
        return name.Length == 0 ? throw new CardRuleException("Kullanıcı adı zorunludur.") : name;
    }

    /// <summary>
    /// The password key is derived from the user name, so a new user and a renamed user need a
    /// password; an unchanged user may keep the stored one.
    /// </summary>
    public static void Password(int id, string name, string? oldName, string? password)
    {
        if (string.IsNullOrEmpty(password) && (id == 0 || name != oldName))
            throw new CardRuleException(id == 0 ? "Yeni kullanıcı için parola girin." : "Kullanıcı adı değiştiğinde parolayı yeniden girin.");
    }

    /// <summary>
    /// A submitted value as its column takes it: "boolean" true/false, "number" a whole number,
    /// "text" a string of at most maxLength characters (-1 for no limit). JSON null gives null.
    /// </summary>
    public static object? Value(string kind, JsonElement value, string label, int maxLength)
    {
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        switch (kind)
        {
            case "boolean" when value.ValueKind is JsonValueKind.True or JsonValueKind.False: return value.GetBoolean();
            case "number" when value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number): return number;
            case "text" when value.ValueKind == JsonValueKind.String:
                var text = value.GetString()!;
                return maxLength >= 0 && text.Length > maxLength ? throw new CardRuleException(label + ": en fazla " + maxLength.ToString(CultureInfo.InvariantCulture) + " karakter girilebilir.") : text;
            default: throw new CardRuleException(label + ": değer geçersiz.");
        }
    }

    /// <summary>An admin cannot take the admin right away from their own card.</summary>
    public static void KeepOwnAdmin(int actorId, int id, bool admin)
    {
        if (actorId == id && !admin) throw new CardRuleException("Kendi yönetici yetkinizi kaldıramazsınız.");
    }

    /// <summary>True when the department is the one stored, which is kept even if it is no longer listed.</summary>
    public static bool PreserveDepartment(object? value, object? old) =>
        Convert.ToString(value, CultureInfo.InvariantCulture) == Convert.ToString(old, CultureInfo.InvariantCulture);

    /// <summary>A user linked to a permission group has no program rights of their own.</summary>
    public static void IndividualPermissions(int groupId)
    {
        if (groupId > 0) throw new CardRuleException("Yetki grubuna bağlı kullanıcının bireysel program yetkileri aktarılamaz.");
    }
}

/// <summary>The rules of the permission group rows.</summary>
public static class UserGroupRules
{
    /// <summary>A row with neither code nor name is an unused grid row and is skipped.</summary>
    public static bool Empty(string? code, string? name) => string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name);

    /// <summary>The code is required; code and name fit their columns (-1 for no limit).</summary>
    public static void Validate(string? code, string? name, int codeLength, int nameLength)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new CardRuleException("Yetki grubu kodu zorunludur.");
        if (codeLength >= 0 && code.Length > codeLength) throw new CardRuleException("Yetki grubu kodu en fazla " + codeLength + " karakter olabilir.");
        if (nameLength >= 0 && (name?.Length ?? 0) > nameLength) throw new CardRuleException("Yetki grubu adı en fazla " + nameLength + " karakter olabilir.");
    }

    /// <summary>A group that users are still linked to cannot be deleted.</summary>
    public static void LinkedUsers(int count)
    {
        if (count > 0) throw new CardRuleException("Bu yetki grubuna bağlı " + count + " kullanıcı var. Önce kullanıcıları gruptan çıkarın.", 409);
    }
}
