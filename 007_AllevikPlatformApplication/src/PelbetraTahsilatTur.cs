namespace Allevik.Platform.Application;

/// <summary>
/// How a Pelbetra collection was paid; the numbers follow the export's payment codes 1–4.
/// </summary>
public enum PelbetraTahsilatTur
{
    Nakit = 1,
    KrediKarti = 2,
    Cek = 3,
    Senet = 4
}
