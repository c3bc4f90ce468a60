namespace Allevik.Platform.Server;

/// <summary>
/// The parts of an e-Defter file name such as GIB-1234567890-202401-YB-000001: tax number, period
/// (yyyyMM), part, kind (Y, K, DR, YB, KB), whether it carries the GIB- approval prefix and the
/// upper-case file stem.
/// </summary>
internal sealed record ELedgerArchiveName(string TaxNumber, string Period, string Part, string Kind, bool Approved, string Stem)
{
    /// <summary>
    /// The stylesheet that renders this kind: journal, ledger, approval (berat) or ledger report.
    /// </summary>
    internal string Template => Kind switch { "Y" => "yevmiye.xslt", "K" => "kebir.xslt", "DR" => "defterraporu.xslt", _ => "berat.xslt" };
}
