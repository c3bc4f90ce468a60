namespace Allevik.Platform.Server;

/// <summary>
/// Finds the Edge or Chrome executable that prints HTML to PDF: the configured path when that file
/// exists, otherwise the usual install locations. Null when none is installed.
/// </summary>
internal static class PdfBrowserLocator
{
    internal static string? Find(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return File.Exists(configured.Trim().Trim('"')) ? configured.Trim().Trim('"') : null;
        string[] candidates = OperatingSystem.IsWindows()
            ? [.. new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }.Select(Environment.GetFolderPath)
                .SelectMany(root => new[] { Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe") })]
            : ["/usr/bin/microsoft-edge", "/usr/bin/google-chrome", "/usr/bin/chromium", "/usr/bin/chromium-browser"];
        return candidates.FirstOrDefault(File.Exists);
    }
}
