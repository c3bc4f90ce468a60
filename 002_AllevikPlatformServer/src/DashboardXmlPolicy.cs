namespace Allevik.Platform.Shared;

/// <summary>
/// What a column title may show in a grid or dashboard caption (the namespace is the one the
/// designer site names too).
/// </summary>
internal static class DashboardXmlPolicy
{
    /// <summary>Control characters are dropped, the text trimmed and cut to 128 characters.</summary>
    internal static string Caption(string? title)
    {
        var text = new string((title ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return text.Length > 128 ? text[..128] : text;
    }
}
