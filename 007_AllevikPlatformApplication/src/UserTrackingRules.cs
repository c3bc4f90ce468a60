/*
 * Derives display text for user-tracking log rows, including the action name, subject, detail and
 * amount text, and groups rows by user. Users builds the user list and also writes each row's
 * GroupKey, so Matches only sees merged groups after Users has run over those rows; before that it
 * falls back to the raw key from UserKey. Number and date text uses the tr-TR culture.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public sealed record UserTrackingRow(
    int Id, DateTime? Date, string? Action, string? Subject,
    string? Detail, int? UserId, string? User, string? Source)
{
    /// <summary>
    /// Set only by Users, to the key of the group the row was merged into.
    /// </summary>
    public string? GroupKey { get; internal set; }
    public string? ClientIp { get; init; }
    public string? ClientPublicIp { get; init; }
    public string? ServerPublicIp { get; init; }
    public bool? Inside { get; init; }
}

public sealed class UserTrackingUser
{
    public UserTrackingUser(string key, int id, string name) { Key = key; Id = id; Name = name; }
    public string Key { get; set; }
    public int Id { get; set; }
    public string Name { get; set; }
    public int Count { get; set; }
}

public static class UserTrackingRules
{
    /// <summary>
    /// Deleted wins over added, and added wins over edited; when none is true, the result is
    /// "Görünüm".
    /// </summary>
    public static string LogAction(bool? added, bool? edited, bool? deleted)
        => deleted == true ? "Silme" : added == true ? "Ekleme" : edited == true ? "Düzeltme" : "Görünüm";

    /// <summary>
    /// Blank parts are dropped and the rest are trimmed and joined with two spaces, so two blank
    /// inputs give "".
    /// </summary>
    public static string Join(string? a, string? b) => string.Join("  ", new[] { a, b }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));

    public static string Detail(string? detail)
    {
        var text = (detail ?? "").Replace("\r\n", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        // Line breaks and tabs become spaces; a 5000-character text is cut to its first 4000
        // characters plus "...", giving 4003.
        return text.Length <= 4000 ? text : text[..4000] + "...";
    }

    /// <summary>
    /// Each blank part is left out, so ("Fatura", " 12 ", null, null) gives "Fatura No: 12".
    /// </summary>
    public static string Subject(string? label, string? number, string? document, DateTime? date)
        => $"{label}{(string.IsNullOrWhiteSpace(number) ? "" : " No: " + number!.Trim())}{(string.IsNullOrWhiteSpace(document) ? "" : " Belge: " + document!.Trim())}{(date == null ? "" : "  (" + date.Value.ToString("dd.MM.yyyy", Tr) + ")")}".Trim();

    public static string RecordDetail(decimal? amount, string? description) =>
        Join(amount == null ? "" : "Tutar: " + amount.Value.ToString("N2", Tr), description);

    public static string Duration(int seconds) => LogWorkspaceRules.Duration(seconds);

    /// <summary>
    /// A non-blank name always wins; without one, a positive id gives "id:5" and anything else
    /// gives "bos".
    /// </summary>
    public static string UserKey(int? id, string? name) =>
        string.IsNullOrWhiteSpace(name) ? (id > 0 ? "id:" + id : "bos") : "ad:" + name!.Trim();

    public static List<UserTrackingUser> Users(IEnumerable<UserTrackingRow> rows)
    {
        var items = rows.ToList();
        // Keys compare ignoring case, so "ad:Ali" and "ad:ali" count as one user.
        var map = new Dictionary<string, UserTrackingUser>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in items)
        {
            var key = UserKey(row.UserId, row.User);
            if (!map.TryGetValue(key, out var user))
                map[key] = user = new UserTrackingUser(key, row.UserId ?? 0,
                    !string.IsNullOrWhiteSpace(row.User) ? row.User!.Trim() : $"Kullanıcı #{row.UserId ?? 0}");
            else
            {
                // Fills in a missing id, or replaces a "Kullanıcı #" placeholder name, from later
                // rows of the same key.
                if (user.Id <= 0 && row.UserId > 0) user.Id = row.UserId.Value;
                if (!string.IsNullOrWhiteSpace(row.User) && (string.IsNullOrWhiteSpace(user.Name) ||
                    user.Name.StartsWith("Kullanıcı #", StringComparison.OrdinalIgnoreCase)))
                    user.Name = row.User!.Trim();
            }
            user.Count++;
        }

        var named = new Dictionary<string, UserTrackingUser>(StringComparer.OrdinalIgnoreCase);
        var unknown = new List<UserTrackingUser>();
        foreach (var user in map.Values)
        {
            // Users without a real name are held back so they can be merged by id into a named
            // user.
            if (string.IsNullOrWhiteSpace(user.Name) || user.Name.StartsWith("Kullanıcı #", StringComparison.OrdinalIgnoreCase))
                unknown.Add(user);
            else if (named.TryGetValue(user.Name, out var exist))
            {
                exist.Count += user.Count;
                if (exist.Id <= 0 && user.Id > 0) exist.Id = user.Id;
            }
            else
            {
                user.Key = "ad:" + user.Name;
                named[user.Name] = user;
            }
        }
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in unknown)
        {
            // Example: rows (5,"Ali") and (5,null) give "Ali" with id 5 and a placeholder "id:5";
            // the placeholder's count goes to "Ali", and "id:5" becomes an alias of "ad:Ali".
            var target = named.Values.FirstOrDefault(x => x.Id > 0 && x.Id == user.Id);
            if (target == null)
                named[user.Key] = user;
            else
            {
                target.Count += user.Count;
                aliases[user.Key] = target.Key;
            }
        }

        var keyAliases = named.Values.ToDictionary(u => u.Key, u => u.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var row in items)
        {
            var key = UserKey(row.UserId, row.User);
            // Alias targets are checked first; every other row maps to the key of the listed
            // group.
            row.GroupKey = aliases.TryGetValue(key, out var target) ? target : keyAliases[key];
        }

        // Highest count first; ties are ordered by name using tr-TR case-sensitive comparison.
        return named.Values.OrderByDescending(u => u.Count).ThenBy(u => u.Name, StringComparer.Create(Tr, false)).ToList();
    }

    public static bool Matches(UserTrackingRow row, UserTrackingUser user) =>
        string.Equals(row.GroupKey ?? UserKey(row.UserId, row.User), user.Key, StringComparison.OrdinalIgnoreCase);

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
