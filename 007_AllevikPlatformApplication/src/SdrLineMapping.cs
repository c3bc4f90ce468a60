namespace Allevik.Platform.Application;

/// <summary>Bir ERP satırının Açılım SDR antetine güvenli dolma sonucu.</summary>
public sealed record SdrLineMapping(
    Dictionary<string, object?> Row,
    string? Error);
