namespace Allevik.Platform.Server;

/// <summary>
/// Cari elektronik etiket sorgusunun alanları.
/// </summary>
internal sealed record CustomerElectronicLabelQuery(
    string? Mode,
    int Id,
    string? Kind,
    string? Type,
    string? VergiNo,
    string? TckNo
);
