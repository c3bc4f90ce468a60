namespace Allevik.Platform.Server;

/// <summary>
/// The "JsonPackage" section.
/// </summary>
internal sealed class JsonPackageSettings;

/// <summary>
/// The "ImageImport" section.
/// </summary>
internal sealed class ImageImportSettings;

/// <summary>
/// Where the special activity log is written and how many days it is kept.
/// </summary>
internal sealed class SpecialActivityLogSettings
{
    public string? Directory { get; init; }
    public int RetentionDays { get; init; }
}

internal sealed class SpecialActivityLogRetention;
