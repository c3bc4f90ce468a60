namespace Allevik.Platform.Server;

/// <summary>
/// The accounting voucher a source document posted, as previewed before it is removed: the
/// voucher, its version and its lines.
/// </summary>
internal sealed record SourcePostingPreview(int VoucherId, string Version, List<Dictionary<string, object?>> Lines);
