namespace Allevik.Platform.Server;

internal static class AutomaticUpdatePackage
{
    /// <summary>
    /// Versions are dotted numbers ("2.14.3"); anything else throws, so a setting with a bad
    /// installed version fails when the host is loaded.
    /// </summary>
    internal static bool IsNewer(string candidate, string installed) => Parse(candidate) > Parse(installed);

    static Version Parse(string value) => Version.TryParse(value, out var version) ? version : throw new ArgumentException("Sürüm numarası geçersiz: " + value);

    /// <summary>
    /// Keeps at least 512 MB free on the target drive after writing <paramref name="bytes"/>.
    /// </summary>
    internal static void EnsureSpace(string? directory, long bytes)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory ?? "."))!);
        if (drive.AvailableFreeSpace - bytes < 512L * 1024 * 1024) throw new IOException("Güncelleme için diskte yeterli boş alan yok: " + drive.Name);
    }
}
